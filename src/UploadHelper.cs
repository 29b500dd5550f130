/*
 * Static helpers for the upload code: reading app settings, turning paths and client file names
 * into local names, parsing multipart headers and query parameters, checking folder write access,
 * caching size limits and the embedded script, and escaping text for JavaScript. Several values
 * are kept in static fields after their first read, so later configuration changes are not seen by
 * those members for the life of the AppDomain.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GartaTra;

internal class UploadHelper {


	private static char[] invalidChars = Path.InvalidPathChars;

	/// <summary>
	/// Keys are lower-cased folder paths that passed a write test. The table is shared across
	/// threads and guarded by its SyncRoot.
	/// </summary>
	private static Hashtable writePermissionChecked = new Hashtable();

	private static char[] QSInvalidChars = "<>".ToCharArray();

	/// <summary>
	/// Null, empty or unconvertible input gives false with val 0. For example, "12" gives 12 and
	/// true, while "abc" gives 0 and false.
	/// </summary>
	public static bool TryParse(string str, out int val) {
		if( !IsNullOrEmpty(str) ) {
			try {
				val = Convert.ToInt32(str);
				return true;
			} catch {
			}
		}
		val = 0;
		return false;

	}
	public static void WaitForFS(UploaderFSAction action) {
		// This 10 ms sleep always happens. A missing, unparsable or below-1 WaitFor setting adds
		// nothing; a value of 200 makes the total about 210 ms.
		Thread.Sleep(10);

		
		string waitSetting = AppSettings["GartaTra.AjaxUploader.WaitFor" + action.ToString()];
		if(IsNullOrEmpty(waitSetting) )
			return;

		int waitMilliseconds ;
		try {
			waitMilliseconds = int.Parse(waitSetting);
		} catch {
			return;
		}
		if( waitMilliseconds < 1 ) return;
		Thread.Sleep( waitMilliseconds );

	}

	public static bool IsPhysicalPath(string path) {
		if( path == null ) {
			throw new ArgumentNullException("path");	
		}
		if( path.Length == 0 ) throw new Exception("invalid empty path");
		char ch = path[0];
		if( ch == '/' ) return false;
		if( ch == '~' ) return false;
		return Path.IsPathRooted( path );
	}

	public static void FixIOBug(string filepath) {
		if (File.Exists(filepath)) return;

		// Polls 88 times at 100 ms, about 8.8 seconds at most, and stops as soon as the file
		// exists. The caller is not told whether it ever appeared.
		for (int i = 0; i < 88; i++) {
			Thread.Sleep(100);
			if (File.Exists(filepath)) break;
		}
	}
	public static string GetFileName(string filepath) {
		// Only the part after the last '/' or '\' is kept. Each invalid or reserved character then
		// becomes _x<hex>_, so "a:b.txt" gives "a_x3A_b.txt".
		int n = filepath.LastIndexOfAny(new char[] { '/', '\\' });
		if (n != -1) {
			filepath = filepath.Substring(n+1);
		}
		char[] badchars = new char[] { '<', '>', '|', ':', '"', '*','?' };
		char[] all = new char[invalidChars.Length + badchars.Length];
		Array.Copy(invalidChars, 0, all, 0, invalidChars.Length);
		Array.Copy(badchars, 0, all, invalidChars.Length, badchars.Length);
		if( filepath.IndexOfAny(all) == -1 ) return filepath;

		char[] chars = filepath.ToCharArray();
		StringBuilder sb = new StringBuilder();

		foreach( char ch in chars ) {
			if( Array.IndexOf(all, ch) != -1 ) {
				sb.Append("_x").Append( ((int)ch).ToString("X") ).Append("_");
			} else {
				sb.Append( ch );
			}
		}
		return sb.ToString();

	}
	public static string GetFullPath(string newpath) {
		if( newpath == null ) {
			throw new ArgumentNullException("newpath");
		}
		// Physical paths are returned as they are. Virtual ones need a current request for
		// MapPath.
		if( IsPhysicalPath(newpath) && !newpath.StartsWith("/") ) {
			return newpath;
		} 
		HttpContext httpContext = HttpContext.Current;
		if( httpContext != null ) {
			return httpContext.Server.MapPath(newpath);
		}
		throw new Exception("HttpContext.Current not available,Please use rooted path.");
	}

	public static bool CheckWritePermission(string folderpath) {
		if( folderpath == null ) {
			throw new ArgumentNullException("folderpath");
		}
		// Lower-casing makes the cache ignore case.
		string key = folderpath.ToLower();

		// The lock covers the whole probe, so checks run one at a time. A folder that passed once
		// is never probed again.
		lock( writePermissionChecked.SyncRoot ) {
			if( writePermissionChecked.ContainsKey(key) ) return true;

			// The GUID keeps simultaneous probes from colliding on the test file.
			string fullpath = Path.Combine(folderpath, "writetest_" + Guid.NewGuid() + ".txt");
			bool succ = false;
			try {
				using( StreamWriter sw = File.CreateText(fullpath) ) {
					sw.Write("This is a test");
				}
				succ = true;
				writePermissionChecked[key] = folderpath;
			} catch {
			} finally {
				if( succ ) {
					File.Delete(fullpath);
				}
			}

			// Failures are not cached, so the next call probes that folder again.
			return succ;
		}
	}
	public static NameValueCollection AppSettings {
		get {
			return System.Configuration.ConfigurationSettings.AppSettings;
		}
	}

	public static string GetUploadParam(HttpContext context,string name) {
		NameValueCollection qs = (NameValueCollection)context.Items["GartaTra.AjaxUploader.QueryString"];
		// A collection stored in context.Items takes precedence over the request query string.
		string val = (qs!=null)? qs[name] : context.Request.QueryString[name] ;

		if( val == null ) {
			// When the name is absent, the rewritten URL is scanned instead. Names are matched
			// without regard to case, the value is URL-decoded, and the last match wins.
			string rawUrl = context.Request.ServerVariables["HTTP_X_REWRITE_URL"];
			if( !IsNullOrEmpty(rawUrl) ) {
				int n = rawUrl.IndexOf('?');
				if( n != -1 ) {
					string[] parameters = rawUrl.Substring( n + 1 ).Split('&');
					string filter = name + "=";
					foreach( string s in parameters ) {
						if( s.ToLower().StartsWith(filter.ToLower()) ) {
							val = s.Substring(filter.Length);
							val = System.Web.HttpUtility.UrlDecode(val);
						}
					}				
				}
			}
		}

		if( val == null ) return null;
		// A value containing '<' or '>' is replaced by "Invalid-" plus the parameter name.
		if( val.IndexOfAny(QSInvalidChars) != -1 ) return "Invalid-" + name;
		return val;
	}


	/// <summary>
	/// For 'multipart/form-data; boundary="abc"' this gives "--abc", the form the delimiter takes
	/// in the body. It returns null when there is no boundary.
	/// </summary>
	public static string FindBoundary(System.Web.HttpContext context) {
		string boundary = null;
		string contentType = context.Request.ContentType;
		int i = contentType.IndexOf("boundary=");
		if( i != -1  ) {
			int j = contentType.IndexOf(";", i);
			if( j == -1 ) {
				boundary = contentType.Substring(i+9);
			} else {
				boundary = contentType.Substring(i + 9, j -i - 9 );
			}
			boundary = boundary.Trim().Trim(new char[]{'"', '\'' });
		}
		if( boundary == null ) return null;
		boundary = "--" + boundary;
		return boundary;
	}
	public static bool ParseFileName(
		string line, 
		ref string filename
		) {
		int n = line.ToLower().IndexOf("filename=");
		if( n == -1 ) return false;

		n+= 9;
		if( n + 1 > line.Length ) return false;
		string s = line.Substring(n).Trim();
		int m;
		// A quoted value ends at the matching quote, or at the end if unclosed, so
		// filename="a;b.txt" gives a;b.txt. An unquoted value ends at the next ';' and has stray
		// quotes removed.
		if( s[0] == '\'' || s[0] == '"' ) {
			m = s.IndexOf(s[0], 1);
			if( m == -1 ) m = s.Length;
			filename = s.Substring(1,m-1).Trim();			
		} else {
			m = line.IndexOf(";", n);
			if( m == -1 ) m = line.Length;
			filename = line.Substring(n, m-n).Trim().Replace("'","").Replace("\"","");
		}
		// A client path such as C:\dir\a.txt is reduced to a.txt.
		filename = GetFileName(filename);
		return true;
	}

	/// <summary>
	/// Throws for any name containing .php or .asp, in any case (so .aspx too), or containing
	/// slashes or invalid path characters.
	/// </summary>
	public static void ValidateShortName(string filename) {
		if( IsNullOrEmpty(filename) ) throw new ArgumentNullException("filename");
		string lf = filename.ToLower();
		if( lf.IndexOf(".php") != -1 ) {
			throw new Exception("Uploading *.php* is denied");
		}
		if( lf.IndexOf(".asp") != -1 ) {
			throw new Exception("Uploading *.asp* is denied");
		}
		char[] invalidchars = Path.InvalidPathChars;
		if( filename.IndexOfAny(  
			new char[] { '\\', '/' }  
			) != -1 || 
			filename.IndexOfAny(invalidchars) != -1 ) {
			throw new Exception("INVALID FILENAME:" + filename);
		}
	}

	/// <summary>
	/// 0 means the value has not been read yet. After a read each field holds the parsed value or
	/// -1, so later calls skip the configuration.
	/// </summary>
	private static int globalMaxSizeKB = 0;
	private static int defaultMaxSizeKB = 0;
	private static int hardMaxSizeKB = 0;
	/// <summary>
	/// Returns true only for a positive setting. An unset or "abc" value caches -1; "0" stores 0,
	/// so the setting is read again on the next call.
	/// </summary>
	public static bool GetGlobalMaxSizeKB(out int size) {
		size = -1;
		if( globalMaxSizeKB == 0 ) {
			string val = AppSettings["GartaTra.AjaxUploader.GlobalMaxSizeKB"];
			if(!IsNullOrEmpty(val) ) {
				try{
					size = int.Parse(val);
				} catch(Exception) {
				}
			}	
			

			globalMaxSizeKB = size;
		} else {
			size = globalMaxSizeKB;
		}

		return size > 0;
	}

	public static bool GetDefaultMaxSizeKB(out int size) {
		size = -1;
		if( defaultMaxSizeKB == 0 ) {
			string val = AppSettings["GartaTra.AjaxUploader.DefaultMaxSizeKB"];
			if(!IsNullOrEmpty(val) ) {
				try{
					size = int.Parse(val);
				} catch(Exception) {
				}
			}	

			defaultMaxSizeKB = size;
		} else {
			size = defaultMaxSizeKB;
		}
		return size > 0;
	}
	/// <summary>
	/// Returns the cached limit: -1 when the setting is unset or unparsable.
	/// </summary>
	public static int GetDefaultMaxSizeKB() {
		int size;
		GetDefaultMaxSizeKB(out size);
		return size;
	}

	public static bool GetRuntimeMaxSizeKB(out int size) {
		size = -1;
		if( hardMaxSizeKB == 0 ) {
			try {
				// When the section or value is missing, size stays -1, which is cached like any
				// other result.
				getConfigProp(ref size, "system.web/httpRuntime", "MaxRequestLength");
			} catch( System.Security.SecurityException ) {
			}
			hardMaxSizeKB = size;
		} else {
			size = hardMaxSizeKB;
		}
		return size > 0;
	}


	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static bool getConfigProp(ref int size,string sectionpath,params string[] names) {
		object co = System.Configuration.ConfigurationSettings.GetConfig(sectionpath);
		if(co == null) {
			return false;
		}
		foreach( string name in names ) {
			co = co.GetType().GetProperty(name, System.Reflection.BindingFlags.Public |System.Reflection.BindingFlags.Instance).GetValue(co, null);
			if( co == null ) return false;
		}
		size = Convert.ToInt32(co);
		return true;
	}

	internal static void CheckLicense(HttpContext context) {
		UploaderConfig.CheckGeneralLicense();
	}
	public static bool IsNullOrEmpty(string value) {
		if( value == null ) return true;
		return value.Length == 0 ;
	}


	private static DateTime m_assemblyTimeCache = DateTime.MaxValue;
	public static DateTime AssemblyFileTime {
		get {
			// DateTime.MaxValue marks the value as not loaded. A stored time always ends up at or
			// before now, so it is read only once.
			if( m_assemblyTimeCache > DateTime.Now ) {
				try {
					m_assemblyTimeCache = File.GetLastWriteTime( typeof(UploadHelper).Assembly.Location);
				} catch {
					// If the assembly file time cannot be read, today's date is used and cached.
					m_assemblyTimeCache = DateTime.Now.Date;
				}
			}
			return m_assemblyTimeCache;
		}
	}

	private static string m_ScriptCache;
	private static object lock_for_ScriptCache = new object();
	public static string GetScriptCode() {
		if( m_ScriptCache != null ) return m_ScriptCache;
		
		lock( lock_for_ScriptCache ) {
			// The second check stops two threads that waited on the lock from both reading the
			// resource.
			if( m_ScriptCache != null ) return m_ScriptCache;

			using( Stream stream = typeof(UploaderBase).Assembly.GetManifestResourceStream("GartaTra.Resources.uploader.js")) {
				using( StreamReader r = new StreamReader(stream,Encoding.UTF8) ) {
					m_ScriptCache = r.ReadToEnd();
				}
			}
		}
		return m_ScriptCache;
	}

	private static string m_WebScriptCache = null;
	public static string GetEncodeScriptCode() {

		if( m_WebScriptCache != null ) return m_WebScriptCache; 
		
		// Each CRLF pair becomes a single &#13; reference after HTML encoding.
		m_WebScriptCache = HttpUtility.HtmlEncode(GetScriptCode()).Replace("\r\n","&#13;");
		return m_WebScriptCache;

	}

	public static string JSEncode(string str) {
		if( str == null ) return "";
		// Backslash, both quote kinds, CR, LF, '<', '>' and '&' are rewritten as \xHH escapes, so
		// the result can sit inside a quoted script string. For example, '<' becomes \x3C.
		Regex re = new Regex(@"\\|\" + "\"" + @"|\r|\n|\'|\<|\>|\&",
			RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled
			);
		return re.Replace(str, new MatchEvaluator(__ajaxJSEscaper));

	}

	private static string __ajaxJSEscaper(Match m) {
		char c= m.Value[0];
			
		const string HEX = "0123456789ABCDEF";
		
		int  ci = c;
		// Every matched character is below 0x80, so two hex digits suffice: '&' (0x26) gives msb 2
		// and lsb 6, producing \x26.
		int lsb = ci & 0xf;
		int msb = (ci & 0xf0)/0x10;
		
		return @"\x" + HEX[msb].ToString() +  HEX[lsb].ToString();
			
	}

	public static string GetSizeString(double size) {
		if (size < 1024) {
			return size+"Bytes";
		}
		// For example, 1536 gives "1.5KB". 2097152 gives 2048 KB, which is not below 1024, so it
		// is divided again and gives "2.0MB".
		size = Math.Round( size / 1024, 1);
		if( size  < 100 ) {
			return size.ToString("##0.0") + "KB";
		}
		if (size < 1024){
			return size.ToString("#,##0") + "KB";
		}

		size = Math.Round(size / 1024, 1);
		if (size < 100) {
			return size.ToString("##0.0") + "MB";
		}
		return size.ToString("#,##0") + "MB";
	}

}
