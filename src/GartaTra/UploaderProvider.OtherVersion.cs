/*
 * Defines the storage contract for uploads keyed by a Guid, plus a factory that builds the
 * configured implementation. CreateProvider reads a provider type name from app settings and falls
 * back to the file-system default. It can start an impersonation scope, and when no uploader is
 * given it builds a minimal one from the posted ContextValue before calling Init. MoveTo and
 * CopyTo stream the data through OpenStream when the backend has no file-system path. Exists,
 * GetName and GetSize all read GetInfo, and MaintainIfDue throttles Maintain through a shared lock
 * and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Security.Principal;

namespace GartaTra
{
    public abstract class UploaderProvider: IDisposable
    {
        public abstract void Init(IAjaxUploader uploader, HttpContext context);
        public abstract void Save(Guid guid, string filename, Stream stream);
        public abstract void AppendData(Guid guid, string filename, Stream stream);
        public abstract bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist);

        public abstract bool SupportFS { get; }

        /// <summary>
        /// If the Provider not support FS, the method should be override to save time.
        /// </summary>
        public virtual void MoveTo(Guid fileguid, string newpath)
        {
            // With no file-system path the data is copied and the stored upload deleted.
            if (!this.SupportFS)
            {
                this.CopyTo(fileguid, newpath);
                this.Delete(fileguid);
                return;
            }
            // File.Move throws if a file already exists at newpath, whereas the CopyTo path
            // overwrites it.
            File.Move(this.GetFSPath(fileguid), newpath);
        }

        public virtual void CopyTo(Guid fileguid, string newpath)
        {
            if (newpath == null)
            {
                throw new ArgumentNullException("newpath");
            }
            if (!this.SupportFS)
            {
                using (Stream inputStream = this.OpenStream(fileguid))
                {
                    using (Stream stream = new FileStream(newpath, FileMode.Create, FileAccess.Write))
                    {
                        // The buffer is 64 KB. An EndOfStreamException from the source ends the
                        // copy the same way a zero-length read does.
                        byte[] buffer = new byte[0x10000];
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
                    // Runs only after the output FileStream has been closed by its using block.
                    UploaderUtilities.FixIOBug(newpath);                    
                }                
            }
            else
            {
                File.Copy(this.GetFSPath(fileguid), newpath, true);
            }
        }

        internal static UploaderProvider CreateProvider(HttpContext context, IAjaxUploader uploader, bool needImp)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            UploaderProvider initProvider;
            // An empty or missing setting selects DefaultUploaderProvider. A non-empty value must
            // resolve through Type.GetType (which throws when the type is not found) to an
            // UploaderProvider with a public parameterless constructor, otherwise creation or the
            // cast throws.
            string typeCode = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.Provider"];
            if (!UploaderUtilities.IsNullOrEmpty(typeCode))
            {
                initProvider = (UploaderProvider)Activator.CreateInstance(Type.GetType(typeCode, true));
            }
            else
            {
                initProvider = new DefaultUploaderProvider();
            }
            if (uploader == null)
            {

                UploaderContext us = new UploaderContext();
                string postContextValue = UploaderUtilities.GetUploadParam(context, "ContextValue");
                if (!UploaderUtilities.IsNullOrEmpty(postContextValue))
                {

                    TempDirectoryToken postContext = TempDirectoryToken.FromToken(postContextValue);                                        
                    us.LoadUploaderSecurity(postContext, context);
                }
                uploader = us;
            }
            if (needImp)
            {
                // The scope is started before Init so that Init runs under it. The provider owns
                // the scope and releases it in Dispose.
                initProvider.impersonateUser = ImpersonationScope.Impersonate();
            }
            if (initProvider.impersonateUser == null)
            {
                initProvider.Init(uploader, context);
            }
            else
            {
                // If Init fails, the caller never receives the provider and so cannot dispose it,
                // so the scope is disposed here and the exception is rethrown unchanged.
                try
                {
                    initProvider.Init(uploader, context);
                }
                catch
                {
                    initProvider.impersonateUser.Dispose();
                    throw;              
                }
            }            
            return initProvider;
        }

        #region Maintain
        /// <summary>
        /// Both fields are static, so the 10-second throttle is shared by every provider instance
        /// in the process.
        /// </summary>
        private static readonly object lockHelper = new object();
        private static DateTime lastMaintainDate = DateTime.MinValue;       

        internal void MaintainIfDue()
        {
            // Only the check and the timestamp update are locked, so at most one caller per
            // 10-second window gets through. Maintain then runs outside the lock and does not
            // block other callers.
            lock (lockHelper)
            {
                DateTime nowdate = DateTime.Now;
                if ((nowdate - lastMaintainDate).TotalSeconds < 10)
                    return;
                lastMaintainDate = nowdate;
            }
            this.Maintain();       

        }
        /// <summary>
        /// Allow provider software to perform maintain,
        /// this method is called for about every 10 seconds
        /// </summary>
        public virtual void Maintain()
        {
        }
        #endregion

        #region IDisposable implementation

        IDisposable impersonateUser;

        /// <summary>
        /// Opens the temp file read-only (sharing reads) and passes it to the stream overload. The
        /// temp file is left in place afterwards.
        /// </summary>
        public virtual void Save(Guid guid, string filename, string temppath)
        {
            using (FileStream sr = new FileStream(temppath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                this.Save(guid, filename, sr);
            }
        }

        /// <summary>
        /// The base version cannot truncate. It succeeds only when the stored size already equals
        /// length, and throws for any other value.
        /// </summary>
        public virtual void TrimToLength(Guid guid, long length)
        {
            if (this.GetSize(guid) != length)
                throw new Exception("The uploader provider " + this.GetType().Name +
                    " do not support TrimToLength, uploader is not able to resume the progress");            
        }

        /// <summary>
        /// Repeated calls do nothing after the first, so the impersonation scope is disposed at
        /// most once.
        /// </summary>
        public virtual void Dispose()
        {
            if (!this._isDispose)
            {
                this._isDispose = true;
                if (this.impersonateUser != null)
                {
                    this.impersonateUser.Dispose();
                    this.impersonateUser = null;
                }
            }
        }

        private bool _isDispose = false;
        public bool IsDisposed
        {
            get { return this._isDispose; }
        }
        #endregion

        public bool Exists(Guid guid)
        {
            string filename;
            int filesize;
            bool persist;
            return this.GetInfo(guid, out filename, out filesize, out persist);
        }

        /// <summary>
        /// The return value of GetInfo is ignored, so for a missing upload this returns whatever
        /// GetInfo put in its out values. In the file-system provider that is null here and 0 from
        /// GetSize.
        /// </summary>
        public string GetName(Guid guid)
        {
            string filename;
            int filesize;
            bool persist;
            this.GetInfo(guid, out filename, out filesize, out persist);            
            return filename;
        }

        public int GetSize(Guid guid)
        {
            string filename;
            int filesize;
            bool persist;
            this.GetInfo(guid, out filename, out filesize, out persist);
            return filesize;
        }

        /// <summary>
        /// if the provider not store files in filesystem, override this method too.
        /// </summary>
        public abstract string GetFSPath(Guid guid);        

        public abstract void Persist(Guid guid);

        public abstract void UnPersist(Guid guid);

        public abstract void Delete(Guid guid);

        public abstract Stream OpenStream(Guid guid);

        /// <summary>
        /// Minimal IAjaxUploader used by CreateProvider when no uploader is passed. It only
        /// supplies a temp directory, and asking it for a provider throws NotSupportedException.
        /// </summary>
        private class UploaderContext : IAjaxUploader
        {
            private HttpContext context;

            string IAjaxUploader.GetTempDirectory()
            {
                return this.tempPath;
            }

            public void LoadUploaderSecurity(TempDirectoryToken setting, HttpContext context)
            {
                this.context = context;
                if (setting.TempDirectory != null)
                {
                    this.tempPath = setting.TempDirectory;
                }
            }

            public UploaderProvider GetUploaderProvider()
            {
                throw new NotSupportedException();
            }

            private string tempPath = "~/UploaderTemp";
        }     
    }
}
