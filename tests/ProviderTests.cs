/*
 * Tests the storage provider layer: a handler that finds, copies, reads and deletes a saved file,
 * cleanup of stale temp files, a provider type picked from web.config, and the design-time markup
 * of three designers. NamedProvider is loaded by its type name through the provider argument of
 * SiteHost.Start.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GartaTra.Design;
using Xunit;

namespace GartaTra.Tests
{
    // Named in the web.config of a test site: it stores files as the default does and renames each one it persists.
    public class NamedProvider : UploaderFileSystemProvider
    {
        public override void Persist(Guid guid)
        {
            // The base Persist runs first so that the file is stored as usual, and then it is
            // renamed; the test expects persisted.<guid>.named.a.txt.resx.
            base.Persist(guid);
            Rename(guid, "named." + GetName(guid));
        }
    }

    public class ProviderTests
    {
        const string Query = "UseUploadModule=Dynamic&_Namespace=GartaTra&_UploadID=m&_UploadControlID=AjaxUploaderFiles&PageUpload=1";

        static string Upload(SiteHost site, string handler, string fileName, string text)
        {
            return site.PostFile(handler, Query, "", "file", fileName, Encoding.UTF8.GetBytes(text), SiteHost.Chrome);
        }

        [Fact]
        public void HandlerFindsTheSavedFileByGuidCopiesReadsAndDeletesIt()
        {
            SiteHost site = UploaderTests.site;
            // Files.ashx answers an UploadError whose message carries the GUID and whose third
            // argument is the text read twice, "hello|hello"; afterwards no temp file may contain
            // that GUID.
            Match reply = Regex.Match(Upload(site, "Files.ashx", "files.txt", "hello"), @"UploadError\('m','File does not exist : ([0-9a-f-]{36})','hello\|hello'\)");
            Assert.True(reply.Success);
            Assert.Empty(Directory.GetFiles(site.TempDirectory, "*" + reply.Groups[1].Value + "*"));
        }

        [Fact]
        public void UploadCleansUpStaleTempFilesAndKeepsFreshOnes()
        {
            // A fresh site starts with its own empty temp folder, so the only files in it are the
            // two planted here.
            SiteHost site = SiteHost.Start();
            Directory.CreateDirectory(site.TempDirectory);
            string stale = Path.Combine(site.TempDirectory, "uploading." + Guid.NewGuid() + ".stale.txt.resx");
            string fresh = Path.Combine(site.TempDirectory, "uploading." + Guid.NewGuid() + ".fresh.txt.resx");
            File.WriteAllText(stale, "old");
            File.WriteAllText(fresh, "new");
            // Backdated by seven hours, the stale file must be removed by the next upload, while
            // the file left with the current time must stay.
            File.SetLastWriteTime(stale, DateTime.Now.AddHours(-7));
            Assert.Contains("UploadOK('m'", Upload(site, "Upload.ashx", "a.txt", "text"));
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }

        [Fact]
        public void ProviderNamedInWebConfigIsUsedAndAnUnknownOneFails()
        {
            SiteHost site = SiteHost.Start("GartaTra.Tests.NamedProvider, GartaTra.Tests");
            string guid = Regex.Match(Upload(site, "Upload.ashx", "a.txt", "text"), "UploadOK\\('m','([0-9a-f-]{36})'").Groups[1].Value;
            Assert.True(File.Exists(Path.Combine(site.TempDirectory, "persisted." + guid + ".named.a.txt.resx")));

            // An unknown type name makes the upload fail with the type-load message, whose quotes
            // come back escaped as \x27 inside the JavaScript string.
            string reply = Upload(SiteHost.Start("GartaTra.Tests.NoSuchProvider, GartaTra.Tests"), "Upload.ashx", "a.txt", "text");
            Assert.Contains("UploadError('m','Could not load type \\x27GartaTra.Tests.NoSuchProvider\\x27", reply);
        }

        [Fact]
        public void DesignersReturnTheDesignTimeMarkupOfTheirControl()
        {
            // Each designer is initialised with its control and must return that control's markup;
            // the two file controls also show sample file names.
            UploaderDesigner uploader = new UploaderDesigner();
            uploader.Initialize(new Uploader { ID = "Uploader1" });
            Assert.Contains("id=\"Uploader1__Insert\"", uploader.GetDesignTimeHtml());

            UploadAttachmentsDesigner attachments = new UploadAttachmentsDesigner();
            attachments.Initialize(new UploadAttachments { ID = "Attachments1" });
            string html = attachments.GetDesignTimeHtml();
            Assert.Contains("id=\"Attachments1__Insert\"", html);
            Assert.Contains("File3.rar", html);

            UploadPersistedFileDesigner persisted = new UploadPersistedFileDesigner();
            persisted.Initialize(new UploadPersistedFile { ID = "Persisted1" });
            Assert.Contains("File123.rar", persisted.GetDesignTimeHtml());
        }
    }
}
