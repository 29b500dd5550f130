/*
 * Holds the rules an upload must meet and checks files against them: a size limit in KB, a file
 * name pattern, allowed extensions, allowed MIME types, and a content check that compares leading
 * bytes with known signatures. Setters normalise their input once, so the Match methods only split
 * and compare plain lowercase lists. MIME types are looked up by extension in a static table that
 * is built on first use under a lock and shared by all instances. ValidateFileData runs against
 * stored files: it gets the stored name from the provider, maps it to a type and reads the first
 * bytes through the provider's stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace GartaTra
{
	using System.Collections;
	using System.ComponentModel;
	using System.IO;
	using System.Text.RegularExpressions;

	/// <summary>
	/// ExpandableObjectConverter lets a property grid show these options as nested sub-properties.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class UploaderValidateOption
	{
		public UploaderValidateOption()
		{ 
		}

		/// <summary>
		/// returns string.Empty, to hide the ToString() value
		/// </summary>
		/// <returns>string.Empty</returns>
		public override string ToString()
		{
			return string.Empty;
		}
		/// <summary>
		/// Gets or sets the maximum allowed size of the file, in KB. Default is -1, indicating no maximum. 
		/// </summary>
		[Description("Gets or sets the maximum allowed size of the file, in KB. Default is -1, indicating no maximum. ")]
		[NotifyParentProperty(true),DefaultValue(-1)]
		public int MaxSizeKB {
			get { return _maxSizeKB;}
			// Clamps into the range -1 to 2097151 (0x1fffff): setting 5000000 stores 2097151,
			// setting -20 stores -1, and 0 is kept as given.
			set 
			{ 
				_maxSizeKB = value; 
				if (_maxSizeKB > 0x1fffff)
				{
					_maxSizeKB = 0x1fffff;
				}
				if (_maxSizeKB < -1)
				{
					_maxSizeKB = -1;
				}
			}
		}

		/// <summary>
		/// Combines the own limit with configuration. First, -1 is replaced by the value from
		/// UploadHelper.GetDefaultMaxSizeKB. Then, when a global limit is configured, the smaller
		/// positive limit wins, and a value of 0 or less yields the global limit. With no global
		/// limit, the value is returned as it stands. Example: own 500 and global 1000 give 500,
		/// and own 3000 and global 1000 give 1000.
		/// </summary>
		public int GetMaxSizeKBWithConfig()
		{
			int maxsize = _maxSizeKB;
			if (maxsize == -1)
			{
				UploadHelper.GetDefaultMaxSizeKB(out maxsize);
			}
			int globalmaxsize;
			if (! UploadHelper.GetGlobalMaxSizeKB(out globalmaxsize)) return maxsize;
			if (maxsize > 0)
			{
				return Math.Min(maxsize,globalmaxsize);
			}
			return globalmaxsize;
		}

		/// <summary>
		/// ValidateFileData skips its content check only when this is false and
		/// AllowedFileMimeTypes is empty; MatchMimeType does not read it.
		/// </summary>
		public bool EnableMimetypeChecking {
			get { return _enablemimetypechecking;}
			set {_enablemimetypechecking = value;}
		}
		public string AllowedFileMimeTypes
		{
			get { return _allowedfilemimetypes;}
			set 
			{
				if (UploadHelper.IsNullOrEmpty(value))
				{
					_allowedfilemimetypes = string.Empty;
				}
				else
				{
					string[] arrParams = value.Replace(" ", "").Split(new char[] {',', ';', '|'});
					StringBuilder sb = new StringBuilder();
					foreach(string s in arrParams)
					{
						if (s.Length == 0) continue;
						if (sb.Length != 0) sb.Append(",");
						sb.Append(s.ToLower());
					}
					_allowedfilemimetypes = sb.ToString();
				}
			}
		}

	
		/// <summary>
		/// The initial values of _maxSizeKB, _allowedfileregexp and _allowedfileextensions match
		/// their DefaultValue attributes; an empty string means no restriction in the Match
		/// methods.
		/// </summary>
		private int _maxSizeKB = -1;
		private bool _enablemimetypechecking = true;
		private string _allowedfilemimetypes = string.Empty;
		private string _allowedfileregexp = string.Empty;
		private string _allowedfileextensions = string.Empty;
		/// <summary>
		/// Gets or sets the allowed file name RegExp.
		/// </summary>
		[Description("Gets or sets the allowed file name RegExp.")]
		[NotifyParentProperty(true), DefaultValue("")]
		public string AllowedFileRegExp
		{
			get { return _allowedfileregexp;}
			// The pattern is compiled here, with IgnoreCase and Singleline, rather than at match
			// time. An invalid pattern makes the Regex constructor throw ArgumentException before
			// either field is assigned, so the previous pattern stays in force. A blank or
			// whitespace-only value clears the compiled form, and MatchRegExp then accepts every
			// name.
			set 
			{ 
				if (value != null) value = value.Trim();
				if (!UploadHelper.IsNullOrEmpty(value))
				{
					_allowedfileregexp_impl = new Regex(
						value,
						RegexOptions.IgnoreCase|RegexOptions.Singleline
					);
					_allowedfileregexp_impl.ToString();
				}
				else
				{
					_allowedfileregexp_impl = null;
				}
				_allowedfileregexp = value;
			}
		}
		/// <summary>
		/// Compiled form of AllowedFileRegExp; null means no pattern is set.
		/// </summary>
		private Regex _allowedfileregexp_impl = null;
		/// <summary>
		/// Gets or sets the allowed file extensions for uploading. For example: 'zip,rar,txt,doc,jpg,gif,mp3'. Default is empty string, indicating all file extensions. 
		/// </summary>
		[Description("Gets or sets the allowed file extensions for uploading. For example: 'zip,rar,txt,doc,jpg,gif,mp3'. Default is empty string, indicating all file extensions. ")]
		[NotifyParentProperty(true), DefaultValue("")]
		public string AllowedFileExtensions
		{
			get { return _allowedfileextensions;}
			// Normalises to a lowercase comma list without wildcards, dots or whitespace, so
			// '*.JPG; .gif|png' becomes 'jpg,gif,png'. This is the form MatchExtension compares
			// against: the name's extension without its leading dot, lowercased.
			set
			{
				if (UploadHelper.IsNullOrEmpty(value))
				{
					_allowedfileextensions = string.Empty;
					return;
				}
				value = value.Replace(" ", "").Replace("\t", "").Replace("*", "").Replace(".", "");
				string[] arrParams = value.Split(new char[] {',', ';', '|'});
				StringBuilder sb = new StringBuilder();
				foreach(string s in arrParams)
				{
					if (s.Length == 0) continue;
					if (sb.Length != 0) sb.Append(",");
					sb.Append(s.ToLower());
				}
				_allowedfileextensions = sb.ToString();
			}
		}
		/// <summary>
		/// With no pattern, every name is accepted. IsMatch succeeds on a match anywhere in the
		/// name, so a pattern such as 'jpg' also accepts 'jpg_notes.txt' unless it is anchored with
		/// ^ and $.
		/// </summary>
		public bool MatchRegExp (string filename)
		{
			if (_allowedfileregexp_impl == null) return true;
			return _allowedfileregexp_impl.IsMatch(filename);
		}
		/// <summary>
		/// An empty list accepts every name, while a name without an extension is rejected whenever
		/// a list is set. Only the last extension counts: for 'Photo.Backup.JPG', Path.GetExtension
		/// gives '.JPG', which is trimmed and lowercased to 'jpg' and must equal one list item
		/// exactly.
		/// </summary>
		public bool MatchExtension(string filename)
		{
			if (UploadHelper.IsNullOrEmpty(_allowedfileextensions)) return true;
			string filext = Path.GetExtension(filename);
			if (UploadHelper.IsNullOrEmpty(filext)) return false;
			filext = filext.Remove(0,1).ToLower();
			string [] exts = _allowedfileextensions.Split(new char[] {','});
			foreach(string s in exts)
			{
				if (filext == s) return true;
			}
			return false;
		}
		public bool MatchMimeType(string filename, string filetype)
		{
			if (UploadHelper.IsNullOrEmpty(_allowedfilemimetypes)) return true;
			if (_allowedfilemimetypes == "*/*") return true;
			if (UploadHelper.IsNullOrEmpty(filetype))
			{
				filetype = GetFileMimeType(filename);
				if (UploadHelper.IsNullOrEmpty(filetype)) return true;
			}
			string [] arrallow = _allowedfilemimetypes.Split(new char[] {','});
			foreach(string a in arrallow)
			{
				if (a.EndsWith("/*"))
				{
					if (filetype.StartsWith(a.TrimEnd(new char[] {'*'})))
						return true;
				}
				else if (filetype == a)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 对文件数据进行简单验证
		/// </summary>
		public void ValidateFileData(UploaderProvider provider, Guid fileguid)
		{
			// Returns at once without reading the file only when no MIME list is set and checking
			// is disabled.
			if (UploadHelper.IsNullOrEmpty(AllowedFileMimeTypes) && !EnableMimetypeChecking) return;
			string filename;
			int filesize;
			bool persisted;
			if (!provider.GetInfo(
				fileguid,
				out filename,
				out filesize,
				out persisted))
			{
				throw new Exception("file not exists");
			}
			// The type comes from the stored name's extension, not from the client. An extension
			// missing from the table gives null, which the switch in ValidateFileDataImpl sends to
			// its default case, so the file passes.
			string mimetype = GetFileMimeType(filename);
			// Maps the reason codes: 'len' (file shorter than the signature) and 'byte' (a byte
			// differs) get their own messages, and any other code, such as 'invalid', produces a
			// message naming the type.
			string err = ValidateFileDataImpl(provider,fileguid,mimetype);
			if (err == null) return;
			if (err == "len") throw new Exception("The file is corrupt or has an incorrect extension! ");
			if (err == "byte") throw new Exception("The file is corrupt or has an incorrect extension. ");
			throw new Exception("Invalid data for " + mimetype);
		}
		// 返回 null 表示验证成功
		private string ValidateFileDataImpl(UploaderProvider provider, Guid fileguid, string mimetype)
		{
			// Each case compares the file's leading bytes, at offset 0 or at the offset given,
			// with one or more signatures. Cases with alternatives try them in order and stop at
			// the first that returns null. When all alternatives fail, they return either the last
			// reason or 'invalid'. Types without a case here pass unchecked. Every attempt opens a
			// new stream through the provider.
			switch(mimetype)
			{
				case "application/java":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/msword":
					{
						// MS_OLE2
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("PK"));
						return err;
					}
				case "application/pdf":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("%PDF-"));
				case "application/postscript":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("%!"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("\u0004%!"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						// Returning 'invalid' rather than the last reason makes ValidateFileData
						// report 'Invalid data for application/postscript'.
						return "invalid";
					}
				case "application/vnd.mif":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-bzip2":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-chess-pgn":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-cpio":
					return ValidateFileData(provider,fileguid,0,DecodeHex("3037303730"));
				case "application/x-dosexec":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("MZ"));
				case "application/x-dvi":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex("02f7"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,14,DecodeHex(""));
						if (err == null) return null;
						return "invalid";
					}
				case "application/x-hdf":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-ogg":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-rar-compressed":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-rpm":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "application/x-shockwave-flash":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("FWS"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("CWS"));
						if (err == null) return null;
						// Passes on the reason from the second attempt, so a too-short file gets
						// the 'len' message and a mismatch gets the 'byte' message.
						return err;
					}
				case "application/x-stuffit":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("SIT!"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,14,DecodeASCII("StuffIt (c)1997-"));
						if (err == null) return null;
						return "invalid";
					}
				case "application/x-tar":
					// The signature is read at offset 257, so any file shorter than 262 bytes
					// fails with 'len'.
					return ValidateFileData(provider,fileguid,257,DecodeASCII("ustar"));
				case "application/zip":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("PK"));
				case "audio/basic":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "audio/midi":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("MThd"));
				case "audio/mpeg":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("ID3"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex("FF"));
						if (err == null) return null;
						return err;
					}
				case "audio/x-aiff":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "audio/x-mpegurl":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "audio/x-pn-realaudio":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "audio/x-realaudio":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "audio/x-wav":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("RIFF"));
				case "image/bmp":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("BM"));

				case "image/any":
				{
					// png, jpeg, gif.
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
					}
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
					}
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("GIF8"));
						if (err == null) return null;
					}
					return "byte";
				}
				case "image/png":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						// If the file lacks its own type's signature, the image/any case tries the
						// image signatures in turn. An image stored under another image extension
						// can still pass this way, and 'byte' is returned only when none of them
						// match.
						if (err != null) goto case "image/any";
						return null;
					}
				case "image/jpeg":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err != null) goto case "image/any";
						return null;
					}
				case "image/gif":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("GIF8"));
						if (err != null) goto case "image/any";
						return null;
					}
				case "image/photoshop"	:
					return ValidateFileData(provider,fileguid,0,DecodeASCII("8BPS"));
				case "image/tiff":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						return "invalid";
					}
				case "image/xcf"	:
					return ValidateFileData(provider,fileguid,0,DecodeASCII("gimp xcf "));

				case "image/x-portable-bitmap":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex("50340a"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("P1"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("P4"));
						if (err == null) return null;
						return "invalid";
					}
				case "image/x-portable-graymap":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeHex("50350a"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("P2"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("P5"));
						if (err == null) return null;
						return "invalid";
					}
				case "image/x-portable-pixmap":
					{
						string err = ValidateFileData(provider,fileguid,0,DecodeASCII("P3"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeASCII("P6"));
						if (err == null) return null;
						return "invalid";
					}
				case "image/x-rgb":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "image/x-xwindowdump":
					return ValidateFileData(provider,fileguid,0,DecodeHex("000000"));
				case "video/x-flv":
					return ValidateFileData(provider,fileguid,0,DecodeASCII("FLV"));
				case "video/mp4":
					// Only bytes 4 to 7 are compared, so the first four bytes may hold anything; a
					// file under 8 bytes gives 'len'.
					return ValidateFileData(provider,fileguid,4,DecodeASCII("ftyp"));
				case "video/x-ms-wmv":
					return ValidateFileData(provider,fileguid,0,DecodeHex(""));
				case "video/mpeg":
					return ValidateFileData(provider,fileguid,0,DecodeHex("000001"));
				case "video/quicktime":
					{
						string err = ValidateFileData(provider,fileguid,4,DecodeASCII("ftyp"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex("00000F"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex("000077"));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						err = ValidateFileData(provider,fileguid,0,DecodeHex(""));
						if (err == null) return null;
						return "invalid";
					}
				default:
					return null;
			}
		}
		/// <summary>
		/// Turns one hex digit into its value. The checks run from 'a' downward because 'a' &gt;
		/// 'A' &gt; '0' in character order, so 'f' and 'F' both give 15 and '7' gives 7.
		/// </summary>
		private int ASCIIByteValue(char c)
		{
			if (c >= 'a') return c-'a'+10;
			if (c >= 'A') return c-'A'+10;
			return c-'0';
		}
		/// <summary>
		/// Reads the string two characters per byte, high digit first: '4a0b' gives {74, 11}. The
		/// byte count is the length halved with integer division, so a trailing odd character is
		/// ignored.
		/// </summary>
		private byte[] DecodeHex(string s)
		{
			int l = s.Length/2;
			byte[] r = new byte[l];
			for(int i=0;i<l;i++)
			{
				char c0 = s[i*2];
				char c1 = s[i*2+1];
				r[i] = (byte)(ASCIIByteValue(c0) * 16 + ASCIIByteValue(c1));
			}
			return r;
		}
		private byte[] DecodeASCII(string s)
		{
			return System.Text.Encoding.ASCII.GetBytes(s);
		}
		// return null if validate ok, otherwise return reason
		private string ValidateFileData(UploaderProvider provider, Guid fileguid , 
			int index, byte[] data)
		{
			// Reads as many bytes as the signature holds, starting at index, in a single Read; the
			// using block disposes the stream before the comparison. Fewer bytes than asked, as
			// with a file shorter than index plus signature length, gives 'len'. The first
			// differing byte gives 'byte'.
			int l;
			byte[] buffer = new byte[data.Length];
			using(Stream stream = provider.OpenStream(fileguid))
			{
				if (index > 0) stream.Seek(index,SeekOrigin.Begin);
				l = stream.Read(buffer,0,buffer.Length);
			}
			if (l != buffer.Length) return "len";
			for(int i =0;i<buffer.Length;i++)
			{
				if (buffer[i] != data[i]) return "byte";
			}
			return null;
		}
		/// <summary>
		/// Builds the shared table on the first call, then looks up the lowercased extension
		/// without its dot: 'Report.PDF' gives key 'pdf' and type 'application/pdf'.
		/// Path.GetExtension returns null only for a null path, and a name with no extension gives
		/// an empty key. Hashtable yields null for any key that is not present, so unknown types
		/// come back as null.
		/// </summary>
		private static string GetFileMimeType(string strFilePath)
		{
			// The unlocked check lets later calls skip the lock. The second check inside the lock
			// keeps two first callers from both building the table.
			if (ExtensionTypeTable == null)
			{
				// 获取类型表
				lock (LockExtensionTypeTable)
				{
					if (ExtensionTypeTable == null)
					{
						_ExtensionTypeTable = new Hashtable();
						InitExtensionTypeTable();
						// Assigned only after InitExtensionTypeTable has added every entry, so the
						// unlocked check above stays null while entries are still being added.
						ExtensionTypeTable = _ExtensionTypeTable;
					}
				}
			}
			// 获取文件路径的扩展名
			string strExtension = System.IO.Path.GetExtension(strFilePath);
			if(strExtension == null) return null;
			strExtension = strExtension.TrimStart('.').ToLower();
			// 根据文件扩展名查找类型表并获取值
			return (string) ExtensionTypeTable[strExtension];
		}

		/// <summary>
		/// _ExtensionTypeTable is the table under construction that AddExtensionType writes to;
		/// ExtensionTypeTable is the one lookups read.
		/// </summary>
		private static Hashtable _ExtensionTypeTable = null;
		private static Hashtable ExtensionTypeTable = null;
		private static object LockExtensionTypeTable = new object();
		/// <summary>
		/// Uses the indexer, so adding an extension a second time replaces its earlier type instead
		/// of throwing as Hashtable.Add would.
		/// </summary>
		private static void AddExtensionType(string ext, string type)
		{
			_ExtensionTypeTable[ext] = type;
		}
		/// <summary>
		/// Keys are lowercase and dotless because GetFileMimeType lowercases the extension and
		/// strips the dot before looking it up. The type chosen here decides which signature check
		/// ValidateFileDataImpl applies. Types without a case there, such as 'text/plain' for txt,
		/// pass ValidateFileData without any byte check.
		/// </summary>
		private static void InitExtensionTypeTable()
		{
			AddExtensionType("rar", "application/x-rar-compressed");
			AddExtensionType("flv", "video/x-flv");
            AddExtensionType("ai", "application/postscript");
            AddExtensionType("aif", "audio/x-aiff");
            AddExtensionType("aifc", "audio/x-aiff");
            AddExtensionType("aiff", "audio/x-aiff");
            AddExtensionType("asc", "text/plain");
            AddExtensionType("atom", "application/atom+xml");
            AddExtensionType("au", "audio/basic");
            AddExtensionType("avi", "video/x-msvideo");
            AddExtensionType("bcpio", "application/x-bcpio");
            AddExtensionType("bin", "application/octet-stream");
            AddExtensionType("bmp", "image/bmp");
            AddExtensionType("cdf", "application/x-netcdf");
            AddExtensionType("cgm", "image/cgm");
            AddExtensionType("class", "application/octet-stream");
            AddExtensionType("cpio", "application/x-cpio");
            AddExtensionType("cpt", "application/mac-compactpro");
            AddExtensionType("csh", "application/x-csh");
            AddExtensionType("css", "text/css");
            AddExtensionType("dcr", "application/x-director");
            AddExtensionType("dif", "video/x-dv");
            AddExtensionType("dir", "application/x-director");
            AddExtensionType("djv", "image/vnd.djvu");
            AddExtensionType("djvu", "image/vnd.djvu");
            AddExtensionType("dll", "application/octet-stream");
            AddExtensionType("dmg", "application/octet-stream");
            AddExtensionType("dms", "application/octet-stream");
            // The type for doc selects a content check that tries two signatures in turn.
            AddExtensionType("doc", "application/msword");
            AddExtensionType("dtd", "application/xml-dtd");
            AddExtensionType("dv", "video/x-dv");
            AddExtensionType("dvi", "application/x-dvi");
            AddExtensionType("dxr", "application/x-director");
            AddExtensionType("eps", "application/postscript");
            AddExtensionType("etx", "text/x-setext");
            AddExtensionType("exe", "application/octet-stream");
            AddExtensionType("ez", "application/andrew-inset");
            AddExtensionType("gif", "image/gif");
            AddExtensionType("gram", "application/srgs");
            AddExtensionType("grxml", "application/srgs+xml");
            AddExtensionType("gtar", "application/x-gtar");
            AddExtensionType("hdf", "application/x-hdf");
            AddExtensionType("hqx", "application/mac-binhex40");
            AddExtensionType("htm", "text/html");
            AddExtensionType("html", "text/html");
            AddExtensionType("ice", "x-conference/x-cooltalk");
            AddExtensionType("ico", "image/x-icon");
            AddExtensionType("ics", "text/calendar");
            AddExtensionType("ief", "image/ief");
            AddExtensionType("ifb", "text/calendar");
            AddExtensionType("iges", "model/iges");
            AddExtensionType("igs", "model/iges");
            AddExtensionType("jnlp", "application/x-java-jnlp-file");
            AddExtensionType("jp2", "image/jp2");
            AddExtensionType("jpe", "image/jpeg");
            AddExtensionType("jpeg", "image/jpeg");
            // jpe, jpeg, jpg and jfif all map to image/jpeg, so each goes through the jpeg
            // signature check and its image/any fallback.
            AddExtensionType("jpg", "image/jpeg");
            AddExtensionType("js", "application/x-javascript");
            AddExtensionType("kar", "audio/midi");
            AddExtensionType("latex", "application/x-latex");
            AddExtensionType("lha", "application/octet-stream");
            AddExtensionType("lzh", "application/octet-stream");
            AddExtensionType("m3u", "audio/x-mpegurl");
            AddExtensionType("m4a", "audio/mp4a-latm");
            AddExtensionType("m4b", "audio/mp4a-latm");
            AddExtensionType("m4p", "audio/mp4a-latm");
            AddExtensionType("m4u", "video/vnd.mpegurl");
            AddExtensionType("m4v", "video/x-m4v");
            AddExtensionType("mac", "image/x-macpaint");
            AddExtensionType("man", "application/x-troff-man");
            AddExtensionType("mathml", "application/mathml+xml");
            AddExtensionType("me", "application/x-troff-me");
            AddExtensionType("mesh", "model/mesh");
            AddExtensionType("mid", "audio/midi");
            AddExtensionType("midi", "audio/midi");
            AddExtensionType("mif", "application/vnd.mif");
            AddExtensionType("mov", "video/quicktime");
            AddExtensionType("movie", "video/x-sgi-movie");
            AddExtensionType("mp2", "audio/mpeg");
            AddExtensionType("mp3", "audio/mpeg");
            AddExtensionType("mp4", "video/mp4");
            AddExtensionType("mpe", "video/mpeg");
            AddExtensionType("mpeg", "video/mpeg");
            AddExtensionType("mpg", "video/mpeg");
            AddExtensionType("mpga", "audio/mpeg");
            AddExtensionType("ms", "application/x-troff-ms");
            AddExtensionType("msh", "model/mesh");
            AddExtensionType("mxu", "video/vnd.mpegurl");
            AddExtensionType("nc", "application/x-netcdf");
            AddExtensionType("oda", "application/oda");
            AddExtensionType("ogg", "application/ogg");
            AddExtensionType("pbm", "image/x-portable-bitmap");
            AddExtensionType("pct", "image/pict");
            AddExtensionType("pdb", "chemical/x-pdb");
            AddExtensionType("pdf", "application/pdf");
            AddExtensionType("pgm", "image/x-portable-graymap");
            AddExtensionType("pgn", "application/x-chess-pgn");
            AddExtensionType("pic", "image/pict");
            AddExtensionType("pict", "image/pict");
            AddExtensionType("png", "image/png");
            AddExtensionType("pnm", "image/x-portable-anymap");
            AddExtensionType("pnt", "image/x-macpaint");
            AddExtensionType("pntg", "image/x-macpaint");
            AddExtensionType("ppm", "image/x-portable-pixmap");
            AddExtensionType("ppt", "application/vnd.ms-powerpoint");
            AddExtensionType("ps", "application/postscript");
            AddExtensionType("qt", "video/quicktime");
            AddExtensionType("qti", "image/x-quicktime");
            AddExtensionType("qtif", "image/x-quicktime");
            AddExtensionType("ra", "audio/x-pn-realaudio");
            AddExtensionType("ram", "audio/x-pn-realaudio");
            AddExtensionType("ras", "image/x-cmu-raster");
            AddExtensionType("rdf", "application/rdf+xml");
            AddExtensionType("rgb", "image/x-rgb");
            AddExtensionType("rm", "application/vnd.rn-realmedia");
            AddExtensionType("roff", "application/x-troff");
            AddExtensionType("rtf", "text/rtf");
            AddExtensionType("rtx", "text/richtext");
            AddExtensionType("sgm", "text/sgml");
            AddExtensionType("sgml", "text/sgml");
            AddExtensionType("sh", "application/x-sh");
            AddExtensionType("shar", "application/x-shar");
            AddExtensionType("silo", "model/mesh");
            AddExtensionType("sit", "application/x-stuffit");
            AddExtensionType("skd", "application/x-koan");
            AddExtensionType("skm", "application/x-koan");
            AddExtensionType("skp", "application/x-koan");
            AddExtensionType("skt", "application/x-koan");
            AddExtensionType("smi", "application/smil");
            AddExtensionType("smil", "application/smil");
            AddExtensionType("snd", "audio/basic");
            AddExtensionType("so", "application/octet-stream");
            AddExtensionType("spl", "application/x-futuresplash");
            AddExtensionType("src", "application/x-wais-source");
            AddExtensionType("sv4cpio", "application/x-sv4cpio");
            AddExtensionType("sv4crc", "application/x-sv4crc");
            AddExtensionType("svg", "image/svg+xml");
            AddExtensionType("swf", "application/x-shockwave-flash");
            AddExtensionType("t", "application/x-troff");
            // tar gets the type checked at offset 257 by ValidateFileDataImpl, while gtar and
            // ustar get types that have no case there.
            AddExtensionType("tar", "application/x-tar");
            AddExtensionType("tcl", "application/x-tcl");
            AddExtensionType("tex", "application/x-tex");
            AddExtensionType("texi", "application/x-texinfo");
            AddExtensionType("texinfo", "application/x-texinfo");
            AddExtensionType("tif", "image/tiff");
            AddExtensionType("tiff", "image/tiff");
            AddExtensionType("tr", "application/x-troff");
            AddExtensionType("tsv", "text/tab-separated-values");
            AddExtensionType("txt", "text/plain");
            AddExtensionType("ustar", "application/x-ustar");
            AddExtensionType("vcd", "application/x-cdlink");
            AddExtensionType("vrml", "model/vrml");
            AddExtensionType("vxml", "application/voicexml+xml");
            AddExtensionType("wav", "audio/x-wav");
            AddExtensionType("wbmp", "image/vnd.wap.wbmp");
            AddExtensionType("wbmxl", "application/vnd.wap.wbxml");
            AddExtensionType("wml", "text/vnd.wap.wml");
            AddExtensionType("wmlc", "application/vnd.wap.wmlc");
            AddExtensionType("wmls", "text/vnd.wap.wmlscript");
            AddExtensionType("wmlsc", "application/vnd.wap.wmlscriptc");
            AddExtensionType("wrl", "model/vrml");
            AddExtensionType("xbm", "image/x-xbitmap");
            AddExtensionType("xht", "application/xhtml+xml");
            AddExtensionType("xhtml", "application/xhtml+xml");
            AddExtensionType("xls", "application/vnd.ms-excel");
            AddExtensionType("xml", "application/xml");
            AddExtensionType("xpm", "image/x-xpixmap");
            AddExtensionType("xsl", "application/xml");
            AddExtensionType("xslt", "application/xslt+xml");
            AddExtensionType("xul", "application/vnd.mozilla.xul+xml");
            AddExtensionType("xwd", "image/x-xwindowdump");
            AddExtensionType("xyz", "chemical/x-xyz");
            AddExtensionType("zip", "application/zip");
            // Keys need not start with a letter: a name ending in '.323' is found under '323'.
            AddExtensionType("323", "text/h323");
            AddExtensionType("act", "text/xml");
            AddExtensionType("actproj", "text/plain");
            AddExtensionType("addin", "text/xml");
            AddExtensionType("application", "application/x-ms-application");
            AddExtensionType("asax", "application/xml");
            AddExtensionType("ascx", "application/xml");
            AddExtensionType("asf", "video/x-ms-asf");
            AddExtensionType("ashx", "application/xml");
            AddExtensionType("asmx", "application/xml");
            AddExtensionType("aspx", "application/xml");
            AddExtensionType("asx", "video/x-ms-asf");
            AddExtensionType("cat", "application/vnd.ms-pki.seccat");
            AddExtensionType("cd", "text/plain");
            AddExtensionType("cer", "application/x-x509-ca-cert");
            AddExtensionType("config", "application/xml");
            AddExtensionType("crl", "application/pkix-crl");
            AddExtensionType("crt", "application/x-x509-ca-cert");
            AddExtensionType("cs", "text/plain");
            AddExtensionType("csdproj", "text/plain");
            AddExtensionType("csproj", "text/plain");
            AddExtensionType("datasource", "application/xml");
            AddExtensionType("dbs", "text/plain");
            AddExtensionType("der", "application/x-x509-ca-cert");
            AddExtensionType("dib", "image/bmp");
            AddExtensionType("eml", "message/rfc822");
            AddExtensionType("eta", "application/earthviewer");
            AddExtensionType("etp", "text/plain");
            AddExtensionType("ext", "text/plain");
            AddExtensionType("fif", "application/fractals");
            AddExtensionType("fky", "text/plain");
            AddExtensionType("gz", "application/x-gzip");
            AddExtensionType("hta", "application/hta");
            AddExtensionType("htc", "text/x-component");
            AddExtensionType("htt", "text/webviewhtml");
            AddExtensionType("hxa", "application/xml");
            AddExtensionType("hxc", "application/xml");
            AddExtensionType("hxd", "application/octet-stream");
            AddExtensionType("hxe", "application/xml");
            AddExtensionType("hxf", "application/xml");
            AddExtensionType("hxh", "application/octet-stream");
            AddExtensionType("hxi", "application/octet-stream");
            AddExtensionType("hxk", "application/xml");
            AddExtensionType("hxq", "application/octet-stream");
            AddExtensionType("hxr", "application/octet-stream");
            AddExtensionType("hxs", "application/octet-stream");
            AddExtensionType("hxt", "application/xml");
            AddExtensionType("hxv", "application/xml");
            AddExtensionType("hxw", "application/octet-stream");
            AddExtensionType("iii", "application/x-iphone");
            AddExtensionType("ins", "application/x-internet-signup");
            AddExtensionType("isp", "application/x-internet-signup");
            AddExtensionType("jfif", "image/jpeg");
            AddExtensionType("kci", "text/plain");
            AddExtensionType("kml", "application/vnd.google-earth.kml+xml");
            AddExtensionType("kmz", "application/vnd.google-earth.kmz");
            AddExtensionType("lgn", "text/plain");
            AddExtensionType("m1v", "video/mpeg");
            AddExtensionType("master", "application/xml");
            AddExtensionType("mfp", "application/x-shockwave-flash");
            AddExtensionType("mht", "message/rfc822");
            AddExtensionType("mhtml", "message/rfc822");
            AddExtensionType("mp2v", "video/mpeg");
            AddExtensionType("mpa", "video/mpeg");
            AddExtensionType("mpv2", "video/mpeg");
            AddExtensionType("nmw", "application/nmwb");
            AddExtensionType("nws", "message/rfc822");
            AddExtensionType("p10", "application/pkcs10");
            AddExtensionType("p12", "application/x-pkcs12");
            AddExtensionType("p7b", "application/x-pkcs7-certificates");
            AddExtensionType("p7c", "application/pkcs7-mime");
            AddExtensionType("p7m", "application/pkcs7-mime");
            AddExtensionType("p7r", "application/x-pkcs7-certreqresp");
            AddExtensionType("p7s", "application/pkcs7-signature");
            AddExtensionType("pfx", "application/x-pkcs12");
            AddExtensionType("pko", "application/vnd.ms-pki.pko");
            AddExtensionType("prc", "text/plain");
            AddExtensionType("prf", "application/pics-rules");
            AddExtensionType("rat", "application/rat-file");
            AddExtensionType("rc", "text/plain");
            AddExtensionType("rc2", "text/plain");
            AddExtensionType("rct", "text/plain");
            AddExtensionType("rdlc", "application/xml");
            AddExtensionType("resx", "application/xml");
            AddExtensionType("rmi", "audio/mid");
            AddExtensionType("rms", "application/vnd.rn-realmedia-secure");
            AddExtensionType("rmvb", "application/vnd.rn-realmedia-vbr");
            AddExtensionType("rp", "image/vnd.rn-realpix");
            AddExtensionType("rpm", "audio/x-pn-realaudio-plugin");
            AddExtensionType("rt", "text/vnd.rn-realtext");
            AddExtensionType("rul", "text/plain");
            AddExtensionType("rv", "video/vnd.rn-realvideo");
            AddExtensionType("sct", "text/scriptlet");
            AddExtensionType("settings", "application/xml");
            AddExtensionType("sitemap", "application/xml");
            AddExtensionType("skin", "application/xml");
            AddExtensionType("sln", "text/plain");
            AddExtensionType("snippet", "application/xml");
            AddExtensionType("sol", "text/plain");
            AddExtensionType("sor", "text/plain");
            AddExtensionType("spc", "application/x-pkcs7-certificates");
            AddExtensionType("sql", "text/plain");
            AddExtensionType("sst", "application/vnd.ms-pki.certstore");
            AddExtensionType("stl", "application/vnd.ms-pki.stl");
            AddExtensionType("tab", "text/plain");
            AddExtensionType("tdl", "text/xml");
            AddExtensionType("tgz", "application/x-compressed");
            AddExtensionType("torrent", "application/x-bittorrent");
            AddExtensionType("trg", "text/plain");
            AddExtensionType("udf", "text/plain");
            AddExtensionType("udt", "text/plain");
            AddExtensionType("uls", "text/iuls");
            AddExtensionType("user", "text/plain");
            AddExtensionType("usr", "text/plain");
            AddExtensionType("vb", "text/plain");
            AddExtensionType("vbdproj", "text/plain");
            AddExtensionType("vbproj", "text/plain");
            AddExtensionType("vcf", "text/x-vcard");
            AddExtensionType("vddproj", "text/plain");
            AddExtensionType("vdp", "text/plain");
            AddExtensionType("vdproj", "text/plain");
            AddExtensionType("viw", "text/plain");
            AddExtensionType("vscontent", "application/xml");
            AddExtensionType("vsi", "application/ms-vsi");
            AddExtensionType("vspolicy", "application/xml");
            AddExtensionType("vspolicydef", "application/xml");
            AddExtensionType("vspscc", "text/plain");
            AddExtensionType("vsscc", "text/plain");
            AddExtensionType("vssettings", "text/xml");
            AddExtensionType("vssscc", "text/plain");
            AddExtensionType("vstemplate", "text/xml");
            AddExtensionType("wax", "audio/x-ms-wax");
            AddExtensionType("wm", "video/x-ms-wm");
            AddExtensionType("wma", "audio/x-ms-wma");
            AddExtensionType("wmd", "application/x-ms-wmd");
            AddExtensionType("wmv", "video/x-ms-wmv");
            AddExtensionType("wmx", "video/x-ms-wmx");
            AddExtensionType("wmz", "application/x-ms-wmz");
            AddExtensionType("wpl", "application/vnd.ms-wpl");
            AddExtensionType("wsc", "text/scriptlet");
            AddExtensionType("wsdl", "application/xml");
            AddExtensionType("wvx", "video/x-ms-wvx");
            AddExtensionType("xdr", "application/xml");
            AddExtensionType("xhash", "application/x-BaiduHashFile");
            AddExtensionType("xmta", "application/xml");
            AddExtensionType("xsc", "application/xml");
            AddExtensionType("xsd", "application/xml");
            AddExtensionType("xss", "application/xml");
            // Lookup lowercases first, so 'data.Z' also finds this 'z' entry.
            AddExtensionType("z", "application/x-compress");
		}
	}
}
