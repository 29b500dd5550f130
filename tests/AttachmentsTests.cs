/*
 * Drives the Attachments.aspx demo page on the shared in-process site, posting files and postbacks
 * with a Chrome agent and checking both the rendered page and the stored files. Each step replays
 * the view state and event validation of the previous reply, so every test is a chain of requests
 * whose order matters.
 */
using System.IO;
using Xunit;

namespace GartaTra.Tests
{
    public class AttachmentsTests
    {
        static readonly SiteHost site = UploaderTests.site;

        static string Form(string html, string fields)
        {
            // Builds a postback body from the hidden __VIEWSTATE and __EVENTVALIDATION values of
            // the previous page, which Hidden returns URL-encoded, followed by the caller's own
            // fields.
            return "__VIEWSTATE=" + UploaderTests.Hidden(html, "__VIEWSTATE") + "&__EVENTVALIDATION=" + UploaderTests.Hidden(html, "__EVENTVALIDATION") + "&" + fields;
        }

        static string Post(string html, string fields, string fileName, int size)
        {
            return site.PostFile("Attachments.aspx", "", Form(html, fields), "File1", fileName, new byte[size], SiteHost.Chrome);
        }

        static string[] Stored(string fileName)
        {
            return Directory.GetFiles(Path.Combine(site.Root, "tmp"), "*." + fileName + ".resx", SearchOption.AllDirectories);
        }

        [Fact]
        public void AttachmentsAreKeptAcrossPostbacksAndOneIsRemoved()
        {
            string page = Post(site.Get("Attachments.aspx", "", SiteHost.Chrome), "AddAttachment=x", "first.txt", 6);
            // Item0's checkbox field is posted with the second file, as the page's form would post
            // it, so the first attachment stays in the list.
            page = Post(page, "AddAttachment=x&Attachments1$Item0$_ItemCB=on", "second.png", 3000);
            Assert.Contains("Attachment first.txt (6 bytes)", page);
            Assert.Contains("Attachment second.png (3000 bytes)", page);
            // The page must render the item images and an __EVENTTARGET field, which the remove
            // postback below relies on.
            Assert.Contains("file=circle.png", page);
            Assert.Contains("file=stop.png", page);
            Assert.Contains("name=\"__EVENTTARGET\"", page);

            // A REMOVE argument aimed at Item0 raises AttachmentRemoveClicked for first.txt, and
            // its stored file must then be deleted.
            page = site.PostForm("Attachments.aspx", "", Form(page, "__EVENTTARGET=Attachments1$Item0&__EVENTARGUMENT=REMOVE&Attachments1$Item0$_ItemCB=on&Attachments1$Item1$_ItemCB=on"), SiteHost.Chrome);
            Assert.Contains("Removed first.txt", page);
            Assert.Empty(Stored("first.txt"));

            // After the removal the remaining attachment has become Item0, so only one checkbox
            // field is posted.
            page = site.PostForm("Attachments.aspx", "", Form(page, "PostBack=x&Attachments1$Item0$_ItemCB=on"), SiteHost.Chrome);
            Assert.Contains("Attachment second.png (3000 bytes)", page);
            Assert.DoesNotContain("first.txt", page);
        }

        [Fact]
        public void AnAttachmentWhoseFileVanishedDropsOutOnPostback()
        {
            string page = Post(site.Get("Attachments.aspx", "", SiteHost.Chrome), "AddAttachment=x", "vanish.txt", 6);
            page = Post(page, "AddAttachment=x&Attachments1$Item0$_ItemCB=on", "stays.txt", 7);
            // Deletes the stored file behind the first attachment between requests; on the next
            // postback that item must drop out and the remaining one must be renumbered as Item0.
            File.Delete(Stored("vanish.txt")[0]);
            page = site.PostForm("Attachments.aspx", "", Form(page, "PostBack=x&Attachments1$Item0$_ItemCB=on&Attachments1$Item1$_ItemCB=on"), SiteHost.Chrome);
            Assert.DoesNotContain("vanish.txt", page);
            Assert.Contains("Attachment stays.txt (7 bytes)", page);
            Assert.Contains("Attachments1$Item0$_ItemCB", page);
            Assert.DoesNotContain("Attachments1$Item1$_ItemCB", page);
        }

        [Fact]
        public void PersistedFileIsKeptAcrossPostbacksAndAChangeDeletesTheOldOne()
        {
            string page = Post(site.Get("Attachments.aspx", "", SiteHost.Chrome), "ChangeFile=x", "kept.txt", 5);
            Assert.Contains("File changed to kept.txt", page);
            for (int i = 0; i < 2; i++)
            {
                page = site.PostForm("Attachments.aspx", "", Form(page, "PostBack=x"), SiteHost.Chrome);
                Assert.Contains("Persisted file kept.txt (5 bytes)", page);
            }
            page = Post(page, "ChangeFile=x", "newer.txt", 8);
            Assert.Contains("Persisted file newer.txt (8 bytes)", page);
            // Changing the persisted file must delete the stored copy of the previous one.
            Assert.Empty(Stored("kept.txt"));
        }

        [Fact]
        public void FilesUploadedThroughTheControlsStopAtTheLicenceCheck()
        {
            string page = site.Get("Attachments.aspx", "", SiteHost.Chrome);
            foreach (string id in new string[] { "Attachments1", "Persisted1" })
            {
                // Uploads through the module with each control as the target and takes the GUID
                // from the UploadOK reply. The GUID is then posted as the control's field value,
                // and the page must show the refusal that CheckGeneralLicense throws.
                string reply = site.PostFile("Attachments.aspx", "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadControlID=" + id + "&_UploadID=" + id, "", "file", "a.txt", new byte[10], SiteHost.Chrome);
                string guid = System.Text.RegularExpressions.Regex.Match(reply, "UploadOK\\('" + id + "','([0-9a-f-]{36})'").Groups[1].Value;
                Assert.Contains("no valid license", site.PostForm("Attachments.aspx", "", Form(page, id + "=" + guid), SiteHost.Chrome));
            }
        }
    }
}
