/*
 * Helpers for a web file-upload component: reading appSettings, parsing multipart headers and
 * query parameters, cleaning file names, resolving paths, formatting sizes and caching embedded
 * script text. Size limits, per-folder write-test results, the protection key and the script are
 * computed once and kept in static fields, so later calls return the cached values.
 * ImpersonationScope can log on a Windows account named in configuration and tracks the active
 * scope per thread until it is disposed. TempDirectoryToken turns a temp directory path into an
 * encrypted, URL-safe string and back, using a TripleDES key and IV derived from a hashed key.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Collections.Specialized;
using System.Security;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.UI;
using System.Runtime.InteropServices;
using System.Threading;
using GartaTra;


	#region UploaderUtilities
	internal class UploaderUtilities
	{
		#region static char[] InvalidPathChars
		static char[] InvalidPathChars = Path.InvalidPathChars;
		#endregion
		#region static Hashtable writePermissionChecked
		/// <summary>
		/// Holds lower-cased folders that passed a write test. Only successes are stored, so a
		/// failed folder is probed again on the next call.
		/// </summary>
		static Hashtable writePermissionChecked = new Hashtable();
		#endregion

		#region static char[] IllegalUrlChars="<>".ToCharArray();
		/// <summary>
		/// Illegal Url Chars
		/// </summary>
		static char[] IllegalUrlChars="<>".ToCharArray();
		#endregion

		#region TryParse
		/// <summary>Converts the specified string representation of a number to its 32-bit signed integer equivalent.</summary>
		/// <returns>A 32-bit signed integer equivalent to the number contained in s.</returns>
		/// <param name="str">A string that contains a number to convert.</param>
		public static bool TryParse(string str,out int val)
		{
			// Null or empty input skips parsing. Any conversion exception, such as bad format or
			// overflow on "99999999999", falls through to val=0 and false.
			if(!IsNullOrEmpty(str))
			{
				try
				{ 
					val=Convert.ToInt32(str); ; return true;  
				}
				catch{};
			}
			val=0;
			return false;
		}
		#endregion


		#region static void WaitForFS(UploaderFSAction action)
		public static void WaitForFS(UploaderFSAction action)
		{
			//How much time to wait after a write operation, this parameter may be needed for a network storage,
			//Usually you don't need set the parameter,
			//You may require to set this parameter,If you come across an existed file been attempted to overwrite error at sometime,
			System.Threading.Thread.Sleep(10);
							
			// The 10 ms pause above is always taken. An extra pause comes from the appSetting
			// whose key ends in WaitFor plus the action name; a missing or unparsable value, or
			// one below 1, adds nothing.
			string waitKey="GartaTra.AjaxUploader.WaitFor"+action.ToString();
			string waitStrTime=AppSettings[waitKey];
			if(IsNullOrEmpty(waitStrTime))return;
			int waitTime;
			try
			{
				waitTime=int.Parse(waitStrTime);
			}
			catch
			{
				return;
			}
			if(waitTime<1)return;
			System.Threading.Thread.Sleep(waitTime);				
		}
		#endregion

		#region static bool IsPhysicalPath(string path)
		public static bool IsPhysicalPath(string path)
		{
			if(path==null)
				throw new ArgumentNullException("path");
			if(path.Length==0)
				throw new Exception("invalid empty path");
			// Paths starting with '/' or '~' count as virtual, even though IsPathRooted would
			// treat '/' as rooted. Otherwise a drive or UNC root such as C:\x makes the path
			// physical.
			char fc=path[0];
			if(fc=='/')
				return false;
			if(fc=='~')
				return false;
			return System.IO.Path.IsPathRooted(path);
		}
		#endregion

		#region static void FixIOBug(string filepath)
		public static void FixIOBug(string filepath)
		{
			//For some network storage delay.
			if(!File.Exists(filepath))
			{
				// Polls up to 88 times at 100 ms each, about 8.8 seconds in all, and stops as soon
				// as the file appears. It returns normally whether or not the file shows up.
				for(int i=0;i<88;i++)
				{
					System.Threading.Thread.Sleep(100);
					if(File.Exists(filepath))break;
				}
			}
			
		}
		#endregion

		#region static string GetFileName(string filepath)
		public static string GetFileName(string filepath)
		{
			// Keeps only the text after the last forward or back slash, so a client path like
			// C:\docs\a.txt becomes a.txt.
			int index = filepath.LastIndexOfAny(new char[] {'/','\\'});
			if(index != -1)
			{
				filepath = filepath.Substring(index+1);
			}
		
			char[] illegalChars = new char[] {(char)'<',(char)'>',(char)'|',(char)':',(char)'"',(char)'*',(char)'?'};

			char[] merged=new char[UploaderUtilities.InvalidPathChars.Length+illegalChars.Length];
			Array.Copy(UploaderUtilities.InvalidPathChars,0,merged,0,UploaderUtilities.InvalidPathChars.Length);
			Array.Copy(illegalChars,0,merged,UploaderUtilities.InvalidPathChars.Length,illegalChars.Length);

			if(filepath.IndexOfAny(merged) == -1)
				return filepath;
			
			char[] path = filepath.ToCharArray();
			StringBuilder sb = new StringBuilder();
			foreach(char c in path)
			{
				if(Array.IndexOf(merged,c) !=-1)
				{
					// Each disallowed character becomes _x, its uppercase hex code and _. For
					// example '?' (63) becomes _x3F_, so distinct characters map to distinct text.
					sb.Append("_x").Append(((int)c).ToString("X")).Append("_");
				}
				else
				{
					sb.Append(c);
				}
			}

			return sb.ToString();
		}
		#endregion

		#region GetFullPath
		public static string GetFullPath(string newpath)
		{
			if(newpath==null)
				throw new ArgumentNullException("newpath");
			// A rooted physical path is returned unchanged. Anything else goes through the current
			// request's Server.MapPath, so a virtual path needs a live HttpContext.
			if(UploaderUtilities.IsPhysicalPath(newpath) && !newpath.StartsWith("/"))
			{
				return newpath;
			}

			System.Web.HttpContext curr = System.Web.HttpContext.Current;
			if(curr!=null)
			{
				return curr.Server.MapPath(newpath);
			}
			throw new Exception("HttpContext.Current not available,Please use rooted path.");
		}
		#endregion
		#region CheckWritePermission

		public static bool CheckWritePermission(string folderpath)
		{
			if(folderpath==null)
				throw new ArgumentNullException("folderpath");
			// Lower-casing makes the cache key case-insensitive.
			folderpath=folderpath.ToLower();

			// The lock serializes probes and guards the shared Hashtable against concurrent
			// writes.
			lock(writePermissionChecked)
			{
				if(writePermissionChecked.ContainsKey(folderpath))return true;
				// The GUID in the name keeps concurrent probes from clashing with each other or
				// with existing files.
				string path = Path.Combine(folderpath,"writetest_" + Guid.NewGuid().ToString()+".txt");
				bool canwrite=false;
				try
				{
					using (StreamWriter sw = File.CreateText(path))
					{
						sw.Write("This is a test");
					}
					canwrite=true;
					writePermissionChecked[folderpath]=folderpath;
				}
				catch
				{ }
				finally
				{
					// The probe file is deleted only after a successful write. A failed create
					// leaves canwrite false and caches nothing.
					if(canwrite)File.Delete(path);
				}
				return canwrite;
			}
		}
		#endregion

		#region AppSettings
		public static NameValueCollection AppSettings
		{
			get{return System.Configuration.ConfigurationSettings.AppSettings; }
		}
		#endregion

		#region static string GetUploadParam(HttpContext context,string name)
		public static string GetUploadParam(HttpContext context,string name)
		{
			// A collection stored in context.Items under this key takes precedence over the
			// request's own query string.
			System.Collections.Specialized.NameValueCollection dict=(System.Collections.Specialized.NameValueCollection)context.Items["GartaTra.AjaxUploader.QueryString"];
			string value=dict==null?context.Request.QueryString[name]:dict[name];
			if(value==null)
			{
				// If the value is still missing, the query part of the HTTP_X_REWRITE_URL server
				// variable is searched. Names match case-insensitively, and a later match
				// overwrites an earlier one: a=1&A=2 yields 2 for name a.
				string rewriteUrl=context.Request.ServerVariables["HTTP_X_REWRITE_URL"];
				if(!IsNullOrEmpty(rewriteUrl))
				{
					int index=rewriteUrl.IndexOf('?');
					if(index!=-1)
					{
						string qs=rewriteUrl.Substring(index+1);
						string[] allArgs=qs.Split('&');
						string namePrefix=name+"=";
						foreach(string arg in allArgs)
						{
							if(arg.ToLower().StartsWith(namePrefix.ToLower()))
							{
								value=arg.Substring(namePrefix.Length);
								value=HttpUtility.UrlDecode(value);
							}
						}
					}
				}
			}
			if(value==null)
			{
				return null;
			}
			// A value containing '<' or '>' is not rejected; it is replaced by text such as
			// Invalid-folder.
			if(value.IndexOfAny(IllegalUrlChars)!=-1)
				return "Invalid-"+name;
			return value;
		}
		#endregion

		#region static string FindBoundary(HttpContext context)
		public static string FindBoundary(HttpContext context)
		{
			string boundaryString=null;
			string cType=context.Request.ContentType;
			// 9 is the length of "boundary=". The value runs to the next semicolon or the end,
			// then spaces and double (34) or single (39) quotes are trimmed. Example:
			// multipart/form-data; boundary="abc" gives --abc, the delimiter form used in the
			// body.
			int iBoundary=cType.IndexOf("boundary=");
			if(iBoundary!=-1)
			{
				int iNextPara=cType.IndexOf(";",iBoundary);
				if(iNextPara==-1)
				{
					boundaryString=cType.Substring(iBoundary+9);
				}
				else
				{
					boundaryString=cType.Substring(iBoundary+9,iNextPara-iBoundary-9);
				}
				boundaryString=boundaryString.Trim().Trim(new char[] {(char)34,(char)39});
			}
			if(boundaryString==null)return null;
			boundaryString="--"+boundaryString;
			return boundaryString;
		}
		#endregion

		#region static bool ParseFileName(string line,ref string filename)
		public static bool ParseFileName(string line,ref string filename)
		{
			// Searches case-insensitively. Adding 9 skips past "filename=", and false is returned
			// when nothing follows it.
			int ifn=line.ToLower().IndexOf("filename=");
			if(ifn==-1)
				return false;
			ifn=ifn+9;
			if(ifn+1>line.Length)
				return false;
			int iFilenameBegin;
			iFilenameBegin=ifn;
			string subpart=line.Substring(iFilenameBegin).Trim();
			// A quoted value ends at the next matching quote, or at the end of the string. An
			// unquoted value ends at the next semicolon and has stray quotes removed. Example:
			// filename="C:\a\b.txt" gives C:\a\b.txt, which GetFileName then reduces to b.txt.
			if(subpart[0]=='\'' || subpart[0]=='"')
			{
				int iFind=subpart.IndexOf(subpart[0],1);
				if(iFind==-1)
				{
					iFind=subpart.Length;
				}
				filename=subpart.Substring(1,iFind-1).Trim();
			}
			else
			{
				int iFind=line.IndexOf(";",iFilenameBegin);
				if(iFind==-1)iFind=line.Length;
				filename=line.Substring(iFilenameBegin,iFind-iFilenameBegin).Trim().Replace("'","").Replace("\"","");
			}

			filename=GetFileName(filename);

			return true;
		}
		#endregion

		#region static void ValidateShortName(string filename)
		public static void ValidateShortName(string filename)
		{
			if(IsNullOrEmpty(filename))
				throw new ArgumentNullException("filename");
			string fname=filename.ToLower();
			// Matches .php or .asp anywhere, in any case, so a.aspx and x.php.txt are refused too.
			// Names with slashes or invalid path characters also throw.
			if(fname.IndexOf(".php")!=-1)
				throw new Exception("Uploading *.php* is denied");
			if(fname.IndexOf(".asp")!=-1)
				throw new Exception("Uploading *.asp* is denied");
			char[] invalidChars=Path.InvalidPathChars;
			if(filename.IndexOfAny(new char[] {'\\','/'})!=-1||filename.IndexOfAny(invalidChars)!=-1)
				 throw new Exception("INVALID FILENAME:"+filename);
		}
		#endregion

		#region static bool GetGlobalMaxSizeKB(out int size)
		/// <summary>
		/// 0 means not read yet. After the first call it holds the parsed value, or -1 when the
		/// setting is absent or unparsable, so the setting is read once per application domain.
		/// </summary>
		static int _GlobalMaxSizeKB=0;
		public static bool GetGlobalMaxSizeKB(out int size)
		{
			size=-1;
			if(_GlobalMaxSizeKB==0)
			{
				string str=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.GlobalMaxSizeKB"];
				if(!IsNullOrEmpty(str))
				{
					try
					{
						size=int.Parse(str);
					}
					catch(Exception)
					{
					}
				}
				_GlobalMaxSizeKB=size;
			}
			else
			{
				size=_GlobalMaxSizeKB;
			}
			// True only for a positive limit; size stays -1 when the setting is unset.
			return size>0;
		}
		#endregion

		#region static bool GetDefaultMaxSizeKB(out int size)
		/// <summary>
		/// Cached the same way as _GlobalMaxSizeKB, but for the default-limit setting.
		/// </summary>
		static int _DefaultMaxSizeKB=0;
		public static bool GetDefaultMaxSizeKB(out int size)
		{
			size=-1;
			if(_DefaultMaxSizeKB==0)
			{
				string str=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.DefaultMaxSizeKB"];
				if(!IsNullOrEmpty(str))
				{
					try
					{
						size=int.Parse(str);
					}
					catch(Exception)
					{
					}
				}
				_DefaultMaxSizeKB=size;
			}
			else
			{
				size=_DefaultMaxSizeKB;
			}
			return  size>0;
		}

		/// <summary>
		/// Returns the cached default, which is -1 when the setting is unset or unparsable.
		/// </summary>
		public static int GetDefaultMaxSizeKB()
		{
			int size=0;
			GetDefaultMaxSizeKB(out size);
			return size;
		}
		#endregion

		#region static bool GetRuntimeMaxSizeKB(out int size)
		/// <summary>
		/// Caches httpRuntime MaxRequestLength; 0 means not read yet.
		/// </summary>
		private  static int _httpRuntimeSize=0;
		public static bool GetRuntimeMaxSizeKB(out int size)
		{
			size=-1;
			if(_httpRuntimeSize==0)
			{
				try
				{
					// A SecurityException under partial trust leaves size at -1, and that value is
					// cached.
					ReadRuntimeMaxSizeKB(ref size,"system.web/httpRuntime",new string[]{"MaxRequestLength"});
				}
				catch(System.Security.SecurityException)
				{}
				_httpRuntimeSize=size;
			}
			else
			{
				size=_httpRuntimeSize;
			}
			return size>0;
		}

		
		#region static bool ReadRuntimeMaxSizeKB(ref int size)
		[MethodImpl(MethodImplOptions.NoInlining)]
		static bool ReadRuntimeMaxSizeKB( ref int size,string sectionpath,params string[] names)
		{
			// Gets the section object, then follows each named public instance property by
			// reflection (here section.MaxRequestLength) and converts the last value to int. A
			// null section or null property value returns false and leaves size unchanged.
			object o=System.Configuration.ConfigurationSettings.GetConfig(sectionpath);
			if(o==null)return false;
			
			foreach(string name in names)
			{
				o=o.GetType().GetProperty(name,BindingFlags.Public|BindingFlags.Instance).GetValue(o,null);
				if(o==null)return false;
			}
			size=System.Convert.ToInt32(o);
			return true;
		}
		#endregion
		#endregion

		#region static void CheckLicense(HttpContext context)
		internal static void CheckLicense(System.Web.HttpContext context)
		{
			LicenseValidator.CheckGeneralLicense();
		}
		#endregion
		
		#region IsNullOrEmpty
		public static bool IsNullOrEmpty(string value)
		{
			if(value==null)return true;
			return value.Length==0;
		}
		#endregion

		#region AssemblyFileTime
		/// <summary>
		/// MaxValue means not loaded. Any real time is earlier than now, so the first read loads
		/// the assembly's last-write time; if that fails, today's date is used. A file time later
		/// than now would be re-read on each access.
		/// </summary>
		private static DateTime assemblyTime=DateTime.MaxValue;
		public static DateTime AssemblyFileTime
		{
			get
			{
				if(assemblyTime>DateTime.Now)
				{
					try
					{
						assemblyTime = File.GetLastWriteTime(typeof(UploaderUtilities).Assembly.Location);
					}
					catch
					{
						assemblyTime = System.DateTime.Now.Date;
					}
				}
				return assemblyTime;
			}
		}
		#endregion

		#region ScriptCode
		private static string _ScriptCode = null;
		static object lockForScriptCode = new object();
		public static string GetScriptCode()
		{
			// Double-checked locking: the lock is taken only until the embedded uploader.js
			// resource has been read. After that, the cached text is returned without locking.
			if(_ScriptCode!=null)
				return _ScriptCode;
			lock(UploaderUtilities.lockForScriptCode)
			{
				if(_ScriptCode!=null)
					return _ScriptCode;
				using(Stream stream=typeof(UploaderBase).Assembly.GetManifestResourceStream("GartaTra.Resources.uploader.js"))
				{
					using(StreamReader r= new StreamReader(stream,System.Text.Encoding.UTF8))
					{
						_ScriptCode=r.ReadToEnd();
					}
				}
			}
			
			return _ScriptCode;
        }
		#endregion

		#region ScriptCode
		private static string _EncodeScriptCode = null;
        /// <summary>
        /// Get the encoded script code.
        /// </summary>
        /// <returns></returns>
        public static string GetEncodeScriptCode()
		{
			if(_EncodeScriptCode!=null)
				return _EncodeScriptCode;
			// HTML-encodes the script and turns each CRLF into the &#13; entity. The result is
			// cached without a lock, so concurrent first calls each compute the same text.
			_EncodeScriptCode=HttpUtility.HtmlEncode(GetScriptCode()).Replace("\r\n","&#13;"); 
			return _EncodeScriptCode;
		}
		#endregion

		#region Encode String For Javascript
		public static string JSEncode(string str)
		{
			if(str==null)
				return "";
			// Matches backslash, double quote, CR, LF, single quote, <, > and &. Every match is
			// rewritten by ReplaceMatch.
			System.Text.RegularExpressions.Regex regex=new System.Text.RegularExpressions.Regex(
				@"\\|\""|\r|\n|\'|\<|\>|\&",System.Text.RegularExpressions.RegexOptions.IgnoreCase|
				System.Text.RegularExpressions.RegexOptions.Compiled|
				System.Text.RegularExpressions.RegexOptions.Singleline
				);
			
			return regex.Replace(str,new System.Text.RegularExpressions.MatchEvaluator(ReplaceMatch));
			 
		}
		static string ReplaceMatch(System.Text.RegularExpressions.Match m)
		{
			// Builds a \xHH escape from the character's low byte. For '<' (0x3C), c2=3 and c1=12,
			// giving \x3C. All matched characters are below 0x80, so one byte is enough.
			char c=m.Value[0];
			string hstr="0123456789ABCDEF";
			int c1=(c & 0xf);
			int c2=(c & 0xf0) / 16;
			
			return ""+@"\x"+hstr[c2]+hstr[c1]; 
		}
		#endregion
		
		#region FormatFileSize
		/// <summary>
		/// Sizes below 1024 keep the raw number followed by Bytes. Examples: 1536 becomes 1.5KB;
		/// 204800 becomes 200KB; 5242880 is 5120 KB, which is not below 1024, so it becomes 5.0MB.
		/// </summary>
		public static string GetSizeString(double size)
		{
			if(size<1024)
			{
				return size.ToString() + "Bytes";
			}

			size=System.Math.Round(size/1024,1);
			if(size<100)
			{
				return size.ToString("##0.0") + "KB";
			}
			if(size<1024)
			{
				return size.ToString("#,##0") + "KB";
			}

			size=System.Math.Round(size/1024,1);
			if(size<100)
			{
				return size.ToString("##0.0") + "MB";
			}

			return size.ToString("#,##0") + "MB";
		}

		#endregion
	}
	#endregion

	#region class ImpersonationScope

	internal class ImpersonationScope:IDisposable
	{
		/// <summary>
		/// ThreadStatic gives each request thread its own active scope. Impersonate refuses to nest
		/// while this is set.
		/// </summary>
		[ThreadStatic]static ImpersonationScope current=null;

		ImpersonationScope.ImpersonationContext imp;
		public void Dispose()
		{
			// current is cleared first, so the thread is marked free even if undoing the
			// impersonation throws.
			current=null;
			imp.Dispose();
		} 
		
		/// <summary>
		/// Disposes any scope left on this thread. current is reset in finally even when Dispose
		/// throws.
		/// </summary>
		public static void ClearCurrentState()
		{
			if(current!=null)
			{
				try
				{
					current.Dispose();
				}
				finally
				{
					current=null;
				}
			}
		}

		/// <summary>
		/// Base context whose Impersonate and Dispose do nothing. Create returns the Windows logon
		/// implementation.
		/// </summary>
		private class ImpersonationContext:IDisposable
		{
			public virtual void Impersonate()
			{
				
			}
			public virtual void Dispose()
			{
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static ImpersonationContext Create(string  username,string password,string wdomain)
			{
				return new WindowsUserImpersonation(username,password,wdomain);
			}
		}
		#region class WindowsUserImpersonation
		private class WindowsUserImpersonation:ImpersonationContext
		{
			private string  username;
			private string  password;
			private string  wdomain;

			WindowsImpersonationContext wic;

			#region const values
			private const int LOGON32_LOGON_INTERACTIVE = 2; 
			private const int LOGON32_PROVIDER_DEFAULT = 0; 
			private const int SECURITY_IMPERSONATION = 2;
			#endregion
			#region Defined External Methods
			[DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError=true)]
			public extern static bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);
			[DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError=true)]
			public extern static bool LogonUser(
				string lpszUsername,
				string lpszDomain,
				string lpszPassword,
				int dwLogonType,
				int dwLogonProvider,
				ref IntPtr phToken);
			
			[DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto)]
			public extern static bool CloseHandle(IntPtr handle);

			#endregion
			IntPtr token=IntPtr.Zero;
			IntPtr tokenDuplicate=IntPtr.Zero;
			public WindowsUserImpersonation(string username,string password,string wdomain)
			{
				this.username=username;
				this.password=password;
				this.wdomain=wdomain;
			}
			public  override void Impersonate()
			{

				// Logs on with the configured credentials, duplicates the token at impersonation
				// level, then impersonates the duplicate. A logon failure reports the Win32 error
				// code, and the first token is closed if duplication fails.
				if (!LogonUser(username,
					wdomain, 
					password,
					LOGON32_LOGON_INTERACTIVE, 
					LOGON32_PROVIDER_DEFAULT, 
					ref token))
				{ 
					int err=Marshal.GetLastWin32Error();
					throw new Exception("LogonUser failed ! error code : " + err ); 
				}
				
				if(!DuplicateToken(token,SECURITY_IMPERSONATION, ref tokenDuplicate)) 
				{
					CloseHandle(token); 
					throw new Exception("DuplicateToken failed."); 
				} 
				
				wic = WindowsIdentity.Impersonate(tokenDuplicate); 
			}
			/// <summary>
			/// Reverts to the previous identity, then closes both handles. It expects Impersonate
			/// to have run, because that is where wic is set.
			/// </summary>
			public override void Dispose()
			{
				wic.Undo(); 
				CloseHandle(tokenDuplicate);
				CloseHandle(token); 
			}

		}
		#endregion
        #region <<Static Properities>>

		#region properity shouldImpersonate
		/// <summary>
		/// True when both the username and password settings are non-empty; the domain may be
		/// empty.
		/// </summary>
		static public bool RequireImpersonation
		{
			get
			{
				if(UploaderUtilities.IsNullOrEmpty
					(UploaderUtilities.AppSettings["GartaTra.AjaxUploader.WindowsUsername"]))
					return false;
				if(UploaderUtilities.IsNullOrEmpty
					(UploaderUtilities.AppSettings["GartaTra.AjaxUploader.WindowsPassword"]))
					return false;
				return true;
			}
		}
		#endregion

		#region static methods of  Impersonate()
		
		/// <summary>
		/// Returns null, with no impersonation, when the username or password is missing or this
		/// thread already has a scope. A using block accepts the null. On success the scope stays
		/// in current until it is disposed.
		/// </summary>
		static public IDisposable Impersonate()
		{
			string username=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.WindowsUsername"];
			if(UploaderUtilities.IsNullOrEmpty(username)) return null;
			string password=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.WindowsPassword"];
			if(UploaderUtilities.IsNullOrEmpty(password))return null;
			if(current!=null) return null;
			string wdomain=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.WindowsDomain"];
			ImpersonationScope id=new ImpersonationScope();
			id.imp=ImpersonationContext.Create(username,password,wdomain);
			// If Impersonate throws, current stays unset and nothing is returned.
			id.imp.Impersonate();
			
			current=id;
			return id;
		}
		#endregion
        #endregion




    }
	#endregion

	#region class TempDirectoryToken

	/// <summary>
	/// Carries a temp directory path through a URL as an encrypted token. ToToken and FromToken
	/// depend on the same key from GetSecurityKeyHash.
	/// </summary>
	internal class TempDirectoryToken
	{
		public string TempDirectory;

		/// <summary>
		/// Replace some chars to avoid being treated in other way,
		/// Must replace to URL SAFE chars.
		/// For base64encode string.
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		internal static string ToUrlSafe(string str)
		{
			StringBuilder sb=new StringBuilder(str);
			// Maps the URL-sensitive Base64 characters to two-character codes: '+' to !1, '=' to
			// !2 and '/' to !3. FromUrlSafe reverses this, and since Base64 has no '!' the round
			// trip is exact.
			return sb.Replace("+","!1").Replace("=","!2").Replace("/","!3").ToString();
		}

		internal static string FromUrlSafe(string str)
		{
			StringBuilder sb=new StringBuilder(str);
			return sb.Replace("!1","+").Replace("!2","=").Replace("!3","/").ToString();
		}


		/// <summary>
		/// Undoes ToToken step by step: reverse the URL mapping, Base64-decode, decrypt, re-encode
		/// as Base64, then let LosFormatter (keyed with the same hash) deserialize the list whose
		/// first item is the path. Bad input throws from one of these steps.
		/// </summary>
		internal static TempDirectoryToken FromToken(string data)
		{
			data=TempDirectoryToken.FromUrlSafe(data);
			
			string key=TempDirectoryToken.GetSecurityKeyHash();
			
			data=System.Convert.ToBase64String(TempDirectoryToken.DecryptData(System.Convert.FromBase64String(data),key));
			
			System.Web.UI.LosFormatter fmter=new System.Web.UI.LosFormatter(true,key);
			
			ArrayList list=(ArrayList)fmter.Deserialize(data);
			
			TempDirectoryToken token=new TempDirectoryToken();
			token.TempDirectory=(string)list[0];
			return token;
		}

		/// <summary>
		/// Serializes a one-item list with a keyed LosFormatter and decodes its Base64 output to
		/// bytes. Those bytes are encrypted and re-encoded as URL-safe Base64.
		/// </summary>
		internal string ToToken()
		{
			ArrayList list = new ArrayList();
			list.Add(this.TempDirectory);
			string key=TempDirectoryToken.GetSecurityKeyHash();

			LosFormatter fmter=new LosFormatter(true,key);
			System.IO.StringWriter sw=new System.IO.StringWriter();
			fmter.Serialize(sw,list);
			return TempDirectoryToken.ToUrlSafe(System.Convert.ToBase64String(Encrypt(System.Convert.FromBase64String(sw.ToString()),key)));
		}
		#region Encrypt/Decrypt
		#region Encrypt
		public static byte[] Encrypt(string strdat,string strkey)
		{
			return Encrypt(System.Text.Encoding.UTF8.GetBytes(strdat),strkey);
		}
		/// <summary>
		/// FlushFinalBlock writes the padded last block before the stream is read, so the output
		/// length is a multiple of the 8-byte TDES block.
		/// </summary>
		public static byte[] Encrypt(byte[] bsdat,string strkey)
		{
			using(MemoryStream stream=new MemoryStream())
			{
				using(System.Security.Cryptography.ICryptoTransform enc=CreateTDES(strkey).CreateEncryptor())
				{
                    using (System.Security.Cryptography.CryptoStream cstream = new System.Security.Cryptography.CryptoStream(stream, enc, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cstream.Write(bsdat, 0, bsdat.Length);
                        cstream.FlushFinalBlock();
                    }
				}
				return stream.ToArray();
			}
		}
		#endregion
		#region Decrypt
		public static string Decrypt(byte[] srcdat,string strkey)
		{
			// The buffer is twice the ciphertext size, which is more than any plaintext, since
			// decryption only removes padding.
			byte[] buf=new byte[srcdat.Length * 2];
			int count;
			using(System.Security.Cryptography.ICryptoTransform dec=CreateTDES(strkey).CreateDecryptor())
			{
				using(System.Security.Cryptography.CryptoStream stream=new System.Security.Cryptography.CryptoStream(new System.IO.MemoryStream(srcdat),dec,System.Security.Cryptography.CryptoStreamMode.Read))
				{
					count=stream.Read(buf,0,buf.Length);
				}
			}
			return System.Text.Encoding.UTF8.GetString(buf,0,count);

		}
		public static byte[] DecryptData(byte[] srcdat,string strkey)
		{

			byte[] buf=new byte[srcdat.Length * 2];
			int count;
			using(System.Security.Cryptography.ICryptoTransform dec=CreateTDES(strkey).CreateDecryptor())
			{
				using(System.Security.Cryptography.CryptoStream stream=new System.Security.Cryptography.CryptoStream(new System.IO.MemoryStream(srcdat),dec,System.Security.Cryptography.CryptoStreamMode.Read))
				{
					count=stream.Read(buf,0,buf.Length);
				}
			}
			
			// Copies just the bytes read into an array of exactly that size.
			byte[] _temp=new byte[count];
			Buffer.BlockCopy(buf,0,_temp,0,count);
			return _temp;
		}
		#endregion
		#region CreateTDES
		/// <summary>
		/// Creates the TDES provider for encription.
		/// </summary>
		/// <param name="strkey">The strkey.</param>
		/// <returns></returns>
		public static TripleDES CreateTDES(string strkey)
		{
			// The provider starts with a random Key and IV, which are fully overwritten from the
			// UTF-8 key bytes: masked with 0xF0 for the key and 0x0F for the IV. The same string
			// therefore always yields the same Key and IV.
			byte[] seed = System.Text.Encoding.UTF8.GetBytes(strkey);

			TripleDESCryptoServiceProvider tdes=new TripleDESCryptoServiceProvider();
			byte[] key = tdes.Key;
			byte[] iv=tdes.IV;
			Override(seed,key,0xf0);
			Override(seed,iv,0x0f);
			tdes.Key = key;
			tdes.IV = iv;
			return tdes;
		}
		#endregion
		#region Override
		/// <summary>
		/// Overrides the specified SRC.
		/// </summary>
		/// <param name="src">The SRC.</param>
		/// <param name="dst">The DST.</param>
		/// <param name="mask">The mask.</param>
		public static void Override(byte[] src,byte[] dst,byte mask)
		{
			// Runs for the longer of the two lengths. In the first dst.Length steps, dst[j]
			// becomes (src[j%srcLen] XOR mask) minus j; later steps fold the extra source bytes
			// back in. For an 8-byte IV and a 40-byte seed, j=0..7 fill dst and j=8..39 fold into
			// dst[j%8], so earlier dst contents don't matter.
			int max=Math.Max(src.Length,dst.Length);
			for(int j=0;j<max;j++)
			{
				byte v1=src[j%src.Length];
				v1^=mask;
				if(j<dst.Length)
				{
					dst[j]=(byte)(v1-j);
				}
				else
				{
					// Folding step: subtract j from the existing byte, then XOR with the masked
					// source byte. The byte casts wrap modulo 256.
					byte v2=(byte)(dst[j%dst.Length]-j);
					v2^=v1;
					dst[j%dst.Length]=v2;
				}
			}
		}
		#endregion
		#endregion

		#region GetSecurityKeyHash
		/// <summary>
		/// Gets the key for protect.
		/// Protecting SHA1 Hash
		/// </summary>
		/// <returns>The key for protect.</returns>
		internal static string GetSecurityKeyHash()
		{
			// Computed once per application domain. The configured key, or 32 random bytes in
			// Base64 when no key is set, is hashed with SHA1 into hex text. With a random key,
			// tokens issued before a restart can't be decoded after it.
			if(_KeyForProtect==null)
			{
				string secretKey=UploaderUtilities.AppSettings["GartaTra.AjaxUploader.SecurityKey"];
				if(UploaderUtilities.IsNullOrEmpty(secretKey))
				{
					byte[] random=new byte[32];
					new RNGCryptoServiceProvider().GetBytes(random);
					secretKey=Convert.ToBase64String(random);
				}
				

				_KeyForProtect=FormsAuthentication.HashPasswordForStoringInConfigFile(secretKey,"SHA1");
			}
			return _KeyForProtect;
		}
		static string _KeyForProtect=null;
		#endregion

	}
	#endregion
