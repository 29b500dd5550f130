using System;
using System.Collections.Generic;
using System.IO;
namespace GartaTra
{
	using System.Web;
	using System.Security.Principal;

	public abstract class UploaderProvider:IDisposable
	{
		private static object staticlocker = new object();
		static DateTime lastMaintainTime = DateTime.MinValue ;
		IDisposable impersonateContext;
		bool isdisposed;
		public abstract void Init(IAjaxUploader uploader, HttpContext context);
		public abstract void Save(Guid guid, string filename, Stream stream);
		public abstract void AppendData(Guid guid, string filename, Stream stream);
		public abstract bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist);
		public abstract bool SupportFS { get; }
		public abstract string GetFSPath(Guid guid);
		public abstract void Persist(Guid guid);
		public abstract void UnPersist(Guid guid);
		public abstract void Delete(Guid guid);
		public abstract Stream OpenStream(Guid guid);
        
		internal static UploaderProvider CreateProvider(HttpContext context,IAjaxUploader uploader, bool enableimpersonate)
		{
            if (context == null) throw new ArgumentNullException("context");
            
			UploaderProvider ret;
			string providertypename= UploadHelper.AppSettings["GartaTra.AjaxUploader.Provider"];
			if (!UploadHelper.IsNullOrEmpty(providertypename))
			{
				ret = (UploaderProvider)Activator.CreateInstance(Type.GetType(providertypename,true ));

			}
			else
			{
				ret = new DefaultUploaderProvider();
                
			}
			// With no uploader given, the temp directory comes from the posted ContextValue token,
			// falling back to "~/UploaderTemp".
			if (uploader == null)
			{
				UploaderSecurityContext securityContext = new UploaderSecurityContext();
				string contextvalue = UploadHelper.GetUploadParam(context, "ContextValue");
				if (!UploadHelper.IsNullOrEmpty(contextvalue))
				{
					UploadStateToken token = UploadStateToken.ParseSecureToken(contextvalue);
					
                    securityContext.LoadUploaderSecurity(token,context);

				}
				uploader = securityContext;
			}
            
            if (enableimpersonate)
            {
                // The identity is taken before Init so that Init, and all later file work, runs as
                // it; Dispose reverts it.
                ret.impersonateContext = Impersonation.Impersonate();
            }

			if (ret.impersonateContext != null)
			{
                try
                {
                    ret.Init(uploader, context);    
                }
                catch
                {
                    // Init failed, so the caller never receives the provider and could not dispose
                    // it; the impersonation is reverted here before rethrowing.
                    ret.impersonateContext.Dispose();
                    throw;
                }
			}
			else
			{
				ret.Init(uploader, context);
			}
			return ret;
		}

		
		public virtual void Save(Guid guid, string filename, string temppath)
		{
			using (FileStream fs = new FileStream(temppath, FileMode.Open,FileAccess.Read,FileShare.Read))
			{
				this.Save(guid, filename, fs);
			}
		}
		/// <summary>
		/// simple implemented by GetInfo, so UploadeProvider Implemention notice
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="length"></param>
		public virtual void TrimToLength(Guid guid,long length)
		{
            
			// The default only succeeds when nothing needs cutting; a provider that can resume
			// must override this.
			if(this.GetSize(guid)==length)
			{
				return;
			}
			else
			{
				throw new Exception("The uploader provider " + this.GetType().Name + " do not support TrimToLength, uploader is not able to resume the progress");
			}
		}

		internal void MaintainThrottled()
		{
            lock (staticlocker)
            {
                DateTime now = DateTime.Now;
                // At most one Maintain call per 10 seconds across all instances; the stamp is set
                // before Maintain runs, so a failing Maintain still waits out the interval.
                if ((now - lastMaintainTime).TotalSeconds < 10) return;
                lastMaintainTime = now;
            }
            Maintain();
		}

       
		/// <summary>
		/// 做定时清理的动作，效率要求较高。上传过程中UploaderProvider会被调用执行这个方法以维护临时文件。
		/// </summary>
		public virtual void Maintain()
		{
			
		}
		public virtual void Dispose()
		{
            if (!isdisposed)
            {
                isdisposed = true;
                if (impersonateContext != null)
                {
                    impersonateContext.Dispose();
                    impersonateContext = null;
                }
            }
		}
		public bool IsDisposed
		{
			get { return this.isdisposed; }
		}

		public bool Exists(Guid guid)
		{
			string filename;
			int filesize;
			bool persist;

			return GetInfo(guid, out filename, out filesize, out persist);
		}

