using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace GartaTra.Tests
{
    // Runs the example site (example/) in-process on Mono's ASP.NET runtime, as its host does.
    public class SiteHost : MarshalByRefObject
    {
        public const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        public static SiteHost Start()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string example = Path.GetFullPath(Path.Combine(bin, "../../../../example"));
            string site = Path.Combine(Path.GetTempPath(), "gartatra-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string file in Directory.GetFiles(example))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            foreach (string dll in new string[] { "GartaTra.dll", "GartaTra.Tests.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(site, "bin", dll));
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Root
        {
            get { return HttpRuntime.AppDomainAppPath; }
        }

        public string Get(string page, string query, string userAgent)
        {
            return Process("GET", page, query, null, null, userAgent);
        }

        public string PostFile(string page, string query, string field, string fileName, byte[] data, string userAgent)
        {
            string boundary = "----gartatra" + Guid.NewGuid().ToString("N");
            MemoryStream body = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            return Process("POST", page, query, "multipart/form-data; boundary=" + boundary, body.ToArray(), userAgent);
        }

        public string PostForm(string page, string query, string form, string userAgent)
        {
            return Process("POST", page, query, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(form), userAgent);
        }

        public string Process(string method, string page, string query, string contentType, byte[] body, string userAgent)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(method, page, query, contentType, body, userAgent, output));
            return output.ToString();
        }

        class Request : SimpleWorkerRequest
        {
            string method, contentType, userAgent;
            byte[] body;

            public Request(string method, string page, string query, string contentType, byte[] body, string userAgent, TextWriter output)
                : base(page, query, output)
            {
                this.method = method;
                this.contentType = contentType;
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

            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType: return contentType;
                    case HeaderContentLength: return body.Length.ToString();
                    case HeaderUserAgent: return userAgent;
                }
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
