/*
 * Tests the upload module end to end on one shared site: module uploads and status queries,
 * rewritten URLs, parsing of a streamed body, FileValidating, license refusal on postback, the
 * plain file form for old browsers, and the client script in headless chromium. Module requests
 * are marked by query fields such as UseUploadModule, _Namespace, _UploadControlID and _UploadID,
 * and their JavaScript replies are matched with regular expressions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace GartaTra.Tests
{
    public class UploaderTests
    {
        /// <summary>
        /// Started once when the class is first used and shared with the other test classes through
        /// this field, so all of them work in one site folder.
        /// </summary>
        internal static readonly SiteHost site = SiteHost.Start();
        /// <summary>
        /// An MSIE 5.0 agent, which gets a plain file input in place of the script uploader.
        /// </summary>
        const string OldBrowser = "Mozilla/4.0 (compatible; MSIE 5.0; Windows NT 5.0)";

        static string Upload(string page, string id, string fileName, int size)
        {
            // _MaxSizeKB=1024 sets the limit, so 200 KB passes and 1100 KB is refused.
            return site.PostFile(page, "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=Uploader1&_MaxSizeKB=1024&_UploadID=" + id,
                "", "file", fileName, new byte[size], SiteHost.Chrome);
        }

        static string Status(string id)
        {
            return site.PostForm("Default.aspx", "UseUploadModule=Dynamic&_Namespace=GartaTra&CheckUploadStatus=True&_UploadID=" + id, "", SiteHost.Chrome);
        }

        internal static string Hidden(string html, string name)
        {
            // Takes the value of the hidden input with that name when the name attribute comes
            // before value; a missing field yields an empty string. The result is URL-encoded for
            // use in a form body.
            Match m = Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)\"");
            return HttpUtility.UrlEncode(m.Groups[1].Value);
        }

        [Fact]
        public void ModuleUploadStoresTheFileAndAnswersItsGuid()
        {
            string reply = Upload("Default.aspx", "ok", "a.txt", 200 * 1024);
            Match m = Regex.Match(reply, @"UploadOK\('ok','([0-9a-f-]{36})'");
            Assert.True(m.Success, reply);
            // The stored upload must be exactly one file anywhere in the site whose name contains
            // the GUID.
            Assert.Single(Directory.GetFiles(site.Root, "*" + m.Groups[1].Value + "*", SearchOption.AllDirectories));
            Assert.Contains("Finish:true", Status("ok"));
        }

        [Fact]
        public void ModuleUploadRefusesTooLargeWrongExtensionAndNoFile()
        {
            Assert.Contains("UploadError('big','Error:TOOLARGE:", Upload("Default.aspx", "big", "big.txt", 1100 * 1024));
            // The status of a refused upload repeats its error, and an id that was never used
            // answers JSON:null.
            Assert.Contains("Error:'Error:TOOLARGE:", Status("big"));
            Assert.Equal("JSON:null", Status("unknown"));
            Assert.Contains("UploadError('exe','Error:INVALIDEXT'", Upload("Default.aspx", "exe", "a.exe", 10));
            // A module post with form fields but no file part is answered with UploadNoFile.
            string reply = site.PostForm("Default.aspx", "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=Uploader1&_UploadID=none", "x=1", SiteHost.Chrome);
            Assert.Contains("UploadNoFile('none')", reply);
        }

        [Fact]
        public void ModuleUploadReadsItsParametersFromTheRewrittenUrl()
        {
            // The real query is empty, so the upload parameters can only come from the
            // X-Rewrite-URL header.
            string reply = site.PostFile("Default.aspx", "", "", "file", "a.txt", new byte[10], SiteHost.Chrome,
                "/upload/Default.aspx?UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=Uploader1&_UploadID=rw");
            Assert.Contains("UploadOK('rw'", reply);
        }

        [Fact]
        public void StreamedBodyWithoutLinesFailsInsteadOfHanging()
        {
            // 300 zero bytes hold no line break for the multipart parser. The parse runs on a
            // worker task so that a hang fails the 10-second wait instead of stalling the test
            // run.
            Request request = new Request(new byte[300]);
            Task<Exception> parse = Task.Run(() => Record.Exception(() =>
            {
                string fileName, fileType;
                TempFileUploader.ParseFile(new HttpContext(request), request, new MemoryStream(), out fileName, out fileType);
            }));
            Assert.True(parse.Wait(10000), "ParseFile does not return");
            // Record.Exception returns the thrown exception, and the parser must end with this
            // message.
            Assert.Equal("file not found!", parse.Result.Message);
        }

        // A multipart request as the module streams it: the body is read through the worker request.
        class Request : SimpleWorkerRequest
        {
            byte[] body;

            public Request(byte[] body) : base("Default.aspx", "", new StringWriter()) { this.body = body; }

            public override byte[] GetPreloadedEntityBody() { return body; }
            /// <summary>
            /// Returning 0 tells the reader that the preloaded bytes are the whole body.
            /// </summary>
            public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentType) return "multipart/form-data; boundary=xyz";
                if (index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }

        [Fact]
        public void FileValidatingRunsWhereTheUploadIsValidated()
        {
            Assert.Contains("UploadError('v','FileValidating refused a.txt'", Upload("Validating.aspx", "v", "a.txt", 10));
            // With the debug mode flag appended to the id, the refusal from FileValidating must
            // still come back as the error.
            Assert.Contains("UploadError('dbg','FileValidating refused a.txt'", Upload("Validating.aspx", "dbg&_UploaderDebugMode=1", "a.txt", 10));
        }

        [Fact]
        public void PostbackWithTheGuidStopsAtTheLicenceCheck()
        {
            string page = site.Get("Default.aspx", "", SiteHost.Chrome);
            string guid = Regex.Match(Upload("Default.aspx", "pb", "a.txt", 10), "[0-9a-f-]{36}").Value;
            // Targets Uploader1 with the GUID as its value, as the client script posts back after
            // an upload.
            string reply = site.PostForm("Default.aspx", "", "__VIEWSTATE=" + Hidden(page, "__VIEWSTATE") + "&__EVENTVALIDATION=" + Hidden(page, "__EVENTVALIDATION")
                + "&__EVENTTARGET=Uploader1&__EVENTARGUMENT=&Uploader1=" + guid, SiteHost.Chrome);
            Assert.Contains("no valid license", reply);
            Assert.DoesNotContain("Uploaded a.txt", reply);
        }

        [Fact]
        public void PlainPostbackForOldBrowsersValidatesThenStopsAtTheLicenceCheck()
        {
            string page = site.Get("Default.aspx", "", OldBrowser);
            // The old browser gets a plain file input named Uploader1$File, which the posts below
            // fill.
            Assert.Contains("name=\"Uploader1$File\" type=\"file\"", page);
            string form = "__VIEWSTATE=" + Hidden(page, "__VIEWSTATE") + "&Uploader1=Upload";
            Assert.Contains("no valid license", site.PostFile("Default.aspx", "", form, "Uploader1$File", "a.txt", new byte[10], OldBrowser));
            // The extension rule is checked before the license: a.exe fails with INVALIDEXT, not
            // with the license message.
            Assert.Contains("Error:INVALIDEXT", site.PostFile("Default.aspx", "", form, "Uploader1$File", "a.exe", new byte[10], OldBrowser));
        }

        // The client script in headless chromium, on the site served by its host (the site's copy of example/start).
        [Fact]
        public void ScriptShowsTheMessagesOfRefusedFilesOnThePage()
        {
            // Starts the site's own start script, then polls the page every 500 ms until it
            // answers, giving up after 121 tries.
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(site.Root, "start")) { UseShellExecute = false });
            try
            {
                for (int i = 0; ; i++)
                    try { new WebClient().DownloadString("http://127.0.0.1:8080/Validating.aspx"); break; }
                    catch (WebException) { if (i == 120) throw; Thread.Sleep(500); }
                // Chromium prints the DOM after a virtual time budget; the page's pre#shown
                // element holds the shown messages separated by "----".
                Process chromium = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --log-level=3"
                    + " --user-data-dir=" + Path.Combine(site.Root, "chromium") + " --virtual-time-budget=20000 --dump-dom http://127.0.0.1:8080/Validating.aspx") { UseShellExecute = false, RedirectStandardOutput = true });
                string[] shown = Regex.Match(chromium.StandardOutput.ReadToEnd(), "<pre id=\"shown\">([^<]*)</pre>").Groups[1].Value.Split(new string[] { "----" }, StringSplitOptions.None);
                Assert.Contains("bad.exe: this file type is not supported.", shown[0]);
                Assert.Contains("FileValidating refused a.txt", shown[1]);
            }
            finally
            {
                // Stops nginx through the site's nginx.conf, after which the start process is
                // awaited.
                Process.Start("nginx", "-p /tmp/gartatra-nginx -c " + Path.Combine(site.Root, "nginx.conf") + " -s stop").WaitForExit();
                server.WaitForExit();
            }
        }
    }
}