		public string GetName(Guid guid)
		{
			string filename;
			int filesize;
			bool persist;
			GetInfo(guid, out filename, out filesize, out persist);
			return filename;
		}


		public int GetSize(Guid guid)
		{
			string filename;
			int filesize;
			bool persist;
			GetInfo(guid, out filename, out filesize, out persist);
			return filesize;
		}

		public virtual void MoveTo(Guid fileguid, string newpath)
		{
			if (!this.SupportFS)
			{
				CopyTo(fileguid, newpath);
				Delete(fileguid);
				return;
			}
			// File.Move throws if newpath already exists, unlike CopyTo which overwrites.
			File.Move(this.GetFSPath(fileguid), newpath);
		}


		public virtual void CopyTo(Guid fileguid, string newpath)
		{
			if (newpath == null) throw new ArgumentNullException("newpath");
			if (!this.SupportFS)
			{
				using (Stream stream = this.OpenStream(fileguid))
				{
					using (Stream newstream = new FileStream(newpath, FileMode.Create, FileAccess.Write))
					{
						byte[] buffer = new byte[1024 * 64];
						while (true)
						{
							int len;
							try
							{

								len = stream.Read(buffer, 0, buffer.Length);

							}
							catch (EndOfStreamException)
							{
								break;
							}
							
							if (len <= 0) break;
							newstream.Write(buffer, 0, len);
						}
					}
                    UploadHelper.FixIOBug(newpath);
				}
			}
			else
			{
				File.Copy(this.GetFSPath(fileguid), newpath,true);
			}
		}

		private class UploaderSecurityContext : IAjaxUploader
		{
			private HttpContext context;
			private string tempDirectory = "~/UploaderTemp";

			string IAjaxUploader.GetTempDirectory()
			{
				return tempDirectory;
			}

			public void LoadUploaderSecurity(UploadStateToken setting, HttpContext context)
			{
				this.context = context;
				if (setting.TempDirectory != null)
				{
					tempDirectory = setting.TempDirectory;
				}
			}

			public UploaderProvider GetUploaderProvider()
			{
				throw new NotSupportedException();
			}
		}
    }



}

namespace GartaTra
{
	using System.Web;

	public class UploaderFileSystemProvider : UploaderProvider, IUploaderRenameProvider
	{
        #region 清理过期的临时文件
        private static int TimeoutReleaseInterval=5;//5 minites
        private static int FileTimeout=360;// 6 hours
        private static DateTime lastMaintainTime;//至少5分钟执行一次清理
        









        #endregion
		public const int PREFIXLENGTH = 10;//UPLOAD_PREFIX or PERSIST_PREFIX
		public const string UPLOAD_PREFIX = "uploading.";
		public const string PERSIST_PREFIX = "persisted.";
		

		IAjaxUploader uploader;
		
         
        HttpContext Context;
		public override void Init(IAjaxUploader uploader, HttpContext context)
		{
			this.uploader = uploader;
			this.Context = context;
		}


		internal string ResolveTempDirectory()
		{
			string tempdir = this.uploader.GetTempDirectory();
            
            string basedir;
            // A physical path is used as is; anything else is treated as virtual and mapped under
            // the site root.
            if (UploadHelper.IsPhysicalPath(tempdir))
            {
                basedir = tempdir;
            }
            else
            {
                basedir = Context.Server.MapPath(tempdir);
            }
			return basedir;
		}

		internal string BuildFilePath(Guid guid, string filename)
		{
			// Layout is prefix, guid, original name, ".resx"; GetInfo, Rename, Persist and
			// UnPersist all strip the prefix by fixed length, so this order must stay in step with
			// them.
			string tmppath = UPLOAD_PREFIX + guid.ToString() + "." + filename + ".resx";
            

			string tempdir = ResolveTempDirectory();
		    

			// Created on demand so the first save does not fail; GetFSPath instead returns null
			// when it is missing.
			if (!Directory.Exists(tempdir))
			{
				Directory.CreateDirectory(tempdir);

			}


		    return CombineInDirectory(tempdir, tmppath);
		}

