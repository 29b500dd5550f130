/*
 * Holds an uploader's file rules (size limit, name pattern, allowed extensions, allowed MIME
 * types) and checks stored bytes against per-type signatures. The setters store each allowed list
 * as a lowercase, comma-joined string, and MatchExtension and MatchMimeType split that string
 * again on every call. ValidateFileData gets the stored name from the provider and maps its
 * extension to a MIME type through a static table that is built once on first use.
 * ValidateFileDataInternal then runs ByteCompare, which reopens the provider stream for every
 * candidate signature. UploaderEventArgs carries one upload's Guid, name and size to handlers and
 * forwards file operations to the uploader's provider.
 */
using System;
using System.Web;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;

namespace GartaTra
{
	#region UploaderValidateOption
	/// <summary>
	/// Uploader control file validation options.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class UploaderValidateOption
	{
		/// <summary>
		/// Compiled form of AllowedFileRegExp. Null means no name pattern is set, so MatchRegExp
		/// accepts every name.
		/// </summary>
		private Regex regexp=null;

		/// <summary>
		/// The table InitMimeTypes fills under _mimeTypesLock. AddMimeType writes only to this
		/// field, never to _mimeTypes.
		/// </summary>
		private static Hashtable _mimeTypesBuilding=null;
		/// <summary>
		/// The published extension-to-MIME table. It is static, so every instance shares it, and it
		/// is assigned only once fully built, so any non-null value is complete.
		/// </summary>
		private static Hashtable _mimeTypes=null;
		/// <summary>
		/// Guards the one-time build of the MIME table in GetMimeType.
		/// </summary>
		private static object _mimeTypesLock=new object();

		/// <summary>
		/// Converts the uploader properties to string.
		/// </summary>
		public override string ToString()
		{
			// An ExpandableObjectConverter shows ToString as the collapsed value, so the option
			// object displays blank in a property grid.
			return "";
		}

		/// <summary>
		/// -1 means this control sets no limit of its own. GetMaxSizeKBWithConfig then uses the
		/// configured default instead.
		/// </summary>
		int _maxSizeKB=-1;
		/// <summary>
		/// Gets or sets the maximum allowed size of the file, in KB. Default is -1, indicating no maximum. 
		/// </summary>
		[DefaultValue(-1)]
		[NotifyParentProperty(true)]
		[Description("Gets or sets the maximum allowed size of the file, in KB. Default is -1, indicating no maximum. ")]
		public int MaxSizeKB
		{
			get
			{
				return _maxSizeKB;
			}
			set
			{
				_maxSizeKB=value;
				// The stored value is clamped into the range -1 to 2097151. Setting 3000000 stores
				// 2097151, setting -5 stores -1, and 0 is kept as given.
				if(_maxSizeKB>2097151)
				{
					_maxSizeKB=2097151;
				}
				if(_maxSizeKB< -1)
				{
					_maxSizeKB= -1;
				}
			}
		}
		/// <summary>
		/// Gets the actual max size of the file, in KB, considering default uploader config. 
		/// </summary>
		public int GetMaxSizeKBWithConfig()
		{
			// The result comes from the control's own value, or the configured default when that
			// value is -1, then capped by the global maximum when one exists. Example: own 500
			// with global 200 gives 200, and own 100 with global 200 gives 100.
			int maxsize=_maxSizeKB;
			if(maxsize==-1)
			{
				// Only the -1 sentinel takes the configured default. An explicit 0 stays 0.
				UploaderUtilities.GetDefaultMaxSizeKB(out maxsize);
			}
			
			int globalmax;
			if(UploaderUtilities.GetGlobalMaxSizeKB(out globalmax))
			{
				// A value of 0 or less counts as no limit here, so the global maximum alone
				// applies. Example: own 0 with global 200 gives 200.
				if(maxsize>0)
				{
					return Math.Min(maxsize,globalmax);
				}
				else
				{
					return globalmax;
				}
			}
			// Without a global maximum the result can still be -1 or 0.
			return maxsize;
		}

		/// <summary>
		/// When this is false and AllowedFileMimeTypes is empty, ValidateFileData skips the byte
		/// check entirely.
		/// </summary>
		bool _enableMimetypeChecking=true;
		/// <summary>
		/// Gets or sets whether to enable MIME type checking. Default is true.
		/// </summary>
		public bool EnableMimetypeChecking
		{
			get
			{
				return _enableMimetypeChecking;
			}
			set
			{
				_enableMimetypeChecking=value;
			}
		}

		/// <summary>
		/// Always stored normalized: lowercase entries joined by single commas, or empty when every
		/// type is allowed.
		/// </summary>
		string _allowedFileMimeTypes="";
		/// <summary>
		/// Gets or sets the allowed file mime types for uploading. For example: "image/bmp,image/jpeg,text/plain". Default is empty string, indicating all file types. 
		/// </summary>
		public string AllowedFileMimeTypes
		{
			get
			{
				return _allowedFileMimeTypes;
			}
			set
			{
				if(UploaderUtilities.IsNullOrEmpty(value))
				{
					_allowedFileMimeTypes="";
				}
				else
				{
					// Spaces are removed, and commas, semicolons and pipes all act as separators.
					// Empty pieces are dropped and the rest lowercased. Example: 'Image/JPEG;
					// text/plain||' is stored as 'image/jpeg,text/plain'.
					string[] strs=value.Replace(" ","").Split(new char[]{',',';','|'});
					StringBuilder sb=new StringBuilder();
					foreach(string str in strs)
					{
						if(str.Length>0)
						{
							if(sb.Length>0)
							{
								sb.Append(",");
							}
							sb.Append(str.ToLower());
						}
					}
					_allowedFileMimeTypes=sb.ToString();
				}
			}
		}

		/// <summary>
		/// Keeps the trimmed text that was assigned, while regexp holds its compiled form.
		/// </summary>
		string _allowedFileRegExp="";
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Description("Gets or sets the allowed file name RegExp.")]
		public string AllowedFileRegExp
		{
			get
			{
				return _allowedFileRegExp;
			}
			set
			{
				// Trimming first makes a whitespace-only pattern count as empty, which clears the
				// filter.
				if(value!=null) value=value.Trim();
				if(!UploaderUtilities.IsNullOrEmpty(value))
				{
					// An invalid pattern makes the Regex constructor throw ArgumentException
					// before either field is assigned, so the previous pattern and its compiled
					// form stay in force. Matching ignores case, and Singleline lets '.' also
					// match newlines.
					regexp=new Regex(value, RegexOptions.IgnoreCase|RegexOptions.Singleline);
					regexp.ToString();//test
				}
				else
				{
					regexp=null;
				}
				_allowedFileRegExp=value;
			}
		}

