/*
 * Builds a throwaway copy of the example site, the test pages and both assemblies in the temp
 * folder, and starts an ASP.NET application domain on it. Requests are fed to HttpRuntime through
 * a SimpleWorkerRequest subclass whose whole body is preloaded. Tests call SiteHost through a
 * proxy across the domain boundary and get each response back as a string.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace GartaTra.Tests
{
    // Runs the example site (example/, with the test pages of tests/site/) in-process on Mono's ASP.NET runtime, as its host does.
    public class SiteHost : MarshalByRefObject
    {
        public const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        // provider: the type named by appSettings GartaTra.AjaxUploader.Provider in the site's web.config, or null for none.
        public static SiteHost Start(string provider = null)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Paths are relative to the test binaries' folder: four levels up reaches example/,
            // and three levels up holds the site folder of test pages.
            string example = Path.GetFullPath(Path.Combine(bin, "../../../../example"));
            // A new folder per call keeps sites with different web.config settings apart.
            string site = Path.Combine(Path.GetTempPath(), "gartatra-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string file in Directory.GetFiles(example))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            // File.Copy does not overwrite, so a name present in both folders would throw here.
            foreach (string file in Directory.GetFiles(Path.Combine(bin, "../../../site")))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            // The appSettings block is inserted just before <system.web>, so the copied web.config
            // must contain that tag for the provider setting to take effect.
            if (provider != null)
                File.WriteAllText(Path.Combine(site, "web.config"), File.ReadAllText(Path.Combine(site, "web.config")).Replace("<system.web>",
                    "<appSettings><add key=\"GartaTra.AjaxUploader.Provider\" value=\"" + provider + "\" /></appSettings><system.web>"));
            // Both assemblies go into bin so that pages can use the library and a provider named
            // as "GartaTra.Tests.NamedProvider, GartaTra.Tests" can be loaded.
            foreach (string dll in new string[] { "GartaTra.dll", "GartaTra.Tests.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(site, "bin", dll));
            // Creates the application domain rooted at the site folder and returns a proxy to the
            // SiteHost created inside it.
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
        }

        public override object InitializeLifetimeService()
        {
            // Null gives the remote object an unlimited lease, so the proxy kept in a static field
            // stays usable for the whole test run.
            return null;
        }

        public string Root
        {
            // Read inside the application domain, so this is the site folder created by Start.
            get { return HttpRuntime.AppDomainAppPath; }
        }

        // The uploader's temp folder: the system temp path, which the library maps under the site as it begins with '/'.
        public string TempDirectory
        {
            // With a temp path of /tmp/ this gives <site>/tmp/AjaxUploaderTemp, the folder under
            // which the attachment tests look for stored files.
            get { return Path.Combine(Root, Path.GetTempPath().Trim('/'), "AjaxUploaderTemp"); }
        }

        public string Get(string page, string query, string userAgent)
        {
            return Process("GET", page, query, null, null, userAgent);
        }

        // A multipart/form-data post of the given form fields and one file, as a browser sends it;
        // rewriteUrl: the X-Rewrite-URL header of a server that rewrote the request's URL, or null.
        public string PostFile(string page, string query, string form, string field, string fileName, byte[] data, string userAgent, string rewriteUrl = null)
        {
            // A random boundary per request keeps it from occurring in the field values or in the
            // file bytes.
            string boundary = "----gartatra" + Guid.NewGuid().ToString("N");
            StringBuilder head = new StringBuilder();
            // Each name=value pair of the URL-encoded form string becomes its own part with both
            // halves decoded; every pair needs an "=".
            foreach (string pair in form.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nv = pair.Split(new char[] { '=' }, 2);
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + HttpUtility.UrlDecode(nv[0]) + "\"\r\n\r\n" + HttpUtility.UrlDecode(nv[1]) + "\r\n");
            }
            // With a null field only the form parts are sent, and the closing boundary follows
            // them directly.
            if (field != null)
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            MemoryStream body = new MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            body.Write(bytes, 0, bytes.Length);
            if (field != null)
                body.Write(data, 0, data.Length);
            // The CRLF ends the file data before the closing boundary; without a file part the
            // last form part already ends in CRLF.
            bytes = Encoding.UTF8.GetBytes((field != null ? "\r\n" : "") + "--" + boundary + "--\r\n");
            body.Write(bytes, 0, bytes.Length);
            return Process("POST", page, query, "multipart/form-data; boundary=" + boundary, body.ToArray(), userAgent, rewriteUrl);
        }

        public string PostForm(string page, string query, string form, string userAgent)
        {
            return Process("POST", page, query, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(form), userAgent);
        }

        /// <summary>
        /// Runs one request through HttpRuntime and returns whatever the response wrote into the
        /// StringWriter.
        /// </summary>
        public string Process(string method, string page, string query, string contentType, byte[] body, string userAgent, string rewriteUrl = null)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(method, page, query, contentType, body, userAgent, output) { rewriteUrl = rewriteUrl });
            return output.ToString();
        }

        /// <summary>
        /// Overrides the verb, headers and body so that HttpRuntime treats the entire body as
        /// preloaded and reads nothing more from ReadEntityBody.
        /// </summary>
        class Request : SimpleWorkerRequest
        {
            string method, contentType, userAgent;
            internal string rewriteUrl;
            byte[] body;

            public Request(string method, string page, string query, string contentType, byte[] body, string userAgent, TextWriter output)
                : base(page, query, output)
            {
                this.method = method;
                this.contentType = contentType;
                // A GET passes a null body, which becomes an empty array so that the length
                // headers report 0.
                this.body = body ?? new byte[0];
                this.userAgent = userAgent;
            }

            public override string GetHttpVerbName() { return method; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override int GetTotalEntityBodyLength() { return body.Length; }
            public override int GetPreloadedEntityBodyLength() { return body.Length; }
            public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
            public override string GetRemoteAddress() { return "127.0.0.1"; }
            /// <summary>
            /// The X-Rewrite-URL header is the only extra header, and it is sent only when a
            /// rewrite URL was given.
            /// </summary>
            public override string[][] GetUnknownRequestHeaders() { return rewriteUrl == null ? null : new string[][] { new string[] { "X-Rewrite-URL", rewriteUrl } }; }

            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    // Only these three headers are answered from the request's fields; every other
                    // index falls back to the base class.
                    case HeaderContentType: return contentType;
                    case HeaderContentLength: return body.Length.ToString();
                    case HeaderUserAgent: return userAgent;
                }
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