		private static string CombineInDirectory(string dir, string name)
		{
			string path = Path.Combine(dir, name);
			char[] seps = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string parent = Path.GetDirectoryName(Path.GetFullPath(path));
			string basefull = Path.GetFullPath(dir).TrimEnd(seps);
			// Rejects any name whose resolved parent is not the temp directory itself, so a file
			// name holding separators or ".." cannot place the file elsewhere. Comparison ignores
			// case and trailing separators.
			if (parent == null || !string.Equals(parent.TrimEnd(seps), basefull, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid file name : " + name);
			}
			return path;
		}

		#region UploaderProvider 成员

		public override void Save(Guid guid, string filename, Stream inputStream)
		{
            
			string tempfile = BuildFilePath(guid, filename);

			byte[] buffer = new byte[65536];

			// CreateNew throws if a file with this exact path already exists rather than
			// overwriting it.
			using (FileStream tmpstream = new FileStream(tempfile, FileMode.CreateNew, FileAccess.Write))
			{
				while (true)
				{
					int len;
					try
					{
						 
						len = inputStream.Read(buffer, 0, buffer.Length);

					}
					catch (EndOfStreamException)
					{
						break;
					}
					
					if (len <= 0) break;
					tmpstream.Write(buffer, 0, len);
				}
			}
            UploadHelper.WaitForFS(UploaderFSAction.Common);
		    UploadHelper.FixIOBug(tempfile);
		}

        public override void Save(Guid guid, string filename, string temppath)
        {

            string tempfile = BuildFilePath(guid, filename);


            File.Move(temppath, tempfile);
            
            UploadHelper.WaitForFS(UploaderFSAction.Common);
            UploadHelper.FixIOBug(tempfile);
        }
		/// <summary>
		/// 将UploaderProvider的文件流设置为一个长度。
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="length"></param>
		public override void TrimToLength(Guid guid, long length)
		{

            if (length < 0L) throw new Exception("Target length is smaller then zero");
			
			string path = GetFSPath(guid);
			// An unknown guid is ignored rather than reported.
			if (path == null) return;
            int tryCount = 0;
			while (true)
			{

			    // A file smaller than the target is re-read up to PREFIXLENGTH + 1 times before
			    // failing, to give pending writes a chance to land; there is no delay between
			    // reads.
			    long size = new FileInfo(path).Length;
			    if (size == length)
			    {
			        return;
			    }
			    else if (size < length)
			    {
			        tryCount++;
			        if(tryCount > PREFIXLENGTH)
                    {
                        throw new Exception("Target length is bigger then file size!");
                    }
                    continue;
			    }
			    else
				{
					break;
				}
			}
            // Reached only when the file is longer than the target, so SetLength always shrinks.
            using (FileStream fs = new FileStream(path, FileMode.Open,FileAccess.Write))
            {
                fs.SetLength(length);
            }
			UploadHelper.WaitForFS(UploaderFSAction.Common);
            UploadHelper.FixIOBug(path);
		}

		public override void AppendData(Guid guid, string filename, Stream inputStream)
		{

			string tempfile = GetFSPath(guid);
			// An unknown guid makes the append a silent no-op, so data sent for a missing file is
			// dropped.
			if (tempfile == null) return;
			
			byte[] buffer = new byte[65536];
			using (FileStream tmpstream = new FileStream(tempfile, FileMode.Append, FileAccess.Write))
			{
				while (true)
				{
					int len;
					try
					{

						len = inputStream.Read(buffer, 0, buffer.Length);

					}
					catch (EndOfStreamException)
					{
						break;
					}

					if (len <= 0) break;
					tmpstream.Write(buffer, 0, len);
				}
			}
            UploadHelper.WaitForFS(UploaderFSAction.Common);
		    UploadHelper.FixIOBug(tempfile);
		}
		public override bool SupportFS
		{
			get { return true; }
		}

		public override string GetFSPath(Guid guid)
		{
			string tempdir = ResolveTempDirectory();
			
			if (!Directory.Exists(tempdir))
			{
				return null;
			}
			// Matches either prefix for this guid; only the first match is used, so the uploading
			// and persisted forms of one guid are expected never to exist together.
			string pattern = "*." + guid +".*.resx";
			string[] files = Directory.GetFiles(tempdir, pattern);
			for (int i = 0; i < files.Length; i++)
			{
				return files[i];
			}
			return null;
		}
		/// <summary>
		/// 临时文件格式为uploading.guid.原文件名.resx
		/// 对编辑状态的文件格式为persisted.guid.原文件名.resx
		/// </summary>
		/// <param name="guid"></param>
		/// <returns>Returns true if file exists. otherwise false</returns>
        public override bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist)
		{
		     
			string path = GetFSPath(guid);
			if(path!=null)
			{
				filename = Path.GetFileNameWithoutExtension(path);
				persist = filename.StartsWith(PERSIST_PREFIX);
				// The name is "uploading." or "persisted." (both PREFIXLENGTH = 10 chars), then
				// the 36-char guid and a dot, so 47 chars are stripped; e.g.
				// "persisted.<guid>.a.txt" leaves "a.txt". The ".resx" extension was already
				// removed by GetFileNameWithoutExtension.
				filename = filename.Remove(0, PREFIXLENGTH + (guid.ToString().Length+1));
				
				// The cast truncates for files of 2 GB or more, so sizes reported through GetSize
				// are only exact below int.MaxValue.
				filesize =(int)new FileInfo(path).Length;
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
			string oldfile = GetFSPath(guid);
			if (oldfile == null) throw new Exception("Rename : file not exists!");
			string oldname = Path.GetFileNameWithoutExtension(oldfile);
			bool ispersist = oldname.StartsWith(PERSIST_PREFIX);
			oldname = oldname.Remove(0, PREFIXLENGTH+(guid.ToString().Length+1));
			// Same name means nothing to move; the current prefix is kept so persisted files stay
			// persisted.
			if(newname==oldname)return;
			string newfilename = ispersist ? PERSIST_PREFIX : UPLOAD_PREFIX;
			newfilename = newfilename + guid + "." + newname + ".resx";
			string newfile = CombineInDirectory(Path.GetDirectoryName(oldfile), newfilename);
			File.Move(oldfile, newfile);
		}

		public override void Delete(Guid guid)
		{
			string filepath= GetFSPath(guid);
			if (filepath != null)
			{
				File.Delete(filepath);
			}
		}

		public override void Persist(Guid guid)
		{
			string temppath = ResolveTempDirectory();

			string fullname = GetFSPath(guid);
			if (fullname != null)
			{
				string filename =  Path.GetFileNameWithoutExtension(fullname);
				// Already persisted: nothing to do, and no error.
				if (filename.StartsWith(PERSIST_PREFIX)) return;

				filename = filename.Remove(0, PREFIXLENGTH + (guid.ToString().Length+1));
                string newpath = Path.Combine(temppath,  PERSIST_PREFIX + guid + "." + filename + ".resx");
                File.Move(fullname, newpath);
                UploadHelper.WaitForFS(UploaderFSAction.Perist);
                UploadHelper.FixIOBug(newpath);
			}
			else
			{
				throw new Exception("File does not exist : " + guid);
			}
		}

		/// <summary>
		/// remove the persit prefix for file
		/// </summary>
		/// <param name="guid"></param>
		public override void UnPersist(Guid guid)
		{
			string temppath = ResolveTempDirectory();

			string fullname = GetFSPath(guid);
			if (fullname != null)
			{
				string filename = Path.GetFileNameWithoutExtension(fullname);

				// Files still uploading are left as they are.
				if (filename.StartsWith(PERSIST_PREFIX))
				{
                    filename = filename.Remove(0, PREFIXLENGTH + (guid.ToString().Length+1));
					string newpath = Path.Combine(temppath, UPLOAD_PREFIX + guid + "." + filename + ".resx");
					File.Move(fullname, newpath);
				}
			}
		}


		public override System.IO.Stream OpenStream(Guid guid)
		{
			string path = GetFSPath(guid);
			// Unlike GetInfo or Delete, a missing file is an error here. The caller owns and must
			// dispose the returned stream.
			if (path == null) throw new Exception("File not found");
			return new FileStream(path, FileMode.Open, FileAccess.Read);
		}


		#endregion
		public override void Maintain()
		{
			CleanupOldFiles(ResolveTempDirectory());
		}
		internal static void CleanupOldFiles(string tempdir)
		{
            // Unlocked first check skips the lock in the common case; it is repeated under the
            // lock so only one caller per interval does the scan.
            TimeSpan passed = DateTime.Now - lastMaintainTime;
            if (passed.TotalMinutes < TimeoutReleaseInterval) return;
            System.Type type = typeof(UploadModule);

            System.Threading.Monitor.Enter(type);
             
            try
            {
                passed = DateTime.Now - lastMaintainTime;
                if (passed.TotalMinutes < TimeoutReleaseInterval) return;
                lastMaintainTime = DateTime.Now;



                if (System.IO.Directory.Exists(tempdir))
				{
					string[] filenames = System.IO.Directory.GetFiles(tempdir, "*.resx");
					foreach (string filename in filenames)
					{
						// Files untouched for more than FileTimeout minutes (360, i.e. 6 hours)
						// are removed whatever their prefix, persisted ones included.
						if ((DateTime.Now - File.GetLastWriteTime(filename)).TotalMinutes > FileTimeout)
						{
							try
							{
                                System.IO.File.Delete(filename);
							}
							catch (Exception)
							{
                                
							}
							
						}
					}
				}
            }
            finally
            {
                System.Threading.Monitor.Exit(type);
            }
		}
	}
}