		/// <summary>
		/// Stored like the MIME list: lowercase extensions without dots, joined by commas, or empty
		/// to allow all.
		/// </summary>
		string _allowedFileExtensions="";
		/// <summary>
		/// Gets or sets the allowed file extensions for uploading. For example: "zip,rar,txt,doc,jpg,gif,mp3".Default is empty string, indicating all file extensions. 
		/// </summary>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Description("Gets or sets the allowed file extensions for uploading. For example: 'zip,rar,txt,doc,jpg,gif,mp3'. Default is empty string, indicating all file extensions. ")]
		public string AllowedFileExtensions
		{
			get
			{
				return _allowedFileExtensions;
			}
			set
			{
				if(UploaderUtilities.IsNullOrEmpty(value))
				{
					_allowedFileExtensions="";
				}
				else
				{
                    // Spaces, tabs, '*' and '.' are stripped anywhere in the text, so wildcard
                    // forms like '*.jpg' reduce to the bare extension. Example: '*.JPG; .gif' is
                    // stored as 'jpg,gif'.
                    value = value.Replace(" ", "").Replace("\t", "").Replace("*", "").Replace(".", "");
					string[] strs=value.Split(new char[]{',',';','|'});
					StringBuilder sb=new StringBuilder();
					foreach(string str in strs)
					{
						if(str.Length>0)
						{
							if(sb.Length>0)
							{
								sb.Append(",");
							}
							sb.Append(str.ToLower());
						}
					}
					_allowedFileExtensions=sb.ToString();
				}
			}
		}

		public bool MatchRegExp(string filename)
		{
			// IsMatch succeeds on a match anywhere in the name unless the pattern itself anchors
			// with ^ or $.
			if(regexp==null) return true;
			return regexp.IsMatch(filename);
		}

		public bool MatchExtension(string filename)
		{
			// An empty list allows every extension, but a non-empty list rejects a name that has
			// no extension at all.
			if(UploaderUtilities.IsNullOrEmpty(_allowedFileExtensions))
			{
				return true;
			}
			string ext=Path.GetExtension(filename);
			if(UploaderUtilities.IsNullOrEmpty(ext))
			{
				return false;
			}
			// Path.GetExtension keeps the leading dot, so the dot is removed before the lowercase
			// exact comparison. Example: 'Report.PDF' gives 'pdf', which matches the entry 'pdf'
			// but not 'pd'.
			ext=ext.Remove(0,1);
			ext=ext.ToLower();
			// The setter has already normalized the list, so a plain comma split gives clean
			// lowercase entries.
			string[] strs=_allowedFileExtensions.Split(new char[]{','});
			foreach(string str in strs)
			{
				if(ext==str)
				{
					return true;
				}
			}
			return false;
		}

		public bool MatchMimeType(string filename,string filetype)
		{
			if(UploaderUtilities.IsNullOrEmpty(_allowedFileMimeTypes))
			{
				return true;
			}
			if(_allowedFileMimeTypes=="*/*")
			{
				return true;
			}
			// With no reported type, the type is looked up from the file extension. If the
			// extension is not in the table, the file is accepted.
			if(UploaderUtilities.IsNullOrEmpty(filetype))
			{
				filetype=GetMimeType(filename);
				if(UploaderUtilities.IsNullOrEmpty(filetype))
				{
					return true;
				}
			}
			string[] strs=_allowedFileMimeTypes.Split(new char[]{','});
			foreach(string str in strs)
			{
				if(str.EndsWith("/*"))
				{
					//support *
					if(filetype.StartsWith(str.TrimEnd(new char[]{'*'})))
					{
						return true;
					}
				}
				else
				{
					//full equals
					if(filetype==str)
					{
						return true;
					}
				}

			}
			// Reached only when no entry matched the type.
			return false;
		}

		#region ValidateFileData
		/// <summary>
		/// Checks that the stored bytes start with a signature expected for the MIME type inferred
		/// from the stored file name, and throws when they do not. It returns without error when
		/// the check passes or does not apply.
		/// </summary>
		public void ValidateFileData(UploaderProvider provider,Guid fileguid)
		{
			// Skipped only when no MIME list is set and checking is turned off. A MIME list on its
			// own still turns the byte check on.
			if(UploaderUtilities.IsNullOrEmpty(AllowedFileMimeTypes)
				&&!EnableMimetypeChecking)
			{
				return;
			}

			string filename;
			int filesize;
			bool ispost;
			// The name comes from the provider, so the type is taken from the stored filename's
			// extension rather than from any type the client reported.
			if(!provider.GetInfo(fileguid,out filename,out filesize,out ispost))
			{
				throw new Exception("file not exists");
			}
			// GetMimeType returns null for an extension that is not in the table. The switch then
			// reaches its default and the file passes.
			string mimetype=GetMimeType(filename);
			string result=ValidateFileDataInternal(provider,fileguid,mimetype);
			// Null means a signature matched or this type has no byte check.
			if(result==null)
			{
				return;
			}
			// 'len' means the file was shorter than the signature window, and 'byte' means a byte
			// differed. Any other code, such as 'invalid', produces a message naming the MIME
			// type.
			if(result=="len")
			{
				throw new Exception("The file is corrupt or has an incorrect extension! ");
			}
			else if(result=="byte")
			{
				throw new Exception("The file is corrupt or has an incorrect extension. ");
			}
			else
			{
				throw new Exception("Invalid data for "+mimetype);
			}
		}

