/*
 * Exercises the Upload.ashx handler and the Mvc.aspx page of the shared test site with
 * module-style uploads whose query names the AjaxUploaderFiles control and sets PageUpload. The
 * handler replies with JavaScript calls such as UploadOK or UploadError, and the tests match their
 * arguments.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GartaTra.Tests
{
    public class MvcTests
    {
        static readonly SiteHost site = UploaderTests.site;
        const string Query = "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadID=m&_UploadControlID=AjaxUploaderFiles&PageUpload=1";

        static string Upload(string fileName, int size)
        {
            return site.PostFile("Upload.ashx", Query, "", "file", fileName, new byte[size], SiteHost.Chrome);
        }

        [Fact]
        public void HandlerAcceptsAGoodFileAndRejectsAGifWithItsMessage()
        {
            // A good upload answers UploadOK with the GUID and the message "mvc.txt (6 bytes)",
            // and its file must then be stored exactly once as persisted.<guid>.mvc.txt.resx.
            Match ok = Regex.Match(Upload("mvc.txt", 6), @"UploadOK\('m','([0-9a-f-]{36})','mvc.txt \(6 bytes\)'\)");
            Assert.True(ok.Success);
            Assert.Single(Directory.GetFiles(site.Root, "persisted." + ok.Groups[1].Value + ".mvc.txt.resx", SearchOption.AllDirectories));
            Assert.Contains("UploadError('m','GIF files are not taken here: a.gif',''", Upload("a.gif", 10));
        }

        [Fact]
        public void HandlerRefusesBeforeOnFileUploadedAndAnswersNothingToOtherRequests()
        {
            // 1100000 bytes is refused with the posted size in the error. A check addon with an
            // unknown GUID reports that the file cannot be found, and a plain GET gets an empty
            // body.
            Assert.Contains("UploadError('m','Error:TOOLARGE:1100000'", Upload("big.txt", 1100000));
            Assert.Contains("UploadError('m','Error:INVALIDEXT'", Upload("a.exe", 10));
            Assert.Contains("UploadError('m','Unable to find the uploaded file", site.PostForm("Upload.ashx", Query + "&_Addon=check&_AddonGuid=" + Guid.NewGuid(), "", SiteHost.Chrome));
            Assert.Equal("", site.Get("Upload.ashx", "", SiteHost.Chrome));
        }

        [Fact]
        public void PageRendersTheUploaderAndReadingAFileStopsAtTheLicenceCheck()
        {
            string page = site.Get("Mvc.aspx", "", SiteHost.Chrome);
            Assert.Contains("<script type='text/javascript' src='/GartaTra_Uploader_Resource.axd?type=script&amp;_ver='></script>", page);
            Assert.Contains("<input type='hidden' id='AjaxUploaderFiles' name='AjaxUploaderFiles'", page);
            Assert.Contains("UploadUrl=\"/Upload.ashx\"", page);
            Assert.Contains("PageUpload='1'", page);

            // The first GUID-shaped run in the reply is posted back as the hidden field's value;
            // reading the file stops at the license check, so the Uploaded message never appears.
            string guid = Regex.Match(Upload("read.txt", 6), "[0-9a-f-]{36}").Value;
            string reply = site.PostForm("Mvc.aspx", "", "AjaxUploaderFiles=" + guid, SiteHost.Chrome);
            Assert.Contains("no valid license", reply);
            Assert.DoesNotContain("Uploaded read.txt", reply);
        }
    }
}
