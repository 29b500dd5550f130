/*
 * Stores each upload as one file in the uploader's temp directory, named prefix + Guid + "." +
 * original name + ".resx". The prefix is "uploading." or "persisted.", both ten characters, and
 * marks the file's state. Every operation finds the file by a wildcard search on the Guid, so
 * renaming, persisting and unpersisting are all file moves inside the directory. Save creates the
 * file, AppendData and TrimToLength support resumed chunked uploads, and Maintain deletes stale
 * .resx files. Init must run first, because the directory is resolved from the stored uploader and
 * HttpContext.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;

namespace GartaTra
{
    public class UploaderFileSystemProvider : UploaderProvider,IUploaderRenameProvider 
    {
        /// <summary>
        /// Length of both state prefixes. The name parsing below uses the literal 10 for the same
        /// value, and TrimToLength also uses this constant as its retry limit.
        /// </summary>
        public const int PREFIXLENGTH = 10;
        public const string UPLOAD_PREFIX = "uploading.";
        public const string PERSIST_PREFIX = "persisted.";
        
        private IAjaxUploader setting;
        private HttpContext context;

        public override void Init(IAjaxUploader uploader,HttpContext context)
        {
            this.setting = uploader;
            this.context = context;
        }

        /// <summary>
        /// A physical path is used as given. Anything else, such as ~/UploaderTemp, is mapped
        /// through Server.MapPath.
        /// </summary>
        internal string GetTempDirectoryPath()
        {
            string tempPath = setting.GetTempDirectory();
            string tempDir;
            if (UploaderUtilities.IsPhysicalPath(tempPath))
            {
                tempDir = tempPath;
            }
            else
            {
                tempDir = this.context.Server.MapPath(tempPath);
            }            
            return tempDir;
        }
        
        /// <summary>
        /// For example, Guid G and name a.txt give uploading.G.a.txt.resx. New uploads always start
        /// in the uploading state, and the directory is created if it is missing.
        /// </summary>
        internal string BuildUploadPath(Guid guid, string filename)
        {            
            string uploadfilename = UploaderFileSystemProvider.UPLOAD_PREFIX + guid +
                "." + filename + ".resx";
            string tempDir = this.GetTempDirectoryPath();
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            return CombineInDirectory(tempDir, uploadfilename);
        }

        /// <summary>
        /// Rejects any name that would place the file outside dir, such as one containing a
        /// separator, ".." or a rooted path. It does this by comparing the full parent directory of
        /// the combined path with dir, ignoring case and trailing separators.
        /// </summary>
        private static string CombineInDirectory(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            string fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parentDir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (parentDir == null || !string.Equals(parentDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid file name : " + name);
            }
            return path;
        }
                
        public override void Save(Guid guid, string filename, Stream inputStream)
        {
            string filepath = this.BuildUploadPath(guid, filename);
            byte[] buffer = new byte[0x10000];
            // FileMode.CreateNew makes Save throw when a file with the same Guid and name already
            // exists, rather than overwriting it.
            using (FileStream stream = new FileStream(filepath, FileMode.CreateNew, FileAccess.Write))
            {
                while (true)
                {
                    int readLen;
                    try
                    {
                        readLen = inputStream.Read(buffer, 0, buffer.Length);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    if (readLen <= 0)
                    {
                        break;
                    }
                    stream.Write(buffer, 0, readLen);
                }
            }
            UploaderUtilities.WaitForFS(UploaderFSAction.Common);
            UploaderUtilities.FixIOBug(filepath);
        }

        public override void Save(Guid guid, string filename, string temppath)
        {
            string filepath = this.BuildUploadPath(guid, filename);
            // The temp file is moved, not copied, so temppath no longer exists afterwards. The
            // base overload only reads it.
            File.Move(temppath, filepath);
            UploaderUtilities.WaitForFS(UploaderFSAction.Common);
            UploaderUtilities.FixIOBug(filepath);
        }

        public override void TrimToLength(Guid guid, long length)
        {
            if (length < 0)
                throw new Exception("Target length is smaller then zero");
            string filepath = this.GetFSPath(guid);                
            if (filepath == null)
                return;
            // If the file is shorter than length, its size is re-read up to 11 more times in a
            // tight loop (i runs from 0 to 10) before the method throws. An equal size returns
            // without touching the file, and a larger size breaks out to truncate.
            int i = 0;
            while (true)
            {
                long currentlength = new FileInfo(filepath).Length;
                if (currentlength == length)
                    return;
                else if (currentlength < length)                
                {
                    if (i <= PREFIXLENGTH)
                    {
                        i++;
                        continue;
                    }
                    throw new Exception("Target length is bigger then file size!");
                }
                break;
            }
            using (FileStream stream = new FileStream(filepath,FileMode.Open,FileAccess.Write))
            {
                // SetLength cuts the file down to exactly length bytes, dropping the tail of a
                // partially received chunk so the upload can resume from that offset.
                stream.SetLength(length);
            }
            UploaderUtilities.WaitForFS(UploaderFSAction.Common);
            UploaderUtilities.FixIOBug(filepath);
        }

        public override void AppendData(Guid guid, string filename, Stream inputStream)
        {
            // The file is located by Guid alone. If no file exists the append silently does
            // nothing.
            string filepath = this.GetFSPath(guid);
            if (filepath == null)
                return;
            byte[] buffer = new byte[0x10000];
            // FileMode.Append starts writing at the current end of the file.
            using (FileStream stream = new FileStream(filepath, FileMode.Append, FileAccess.Write))
            {
                while (true)
                {
                    int readLen;
                    try
                    {
                        readLen = inputStream.Read(buffer, 0, buffer.Length);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    if (readLen <= 0)
                    {
                        break;
                    }
                    stream.Write(buffer, 0, readLen);
                }
            }
            UploaderUtilities.WaitForFS(UploaderFSAction.Common);
            UploaderUtilities.FixIOBug(filepath);
        }

        public override bool SupportFS
        {
            get { return true; }
        }

        public override string GetFSPath(Guid guid)
        {
            string tempDir = this.GetTempDirectoryPath();
            if (!Directory.Exists(tempDir))
                return null;
            // The leading wildcard matches both state prefixes. The first match is returned, and
            // null comes back when nothing matches or the directory is absent. Unlike
            // BuildUploadPath, this never creates the directory.
            string searchpattern = "*." + guid + ".*.resx";
            string[] files = Directory.GetFiles(tempDir, searchpattern);

            for (int i = 0; i < files.Length; i++)
            {                
                return files[i];
            }
            return null;
        }

        public override bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist)
        {
            string filepath = GetFSPath(guid);
            if (filepath != null)
            {
                filename = Path.GetFileNameWithoutExtension(filepath);
                persist = filename.StartsWith(PERSIST_PREFIX);
                // Removes the 10-character prefix, the 36-character Guid text and the dot after
                // it. For persisted.G.a.txt.resx, GetFileNameWithoutExtension gives
                // persisted.G.a.txt, which leaves a.txt.
                filename = filename.Remove(0, 10 + guid.ToString().Length + 1);
                filesize = (int)new FileInfo(filepath).Length;
                return true;
            }
            else
            {
                filename = null;
                filesize = 0;
                persist = false;
                return false;
            }
        }

        public void Rename(Guid guid, string newname)
        {
            string filepath = GetFSPath(guid);
            if (filepath == null)
            {
                throw new Exception("Rename : file not exists!");
            }

            string fileprefixedname = Path.GetFileNameWithoutExtension(filepath);
            bool persist = fileprefixedname.StartsWith(PERSIST_PREFIX);
            string saveName = fileprefixedname.Remove(0, 10 + guid.ToString().Length + 1);
            // If the name is unchanged, nothing moves. Otherwise the current state prefix is kept
            // and only the name part is replaced.
            if (saveName == newname)
                return;
            string newfilename = (persist ? PERSIST_PREFIX : UploaderFileSystemProvider.UPLOAD_PREFIX) + guid + 
                "." + newname + ".resx";
            // Passing through CombineInDirectory keeps newname from moving the file out of the
            // temp directory.
            string newfilepath = CombineInDirectory(Path.GetDirectoryName(filepath), newfilename);
            File.Move(filepath, newfilepath);
            return;
        }

        public override void Delete(Guid guid)
        {
            string filepath = GetFSPath(guid);
            if (filepath != null)
            {
                File.Delete(filepath);
            }
        }

        public override void Persist(Guid guid)
        {
            string tempDir = this.GetTempDirectoryPath();
            string filepath = GetFSPath(guid);
            if (filepath != null)
            {
                string fileprefixedname = Path.GetFileNameWithoutExtension(filepath);
                // Persisting an already persisted upload returns without doing anything.
                if (fileprefixedname.StartsWith(PERSIST_PREFIX))
                {
                    return; //already persist
                }
                string filename = fileprefixedname.Remove(0, 10 + guid.ToString().Length + 1);
                string newfilepath = Path.Combine(tempDir, PERSIST_PREFIX + guid + "." + filename + ".resx");
                File.Move(filepath, newfilepath);
                UploaderUtilities.WaitForFS(UploaderFSAction.Perist);
                UploaderUtilities.FixIOBug(newfilepath);    
            }
            else
            {
                // A missing upload throws here, while UnPersist simply returns in the same case.
                throw new Exception("File does not exist : " + guid);
            }
        }

        public override void UnPersist(Guid guid)
        {
            string tempDir = this.GetTempDirectoryPath();
            string filepath = GetFSPath(guid);
            if (filepath != null)
            {
                string fileprefixedname = Path.GetFileNameWithoutExtension(filepath);
                if (fileprefixedname.StartsWith(PERSIST_PREFIX))
                {
                    string filename = fileprefixedname.Remove(0, 10 + guid.ToString().Length + 1);
                    string newfilepath = Path.Combine(tempDir, UPLOAD_PREFIX + guid + "." + filename + ".resx");
                    File.Move(filepath, newfilepath);
                }
            }
        }

        public override Stream OpenStream(Guid guid)
        {
            string filepath = GetFSPath(guid);
            if (filepath == null)
                throw new Exception("File not found");
            return new FileStream(filepath, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// At most one cleanup runs every 5 minutes, and a file must be unwritten for 360 minutes
        /// (6 hours) before it is deleted.
        /// </summary>
        static int expiredMinute = 5, expiredCheckMins = 60*6;
        static DateTime lastMaintainDate;
        public override void Maintain()
        {
            UploaderFileSystemProvider.CleanupStaleFiles(this.GetTempDirectoryPath());
        }

        internal static void CleanupStaleFiles(string basedir)
        {
            // Double-checked: a cheap check without the lock, then a second check under the lock,
            // so only one caller per window scans the directory. lastMaintainDate starts at
            // DateTime.MinValue, so the first call always proceeds.
            TimeSpan interval = DateTime.Now - lastMaintainDate;
            if (interval.TotalMinutes < expiredMinute)
                return;
            lock (typeof(UploadModule))
            {
                interval = DateTime.Now - lastMaintainDate;
                if (interval.TotalMinutes < expiredMinute)
                    return;

                lastMaintainDate = DateTime.Now;

                if (Directory.Exists(basedir))
                {                                        
                    // Every .resx file older than the limit by last write time is deleted, whether
                    // it is uploading or persisted. A failed delete, such as on a file in use, is
                    // ignored so that the rest of the scan continues.
                    string[] files = Directory.GetFiles(basedir, "*.resx");
                    for (int i = 0; i < files.Length; i++)
                    {                        
                        if ((DateTime.Now - File.GetLastWriteTime(files[i])).TotalMinutes > expiredCheckMins)
                        {
                            try
                            {
                                File.Delete(files[i]);
                            }
                            catch (Exception)
                            {                                
                            }
                        }
                    }
                }
            }
        }

    }    
}