		/// <summary>
			/// Validates file data is consistent with the MIME type.
			/// </summary>
			private string ValidateFileDataInternal(UploaderProvider provider,Guid fileguid,string mimetype)
		{
            // Holds each attempt's code for types that accept several signatures. The codes are
            // null for a match, 'len' or 'byte' from ByteCompare, or 'invalid' when every
            // alternative failed.
            string result;

            // Each ByteCompare call opens and disposes its own provider stream, so a type with
            // several alternatives can open the upload once per attempt, in the order written.
            switch (mimetype)
            {
                case "application/java"://.class
                    return ByteCompare(provider, fileguid, 0, HexToData(""));
                #region application/msword
                case ("application/msword"):
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {//.doc形式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("PK"));
                    if (result == null)
                    {//.docx形式
                        return null;
                    }
                    return "invalid";
                #endregion
                // Single-signature types return ByteCompare's code directly, so the caller can
                // tell a short file ('len') from a wrong byte ('byte').
                case "application/pdf"://.pdf
                    return ByteCompare(provider, fileguid, 0, StrToData("%PDF-"));
                #region application/postscript
                case ("application/postscript"):	//.eps,.ps
                    result = ByteCompare(provider, fileguid, 0, StrToData("%!"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("\x4%!"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {
                        return null;
                    }
                    return "invalid";
                #endregion
                case "application/vnd.mif":				//.mif形式
                    return ByteCompare(provider, fileguid, 0, HexToData("564D4946202F46"));
                case "application/x-bzip2":				//.bz2形式
                    return ByteCompare(provider, fileguid, 0, HexToData(""));
                case "application/x-chess-pgn":			//.pgn形式
                    return ByteCompare(provider, fileguid, 0, HexToData(""));
                case "application/x-cpio":				//.cpio形式
                    return ByteCompare(provider, fileguid, 0, HexToData("3037303730"));
                case "application/x-dosexec":			//.exe形式
                    return ByteCompare(provider, fileguid, 0, StrToData("MZ"));
                #region application/x-dvi
                // Two alternatives are tried in order: one signature at offset 0, then another at
                // offset 14. The first match wins, and 'invalid' is returned only when both fail.
                case "application/x-dvi"://.dvi形式
                    result = ByteCompare(provider, fileguid, 0, HexToData("02F7"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 14, HexToData("48 59 50 65 72 54 65 58"));
                    if (result == null)
                    {
                        return null;
                    }
                    return "invalid";
                #endregion
                case "application/x-hdf":				//.hdf形式
                    return ByteCompare(provider, fileguid, 0, HexToData("0E0313010000000000000000"));
                case "application/x-ogg"://.ogg形式
                    return ByteCompare(provider, fileguid, 0, HexToData("4F 67 67 53 00 02 00 00  00 00 00 00 00 00 D0 A6"));
                case "application/x-rar-compressed"://.rar形式
                    return ByteCompare(provider, fileguid, 0, HexToData("526172211A0700CF90730000"));
                case "application/x-rpm"://.rpm形式
                    return ByteCompare(provider, fileguid, 0, HexToData("EDABEEDB4C5045413034382D5350454346494C45"));
                // Unlike most multi-signature cases, missing both returns the second attempt's
                // code ('len' or 'byte') instead of 'invalid'. ValidateFileData therefore reports
                // a corrupt file rather than invalid data for the type.
                case "application/x-shockwave-flash"://.swf形式
                    result = ByteCompare(provider, fileguid, 0, StrToData("FWS"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("CWS"));
                    if (result == null)
                    {
                        return null;
                    }
                    return result;
                #region application/x-stuffit
                // The signature at offset 0 is tried first, then the one at offset 14, and failing
                // both gives 'invalid'.
                case "application/x-stuffit":
                    result = ByteCompare(provider, fileguid, 0, StrToData("SIT!"));	//.sit形式
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 14, StrToData("StuffIt (c)1997-"));//.sitx形式
                    if (result == null)
                    {
                        return null;
                    }
                    return "invalid";
                #endregion
                // The tar signature is read 257 bytes in, so ByteCompare seeks before it reads.
                // The signature is five ASCII bytes, so a file shorter than 262 bytes gets 'len'.
                case "application/x-tar"://.tar形式
                    return ByteCompare(provider, fileguid, 257, StrToData("ustar"));
                #region application/zip
                // Only the two-byte 'PK' prefix is checked, so any upload starting with those
                // bytes passes as zip.
                case "application/zip":							//.zip,.jar形式
                    return ByteCompare(provider, fileguid, 0, StrToData("PK"));
                #endregion

                case "audio/basic"://.au形式
                    return ByteCompare(provider, fileguid, 0, HexToData("2E736E64"));
                case "audio/midi"://.mid形式
                    return ByteCompare(provider, fileguid, 0, StrToData("MThd"));
                // An 'ID3' tag prefix is tried first, then a single leading byte. As in the swf
                // case, missing both returns the last code rather than 'invalid'.
                case "audio/mpeg":							//.mp3形式(属于MPEG音频层)，部分MP3无法读取
                    result = ByteCompare(provider, fileguid, 0, StrToData("ID3"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData("FF"));
                    if (result == null)
                    {
                        return null;
                    }
                    return result;
                case "audio/x-aiff"://.aiff形式
                    return ByteCompare(provider, fileguid, 0, HexToData("464F524D"));
                case "audio/x-mpegurl"://.m3u形式
                    return ByteCompare(provider, fileguid, 0, HexToData("23 45 58 54 4D 33 55 0A"));
                // This type and audio/x-realaudio use the same five-byte signature at offset 0.
                case "audio/x-pn-realaudio"://.ra形式
                    return ByteCompare(provider, fileguid, 0, HexToData("2E7261FD00"));
                case "audio/x-realaudio"://.ra形式
                    return ByteCompare(provider, fileguid, 0, HexToData("2E7261FD00"));
                case "audio/x-wav"://.wav形式
                    // Only the four-byte 'RIFF' container prefix is checked, not the format
                    // recorded after it.
                    return ByteCompare(provider, fileguid, 0, StrToData("RIFF"));
                case "image/bmp"://.bmp形式
                    return ByteCompare(provider, fileguid, 0, StrToData("BM"));
                case "image/any":
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("GIF8"));
                    if (result == null)
                    {
                        return null;
                    }
                    return "byte";
                case "image/png"://.png形式
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result != null)
                    {
                        goto case "image/any";
                    }
                    return null;
                case ("image/jpeg"):
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result != null)
                    {//.jpg形式
                        goto case "image/any";
                    }
                    return null;
                case "image/gif"://.gif形式
                    result = ByteCompare(provider, fileguid, 0, StrToData("GIF8"));
                    if (result != null)
                    {
                        goto case "image/any";
                    }
                    return null;
                case "image/photoshop"://.psd形式
                    return ByteCompare(provider, fileguid, 0, StrToData("8BPS"));
                #region image/tiff
                case "image/tiff":
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData(""));
                    if (result == null)
                    {
                        return null;
                    }
                    return "invalid";
                #endregion
                case "image/xcf"://.xcf形式
                    return ByteCompare(provider, fileguid, 0, StrToData("gimp xcf "));
                #region image/x-portable-bitmap
                // Three alternatives are tried in order at offset 0. The first match returns null,
                // and 'invalid' comes only after all three fail. The graymap and pixmap cases
                // below follow the same pattern.
                case "image/x-portable-bitmap":
                    result = ByteCompare(provider, fileguid, 0, HexToData("50340A"));
                    if (result == null)
                    {//ascii：格式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("P1"));
                    if (result == null)
                    {//ascii：格式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("P4"));
                    if (result == null)
                    {//raw：格式
                        return null;
                    }
                    return "invalid";
                #endregion
                #region image/x-portable-graymap
                case "image/x-portable-graymap":
                    result = ByteCompare(provider, fileguid, 0, HexToData("50350A"));
                    if (result == null)
                    {//ascii：格式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("P2"));
                    if (result == null)
                    {//ascii：格式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("P5"));
                    if (result == null)
                    {//raw：格式
                        return null;
                    }
                    return "invalid";
                #endregion
                #region image/x-portable-pixmap
                case "image/x-portable-pixmap":
                    result = ByteCompare(provider, fileguid, 0, StrToData("P3"));
                    if (result == null)
                    {//ascii：格式
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, StrToData("P6"));
                    if (result == null)
                    {//raw：格式
                        return null;
                    }
                    return "invalid";
                #endregion
                case "image/x-rgb"://sgi：格式
                    return ByteCompare(provider, fileguid, 0, HexToData(""));
                case "image/x-xwindowdump"://.xwd形式
                    return ByteCompare(provider, fileguid, 0, HexToData("000000"));

                #region File Video
                case "video/x-flv":
                    return ByteCompare(provider, fileguid, 0, StrToData("FLV"));
                case "video/mp4":
                    // 'ftyp' is read at offset 4, so the first four bytes of the file are not
                    // checked.
                    return ByteCompare(provider, fileguid, 4, StrToData("ftyp"));
                case "video/x-ms-wmv":
                    return ByteCompare(provider, fileguid, 0, HexToData("30 26 B2 75 8E 66 CF 11"));
                case "video/mpeg":
                    return ByteCompare(provider, fileguid, 0, HexToData("000001"));
                // Five alternatives are tried, and the first match wins: 'ftyp' at offset 4, then
                // four signatures at offset 0. 'invalid' is returned only when all five fail,
                // after five stream opens.
                case "video/quicktime":
                    result = ByteCompare(provider, fileguid, 4, StrToData("ftyp"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData("00000F"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData("000077"));
                    if (result == null)
                    {
                        return null;
                    }
                    result = ByteCompare(provider, fileguid, 0, HexToData("57 41 56 45"));
                    if (result == null)
                    {
                        return null;
                    }
                    if (ByteCompare(provider, fileguid, 0, HexToData("4D 4F 56 49")) == null)
                    {
                        return null;
                    }
                    return "invalid";
                    #endregion
                // Any MIME type without a case, and a null type, passes with no byte check.
                default:
                    return null;
            }
            return null;
		}

		/// <summary>
		/// Relies on ASCII order, where digits come before uppercase and uppercase before
		/// lowercase, so the highest range is tested first. Examples: 'f' gives 15, 'B' gives 11
		/// and '7' gives 7.
		/// </summary>
		private int HexCharToDigit(char c)
		{
			if(c>='a')
			{
				return (c-'a')+10;
			}
			else if(c>='A')
			{
				return (c-'A')+10;
			}
			else
			{
				return c-'0';
			}
		}
		/// <summary>
		/// Spaces are removed first so signatures can be written as spaced pairs. Each two
		/// characters form one byte, high digit first. Example: '1A 2b' gives {26, 43}. With an odd
		/// count the last character is dropped, because len is Length/2.
		/// </summary>
		private byte[] HexToData(string str)
		{
			str=str.Replace(" ","");
			int len=str.Length/2;
			byte[] data=new byte[len];
			for(int i=0;i<len;i++)
			{
				char c1=str[i*2];
				char c2=str[i*2+1];
				data[i]=(byte)(HexCharToDigit(c1)*16+HexCharToDigit(c2));
			}
			return data;
		}
		/// <summary>
		/// Each character becomes one byte, and Encoding.ASCII replaces characters outside ASCII
		/// with '?'.
		/// </summary>
		private byte[] StrToData(string str)
		{
			return Encoding.ASCII.GetBytes(str);
		}
		/// <summary>
		/// Returns null when the bytes at startpos equal data, 'len' when the read returned fewer
		/// bytes than the signature, and 'byte' at the first differing byte.
		/// </summary>
		private string ByteCompare(UploaderProvider provider,Guid fileGuid,int startpos,byte[] data)
		{
			int readlen;
			// The buffer is exactly the signature length, so only that window is read from the
			// upload.
			byte[] readdata=new byte[data.Length]; 
			// The stream is disposed before the comparison, so no handle stays open between
			// attempts. When startpos is positive the provider stream must support Seek.
			using(Stream fs=provider.OpenStream(fileGuid))
			{
				if(startpos>0)
				{
					fs.Seek(startpos,SeekOrigin.Begin);
				}
				// Only one Read call is made. A file that ends inside the window returns fewer
				// bytes and gets 'len'. Example: a 3-byte file checked against a 5-byte signature
				// reads 3 bytes and returns 'len'.
				readlen=fs.Read(readdata,0,readdata.Length);
			}
			if(readlen!=readdata.Length)
			{
				return "len";
			}
			for(int i=0;i<readdata.Length;i++)
			{
				if(readdata[i]!=data[i])
				{
					return "byte";
				}
			}
			return null;
		}
		#endregion 

		#region MimeTypes
		/// <summary>
		/// Double-checked build. The unlocked null test keeps later calls lock-free, and the second
		/// test inside the lock stops two threads that both saw null from building the table twice.
		/// </summary>
		private static string GetMimeType(string filename)
		{
			if(_mimeTypes==null)
			{
				lock(_mimeTypesLock)
				{
					if(_mimeTypes==null)
					{
						// The table is filled in a separate field and assigned only afterwards, so
						// a thread that passes the outer check never reads a half-filled table.
						_mimeTypesBuilding=new Hashtable();
						InitMimeTypes();
						_mimeTypes=_mimeTypesBuilding;
					}
				}
			}
			// Path.GetExtension returns null only for a null filename, so a null name yields a
			// null type.
			string ext=Path.GetExtension(filename);
			if(ext==null)
			{
				return null;
			}
			// Leading dots are trimmed and the key lowercased to match the table. Example:
			// 'Photo.JPEG' looks up 'jpeg'. A missing key makes the Hashtable indexer return null.
			ext=ext.TrimStart(new char[]{'.'}).ToLower();
			return (string)_mimeTypes[ext];
		}

		/// <summary>
		/// Uses indexer assignment, so a repeated extension replaces the earlier mapping instead of
		/// throwing. It works only while GetMimeType has _mimeTypesBuilding set.
		/// </summary>
		private static void AddMimeType(string ext,string mimetype)
		{
			_mimeTypesBuilding[ext]=mimetype;
		}

		/// <summary>
		/// Keys are lowercase extensions without the dot, and several extensions can share one
		/// type. Only types that also appear as cases in ValidateFileDataInternal get a byte check.
		/// Every other type reaches its default branch and passes.
		/// </summary>
		private static void InitMimeTypes()
		{
			AddMimeType("rar","application/x-rar-compressed");
			AddMimeType("flv","video/x-flv");
			AddMimeType("ai","application/postscript");
			AddMimeType("aif","audio/x-aiff");
			AddMimeType("aifc","audio/x-aiff");
			AddMimeType("aiff","audio/x-aiff");
			AddMimeType("asc","text/plain");
			AddMimeType("atom","application/atom+xml");
			AddMimeType("au","audio/basic");
			AddMimeType("avi","video/x-msvideo");
			AddMimeType("bcpio","application/x-bcpio");
			AddMimeType("bin","application/octet-stream");
			AddMimeType("bmp","image/bmp");
			AddMimeType("cdf","application/x-netcdf");
			AddMimeType("cgm","image/cgm");
			AddMimeType("class","application/octet-stream");
			AddMimeType("cpio","application/x-cpio");
			AddMimeType("cpt","application/mac-compactpro");
			AddMimeType("csh","application/x-csh");
			AddMimeType("css","text/css");
			AddMimeType("dcr","application/x-director");
			AddMimeType("dif","video/x-dv");
			AddMimeType("dir","application/x-director");
			AddMimeType("djv","image/vnd.djvu");
			AddMimeType("djvu","image/vnd.djvu");
			AddMimeType("dll","application/octet-stream");
			AddMimeType("dmg","application/octet-stream");
			AddMimeType("dms","application/octet-stream");
			AddMimeType("doc","application/msword");
			AddMimeType("dtd","application/xml-dtd");
			AddMimeType("dv","video/x-dv");
			AddMimeType("dvi","application/x-dvi");
			AddMimeType("dxr","application/x-director");
			AddMimeType("eps","application/postscript");
			AddMimeType("etx","text/x-setext");
			AddMimeType("exe","application/octet-stream");
			AddMimeType("ez","application/andrew-inset");
			AddMimeType("gif","image/gif");
			AddMimeType("gram","application/srgs");
			AddMimeType("grxml","application/srgs+xml");
			AddMimeType("gtar","application/x-gtar");
			AddMimeType("hdf","application/x-hdf");
			AddMimeType("hqx","application/mac-binhex40");
			AddMimeType("htm","text/html");
			AddMimeType("html","text/html");
			AddMimeType("ice","x-conference/x-cooltalk");
			AddMimeType("ico","image/x-icon");
			AddMimeType("ics","text/calendar");
			AddMimeType("ief","image/ief");
			AddMimeType("ifb","text/calendar");
			AddMimeType("iges","model/iges");
			AddMimeType("igs","model/iges");
			AddMimeType("jnlp","application/x-java-jnlp-file");
			AddMimeType("jp2","image/jp2");
			AddMimeType("jpe","image/jpeg");
			AddMimeType("jpeg","image/jpeg");
			AddMimeType("jpg","image/jpeg");
			AddMimeType("js","application/x-javascript");
			AddMimeType("kar","audio/midi");
			AddMimeType("latex","application/x-latex");
			AddMimeType("lha","application/octet-stream");
			AddMimeType("lzh","application/octet-stream");
			AddMimeType("m3u","audio/x-mpegurl");
			AddMimeType("m4a","audio/mp4a-latm");
			AddMimeType("m4b","audio/mp4a-latm");
			AddMimeType("m4p","audio/mp4a-latm");
			AddMimeType("m4u","video/vnd.mpegurl");
			AddMimeType("m4v","video/x-m4v");
			AddMimeType("mac","image/x-macpaint");
			AddMimeType("man","application/x-troff-man");
			AddMimeType("mathml","application/mathml+xml");
			AddMimeType("me","application/x-troff-me");
			AddMimeType("mesh","model/mesh");
			AddMimeType("mid","audio/midi");
			AddMimeType("midi","audio/midi");
			AddMimeType("mif","application/vnd.mif");
			AddMimeType("mov","video/quicktime");
			AddMimeType("movie","video/x-sgi-movie");
			AddMimeType("mp2","audio/mpeg");
			AddMimeType("mp3","audio/mpeg");
			AddMimeType("mp4","video/mp4");
			AddMimeType("mpe","video/mpeg");
			AddMimeType("mpeg","video/mpeg");
			AddMimeType("mpg","video/mpeg");
			AddMimeType("mpga","audio/mpeg");
			AddMimeType("ms","application/x-troff-ms");
			AddMimeType("msh","model/mesh");
			AddMimeType("mxu","video/vnd.mpegurl");
			AddMimeType("nc","application/x-netcdf");
			AddMimeType("oda","application/oda");
			AddMimeType("ogg","application/ogg");
			AddMimeType("pbm","image/x-portable-bitmap");
			AddMimeType("pct","image/pict");
			AddMimeType("pdb","chemical/x-pdb");
			AddMimeType("pdf","application/pdf");
			AddMimeType("pgm","image/x-portable-graymap");
			AddMimeType("pgn","application/x-chess-pgn");
			AddMimeType("pic","image/pict");
			AddMimeType("pict","image/pict");
			AddMimeType("png","image/png");
			AddMimeType("pnm","image/x-portable-anymap");
			AddMimeType("pnt","image/x-macpaint");
			AddMimeType("pntg","image/x-macpaint");
			AddMimeType("ppm","image/x-portable-pixmap");
			AddMimeType("ppt","application/vnd.ms-powerpoint");
			AddMimeType("ps","application/postscript");
			AddMimeType("qt","video/quicktime");
			AddMimeType("qti","image/x-quicktime");
			AddMimeType("qtif","image/x-quicktime");
			AddMimeType("ra","audio/x-pn-realaudio");
			AddMimeType("ram","audio/x-pn-realaudio");
			AddMimeType("ras","image/x-cmu-raster");
			AddMimeType("rdf","application/rdf+xml");
			AddMimeType("rgb","image/x-rgb");
			AddMimeType("rm","application/vnd.rn-realmedia");
			AddMimeType("roff","application/x-troff");
			AddMimeType("rtf","text/rtf");
			AddMimeType("rtx","text/richtext");
			AddMimeType("sgm","text/sgml");
			AddMimeType("sgml","text/sgml");
			AddMimeType("sh","application/x-sh");
			AddMimeType("shar","application/x-shar");
			AddMimeType("silo","model/mesh");
			AddMimeType("sit","application/x-stuffit");
			AddMimeType("skd","application/x-koan");
			AddMimeType("skm","application/x-koan");
			AddMimeType("skp","application/x-koan");
			AddMimeType("skt","application/x-koan");
			AddMimeType("smi","application/smil");
			AddMimeType("smil","application/smil");
			AddMimeType("snd","audio/basic");
			AddMimeType("so","application/octet-stream");
			AddMimeType("spl","application/x-futuresplash");
			AddMimeType("src","application/x-wais-source");
			AddMimeType("sv4cpio","application/x-sv4cpio");
			AddMimeType("sv4crc","application/x-sv4crc");
			AddMimeType("svg","image/svg+xml");
			AddMimeType("swf","application/x-shockwave-flash");
			AddMimeType("t","application/x-troff");
			AddMimeType("tar","application/x-tar");
			AddMimeType("tcl","application/x-tcl");
			AddMimeType("tex","application/x-tex");
			AddMimeType("texi","application/x-texinfo");
			AddMimeType("texinfo","application/x-texinfo");
			AddMimeType("tif","image/tiff");
			AddMimeType("tiff","image/tiff");
			AddMimeType("tr","application/x-troff");
			AddMimeType("tsv","text/tab-separated-values");
			AddMimeType("txt","text/plain");
			AddMimeType("ustar","application/x-ustar");
			AddMimeType("vcd","application/x-cdlink");
			AddMimeType("vrml","model/vrml");
			AddMimeType("vxml","application/voicexml+xml");
			AddMimeType("wav","audio/x-wav");
			AddMimeType("wbmp","image/vnd.wap.wbmp");
			AddMimeType("wbmxl","application/vnd.wap.wbxml");
			AddMimeType("wml","text/vnd.wap.wml");
			AddMimeType("wmlc","application/vnd.wap.wmlc");
			AddMimeType("wmls","text/vnd.wap.wmlscript");
			AddMimeType("wmlsc","application/vnd.wap.wmlscriptc");
			AddMimeType("wrl","model/vrml");
			AddMimeType("xbm","image/x-xbitmap");
			AddMimeType("xht","application/xhtml+xml");
			AddMimeType("xhtml","application/xhtml+xml");
			AddMimeType("xls","application/vnd.ms-excel");
			AddMimeType("xml","application/xml");
			AddMimeType("xpm","image/x-xpixmap");
			AddMimeType("xsl","application/xml");
			AddMimeType("xslt","application/xslt+xml");
			AddMimeType("xul","application/vnd.mozilla.xul+xml");
			AddMimeType("xwd","image/x-xwindowdump");
			AddMimeType("xyz","chemical/x-xyz");
			AddMimeType("zip","application/zip");
			AddMimeType("323","text/h323");
			AddMimeType("act","text/xml");
			AddMimeType("actproj","text/plain");
			AddMimeType("addin","text/xml");
			AddMimeType("application","application/x-ms-application");
			AddMimeType("asax","application/xml");
			AddMimeType("ascx","application/xml");
			AddMimeType("asf","video/x-ms-asf");
			AddMimeType("ashx","application/xml");
			AddMimeType("asmx","application/xml");
			AddMimeType("aspx","application/xml");
			AddMimeType("asx","video/x-ms-asf");
			AddMimeType("cat","application/vnd.ms-pki.seccat");
			AddMimeType("cd","text/plain");
			AddMimeType("cer","application/x-x509-ca-cert");
			AddMimeType("config","application/xml");
			AddMimeType("crl","application/pkix-crl");
			AddMimeType("crt","application/x-x509-ca-cert");
			AddMimeType("cs","text/plain");
			AddMimeType("csdproj","text/plain");
			AddMimeType("csproj","text/plain");
			AddMimeType("datasource","application/xml");
			AddMimeType("dbs","text/plain");
			AddMimeType("der","application/x-x509-ca-cert");
			AddMimeType("dib","image/bmp");
			AddMimeType("eml","message/rfc822");
			AddMimeType("eta","application/earthviewer");
			AddMimeType("etp","text/plain");
			AddMimeType("ext","text/plain");
			AddMimeType("fif","application/fractals");
			AddMimeType("fky","text/plain");
			AddMimeType("gz","application/x-gzip");
			AddMimeType("hta","application/hta");
			AddMimeType("htc","text/x-component");
			AddMimeType("htt","text/webviewhtml");
			AddMimeType("hxa","application/xml");
			AddMimeType("hxc","application/xml");
			AddMimeType("hxd","application/octet-stream");
			AddMimeType("hxe","application/xml");
			AddMimeType("hxf","application/xml");
			AddMimeType("hxh","application/octet-stream");
			AddMimeType("hxi","application/octet-stream");
			AddMimeType("hxk","application/xml");
			AddMimeType("hxq","application/octet-stream");
			AddMimeType("hxr","application/octet-stream");
			AddMimeType("hxs","application/octet-stream");
			AddMimeType("hxt","application/xml");
			AddMimeType("hxv","application/xml");
			AddMimeType("hxw","application/octet-stream");
			AddMimeType("iii","application/x-iphone");
			AddMimeType("ins","application/x-internet-signup");
			AddMimeType("isp","application/x-internet-signup");
			AddMimeType("jfif","image/jpeg");
			AddMimeType("kci","text/plain");
			AddMimeType("kml","application/vnd.google-earth.kml+xml");
			AddMimeType("kmz","application/vnd.google-earth.kmz");
			AddMimeType("lgn","text/plain");
			AddMimeType("m1v","video/mpeg");
			AddMimeType("master","application/xml");
			AddMimeType("mfp","application/x-shockwave-flash");
			AddMimeType("mht","message/rfc822");
			AddMimeType("mhtml","message/rfc822");
			AddMimeType("mp2v","video/mpeg");
			AddMimeType("mpa","video/mpeg");
			AddMimeType("mpv2","video/mpeg");
			AddMimeType("nmw","application/nmwb");
			AddMimeType("nws","message/rfc822");
			AddMimeType("p10","application/pkcs10");
			AddMimeType("p12","application/x-pkcs12");
			AddMimeType("p7b","application/x-pkcs7-certificates");
			AddMimeType("p7c","application/pkcs7-mime");
			AddMimeType("p7m","application/pkcs7-mime");
			AddMimeType("p7r","application/x-pkcs7-certreqresp");
			AddMimeType("p7s","application/pkcs7-signature");
			AddMimeType("pfx","application/x-pkcs12");
			AddMimeType("pko","application/vnd.ms-pki.pko");
			AddMimeType("prc","text/plain");
			AddMimeType("prf","application/pics-rules");
			AddMimeType("rat","application/rat-file");
			AddMimeType("rc","text/plain");
			AddMimeType("rc2","text/plain");
			AddMimeType("rct","text/plain");
			AddMimeType("rdlc","application/xml");
			AddMimeType("resx","application/xml");
			AddMimeType("rmi","audio/mid");
			AddMimeType("rms","application/vnd.rn-realmedia-secure");
			AddMimeType("rmvb","application/vnd.rn-realmedia-vbr");
			AddMimeType("rp","image/vnd.rn-realpix");
			AddMimeType("rpm","audio/x-pn-realaudio-plugin");
			AddMimeType("rt","text/vnd.rn-realtext");
			AddMimeType("rul","text/plain");
			AddMimeType("rv","video/vnd.rn-realvideo");
			AddMimeType("sct","text/scriptlet");
			AddMimeType("settings","application/xml");
			AddMimeType("sitemap","application/xml");
			AddMimeType("skin","application/xml");
			AddMimeType("sln","text/plain");
			AddMimeType("snippet","application/xml");
			AddMimeType("sol","text/plain");
			AddMimeType("sor","text/plain");
			AddMimeType("spc","application/x-pkcs7-certificates");
			AddMimeType("sql","text/plain");
			AddMimeType("sst","application/vnd.ms-pki.certstore");
			AddMimeType("stl","application/vnd.ms-pki.stl");
			AddMimeType("tab","text/plain");
			AddMimeType("tdl","text/xml");
			AddMimeType("tgz","application/x-compressed");
			AddMimeType("torrent","application/x-bittorrent");
			AddMimeType("trg","text/plain");
			AddMimeType("udf","text/plain");
			AddMimeType("udt","text/plain");
			AddMimeType("uls","text/iuls");
			AddMimeType("user","text/plain");
			AddMimeType("usr","text/plain");
			AddMimeType("vb","text/plain");
			AddMimeType("vbdproj","text/plain");
			AddMimeType("vbproj","text/plain");
			AddMimeType("vcf","text/x-vcard");
			AddMimeType("vddproj","text/plain");
			AddMimeType("vdp","text/plain");
			AddMimeType("vdproj","text/plain");
			AddMimeType("viw","text/plain");
			AddMimeType("vscontent","application/xml");
			AddMimeType("vsi","application/ms-vsi");
			AddMimeType("vspolicy","application/xml");
			AddMimeType("vspolicydef","application/xml");
			AddMimeType("vspscc","text/plain");
			AddMimeType("vsscc","text/plain");
			AddMimeType("vssettings","text/xml");
			AddMimeType("vssscc","text/plain");
			AddMimeType("vstemplate","text/xml");
			AddMimeType("wax","audio/x-ms-wax");
			AddMimeType("wm","video/x-ms-wm");
			AddMimeType("wma","audio/x-ms-wma");
			AddMimeType("wmd","application/x-ms-wmd");
			AddMimeType("wmv","video/x-ms-wmv");
			AddMimeType("wmx","video/x-ms-wmx");
			AddMimeType("wmz","application/x-ms-wmz");
			AddMimeType("wpl","application/vnd.ms-wpl");
			AddMimeType("wsc","text/scriptlet");
			AddMimeType("wsdl","application/xml");
			AddMimeType("wvx","video/x-ms-wvx");
			AddMimeType("xdr","application/xml");
			AddMimeType("xhash","application/x-BaiduHashFile");
			AddMimeType("xmta","application/xml");
			AddMimeType("xsc","application/xml");
			AddMimeType("xsd","application/xml");
			AddMimeType("xss","application/xml");
			AddMimeType("z","application/x-compress");
		}
		#endregion
	}
	#endregion

	#region UploaderEventArgs
	/// <summary>
	/// Event data for one upload. The Guid is fixed at construction, while the name and size come
	/// from the caller or from the uploader's provider, and every file operation goes through
	/// GetUploaderProvider.
	/// </summary>
	public class UploaderEventArgs
	{
		private UploaderBase _uploader;
		private string _filename;
		private Guid _innerguid;
		private string _clientData;
		/// <summary>
		/// -1 marks the size as not yet known. FileSize then asks the provider once and caches the
		/// answer.
		/// </summary>
		private int _filesize =-1;

		/// <summary>
		/// Fills the name and size from the provider's GetInfo. Its return value is not checked, so
		/// for a missing upload both fields hold whatever GetInfo wrote to its out values.
		/// </summary>
		public UploaderEventArgs(UploaderBase uploader,Guid guid)
		{
			if(uploader==null)
			{
				throw new ArgumentNullException("uploader");
			}
			this._uploader = uploader;
			this._innerguid=guid;
			bool ispost;
			uploader.GetUploaderProvider().GetInfo(guid,out _filename,out _filesize,out ispost);
		}

		/// <summary>
		/// Leaves _filesize at -1, so the first read of FileSize fetches it from the provider.
		/// </summary>
		public UploaderEventArgs(
			UploaderBase uploader,
			Guid guid,
			string filename)
		{
			if(uploader==null)
			{
				throw new ArgumentNullException("uploader");
			}
			if(filename==null)
			{
				throw new ArgumentNullException("filename");
			}
			this._uploader = uploader;
			this._filename=filename;
			this._innerguid=guid;
		}

		/// <summary>
		/// Takes the size as given. A caller that passes -1 still gets a provider lookup on the
		/// first read of FileSize.
		/// </summary>
		public UploaderEventArgs(
			UploaderBase uploader,
			Guid guid,
			string filename,
			int filesize)
		{
			if(uploader==null)
			{
				throw new ArgumentNullException("uploader");
			}
			if(filename==null)
			{
				throw new ArgumentNullException("filename");
			}
			this._uploader = uploader;
			this._filename=filename;
			this._filesize=filesize;
			this._innerguid=guid;
		}

		/// <summary>
		/// Gets or sets the client data. 
		/// </summary>
		public string ClientData
		{
			get
			{
				// A null value is reported as an empty string, so handlers never see null.
				if(_clientData!=null)
				{
					return _clientData;
				}
				return "";
			}
			set
			{
				_clientData=value;
			}
		}

		/// <summary>
		/// Gets the filename the client uploaded.
		/// The filename is only used for display purpose! The filename can not be used to 
		/// access files uploaded by the client. Use FileGuid instead.
		/// </summary>
		public string FileName 
		{
			get 
			{
				return this._filename;
			}
		}

		/// <summary>
		/// Gets the GUID of the uploaded file.
		/// </summary>
		public Guid FileGuid 
		{
			get 
			{
				return this._innerguid;
			}
		}


		/// <summary>
		/// Gets the size of this file.
		/// </summary>
		public int FileSize
		{
			get
			{
				// After a successful lookup the value is cached, so later reads make no provider
				// call.
				if(_filesize==-1)
				{
					_filesize=_uploader.GetUploaderProvider().GetSize(this.FileGuid);
				}
				return _filesize;
			}
		}

		/// <summary>
		/// Kept as a no-op. Persisting happens through PersistFile.
		/// </summary>
		[Obsolete("This property is not used any more. A file should be marked as persisted after validation.",false)]
		public void Persist()
		{
		}

		internal void PersistFile()
		{
			// Delegates to the provider. ValidatePersisted can then confirm the flag through
			// GetInfo.
			_uploader.GetUploaderProvider().Persist(FileGuid);
		}

		internal void ValidatePersisted()
		{
			// These locals shadow the fields of the same names, so the check leaves the stored
			// name and size unchanged.
			string _filename;
			int _filesize;
			bool _ispost;
			if(!_uploader.GetUploaderProvider().GetInfo(FileGuid,out _filename,out _filesize,out _ispost))
			{
				throw new Exception("File not exists");
			}
			// Throws when the provider reports the upload as not persisted, after the existence
			// check has passed.
			if(!_ispost)
			{
				throw new Exception("Invalid persist status!");
			}
		}

		/// <summary>
		/// Gets whether the UploaderProvider support FS (file system)
		/// </summary>
		public bool ProviderSupportFS
		{
			get
			{
				return _uploader.GetUploaderProvider().SupportFS;
			}
		}


		/// <summary>
		/// Gets the filename on the file system.
		/// </summary>
		public string GetTempFilePath()
		{
			UploaderProvider provider=_uploader.GetUploaderProvider();
			// Throws instead of returning a path when the provider keeps data outside the file
			// system.
			if(!provider.SupportFS)
			{
				throw new Exception("UploaderProvider does not support file system.");
			}
			return provider.GetFSPath(this.FileGuid);
		}

		/// <summary>
		/// Deletes the file.
		/// </summary>
		public void Delete()
		{
			_uploader.GetUploaderProvider().Delete(this.FileGuid);
		}

		/// <summary>
		/// Moves the file to a new location, using the guiven filename.
		/// </summary>
		public void MoveTo(string newpath)
		{
			if(newpath==null) throw new ArgumentNullException("newpath");
			// The path is resolved with UploaderUtilities.GetFullPath before the provider's
			// MoveTo. A non-FS provider copies the upload and then deletes it, while an FS
			// provider uses File.Move, which throws if the target already exists.
			newpath=UploaderUtilities.GetFullPath(newpath);
			_uploader.GetUploaderProvider().MoveTo(this.FileGuid,newpath);
		}

		/// <summary>
		/// Copies the file to a new location, using the guiven filename.
		/// </summary>
		public void CopyTo(string newpath)
		{
			if(newpath==null) throw new ArgumentNullException("newpath");
			// In both provider branches an existing file at the target path is overwritten.
			newpath=UploaderUtilities.GetFullPath(newpath);
			_uploader.GetUploaderProvider().CopyTo(this.FileGuid,newpath);
		}

		/// <summary>
		/// Opens a stream for read.
		/// </summary>
		public Stream OpenStream()
		{
			// The caller owns the returned stream and must dispose it.
			return _uploader.GetUploaderProvider().OpenStream(this.FileGuid);
		}
	}
	#endregion
}
