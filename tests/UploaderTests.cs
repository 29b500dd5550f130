using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GartaTra.Tests
{
    public class UploaderTests
    {
        static readonly SiteHost site = SiteHost.Start();

        static string Upload(string id, string fileName, int size)
        {
            return site.PostFile("Default.aspx", "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=Uploader1&_MaxSizeKB=1024&_UploadID=" + id,
                "file", fileName, new byte[size], SiteHost.Chrome);
        }

        [Fact]
        public void ModuleUploadStoresTheFileAndAnswersItsGuid()
        {
            string reply = Upload("ok", "a.txt", 200 * 1024);
            Match m = Regex.Match(reply, @"UploadOK\('ok','([0-9a-f-]{36})'");
            Assert.True(m.Success, reply);
            Assert.Single(Directory.GetFiles(site.Root, "*" + m.Groups[1].Value + "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ModuleUploadRefusesTooLargeWrongExtensionAndNoFile()
        {
            Assert.Contains("UploadError('big','Error:TOOLARGE:", Upload("big", "big.txt", 1100 * 1024));
            Assert.Contains("UploadError('exe','Error:INVALIDEXT'", Upload("exe", "a.exe", 10));
            string reply = site.PostForm("Default.aspx", "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=Uploader1&_UploadID=none", "x=1", SiteHost.Chrome);
            Assert.Contains("UploadNoFile('none')", reply);
        }
    }
}
