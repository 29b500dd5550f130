/*
 * Builds the markup for an upload widget and handles the upload POSTs that the widget sends.
 * Settings live as strings in an attribute table, next to a second table of advanced options.
 * Render writes every non-null entry as an attribute of an img element, along with a token that
 * holds the resolved temp folder. On the server side, PreProcessRequest must be called once before
 * anything else. It sorts the POST by its query values, stores or finds the file through a lazily
 * created UploaderProvider, and checks it; after that IsValidationRequest, GetValidatingFile and
 * the WriteValidation replies can be used. MvcUploadFile wraps one stored file and sends its
 * delete, move, copy and stream calls back to that provider.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GartaTra
{
    /// <summary>
    /// Lives for one request; Dispose releases the provider, and any later call to
    /// GetUploaderProvider throws ObjectDisposedException.
    /// </summary>
    public class MvcUploader : IAjaxUploader, IDisposable
    {


        /// <summary>
        /// Last-resort folder in ResolveTempDirectory, used when neither configuration nor the
        /// system temp folders supply one.
        /// </summary>
        const string DEFAULT_TEMP_DIR = "~/UploaderTemp";

        private HttpContext _Context;
        public HttpContext Context
        {
            get
            {
                return _Context;
            }
        }


        /// <summary>
        /// Holds most settings as strings keyed by their client-side attribute name. Render writes
        /// every non-null entry as an attribute, so some keys differ from their property names
        /// (ProgressPanelWidth is stored as PanelWidth).
        /// </summary>
        Hashtable _Attributes = new Hashtable();

        string _Name = "AjaxUploaderFiles";

        /// <summary>
        /// Rendered with an AdvancedOption prefix on each key; the enum overloads key entries by
        /// the enum member's name.
        /// </summary>
        Hashtable _AdvancedOptions = new Hashtable();

        string _TempDirectory = DEFAULT_TEMP_DIR;

        MvcUploaderScriptSource _ScriptSource;

        /// <summary>
        /// Set by the TempDirectory setter even when the same value is assigned again; once it is
        /// set, ResolveTempDirectory no longer tries the system temp folders.
        /// </summary>
        bool _TempDirectoryChanged = false;

        bool _AutoUseSystemTempFolder = true;
        

        System.Text.RegularExpressions.Regex _RegExp;
        

        internal bool disposed = false;

        /// <summary>
        /// Created by the first GetUploaderProvider call and reused by every later call in this
        /// request, including those made through MvcUploadFile.
        /// </summary>
        UploaderProvider _UploaderProvider = null;

        /// <summary>
        /// Blocks a second PreProcessRequest call and lets the members that call
        /// ValidateCurrentRequest through.
        /// </summary>
        bool _PreProcessRequestHaveCalled = false;

        /// <summary>
        /// A POST that passes the query checks in PreProcessRequest is either a normal upload
        /// (_Addon=upload) or a validation; the validation is also regular when _Addon is empty.
        /// </summary>
        bool _IsValidationRequest = false;

        bool _IsNormalUploadRequest = false;

        bool _IsRegularRequest = false;

        bool _EnableMimetypeChecking = true;
        /// <summary>
        /// Key of the file in the provider: a fresh GUID for a regular post, the parsed _AddonGuid
        /// query value for the other kinds, and Guid.Empty when the request was not recognized.
        /// </summary>
        Guid _CurrentFileGuid;

        #region "Complex Properties"

        /// <summary>
        /// Seeds the attribute table with defaults, which the UploadType and ProgressBarStyle
        /// getters need because they call Enum.Parse with no null check. ApplyAppPathModifier adds
        /// any cookieless session id to the resource handler path.
        /// </summary>
        public MvcUploader(HttpContext context)
        {

            if (context == null)
                throw new ArgumentNullException("context");

            this._Context = context;

            string res = UploaderConfig.GetResourceHandler(this.Context);
            res = this.Context.Response.ApplyAppPathModifier(res);

            this.Name = "AjaxUploaderFiles";

            this.SetAttribute("ResourceHandler", res);
            this.SetAttribute("ShowQueueTable", "1");
            this.SetAttribute("ShowProgressBar", "1");
            this.SetAttribute("ShowProgressInfo", "1");
            this.SetAttribute("UploadType", "Auto");
            this.SetAttribute("BarHeight", "20");
            this.SetAttribute("PanelWidth", "360");
            this.SetAttribute("InfoStyle", "padding-left:3px;font:normal 12px Tahoma;");
            this.SetAttribute("BarStyle", "Continuous");            

            this.SetAttribute("InserText", "Upload a file");
            this.SetAttribute("CancelAllMsg", "Cancel all Uploads");
            this.SetAttribute("CancelUploadMsg", "Cancel upload");
            // Not formatted on the server; the template is rendered with its {0}, {1} and {2}
            // placeholders intact.
            this.SetAttribute("FileTooLargeMsg", "{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.");
            this.SetAttribute("MaxFilesLimitMsg", "The maximum number of files allowed to be uploaded is set to {0}.");
            this.SetAttribute("WindowsDialogLimitMsg", "Unable to select so many files at once. The total file name length cannot exceed 32kb.");
            this.SetAttribute("UploadingMsg", "Uploading..");
 
        }

        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        /// <summary>
        /// Shares the backing field with Name; the false argument makes using it a compiler warning
        /// rather than an error.
        /// </summary>
        [Obsolete("Do not use .FormName , use .Name .",false)]
        public string FormName
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        /// <summary>
        /// Returns null for an unknown key because indexing a Hashtable does not throw; several
        /// getters use that null to pick a default.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string GetAttribute(string name)
        {
            return (string)_Attributes[name];
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetAttribute(string name, string value)
        {
            _Attributes[name] = value;
        }

        /// <summary>
        /// String-keyed form for derived classes. It shares the table with the enum overloads, so
        /// the string "X" and the enum member X refer to the same entry.
        /// </summary>
        protected void SetAdvancedOption(string name, string value)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            _AdvancedOptions[name] = value;
        }

        protected string GetAdvancedOption(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            return _AdvancedOptions[name] as string;
        }

        /// <summary>
        /// The enum member's name becomes the key, and Render later writes it as AdvancedOption
        /// followed by that name.
        /// </summary>
        public void SetAdvancedOption(UploaderAdvancedOption name, string value)
        {
            _AdvancedOptions[name.ToString()] = value;
        }
        public string GetAdvancedOption(UploaderAdvancedOption name)
        {
            return _AdvancedOptions[name.ToString()] as string;
        }

        public string UploadUrl
        {
            get
            {
                return this.GetAttribute("UploadUrl");
            }
            set
            {
                this.SetAttribute("UploadUrl", value);
            }
        }

        public string PostBackEventReference
        {
            get
            {
                return GetAttribute("PostBackEventReference");
            }
            set
            {
                SetAttribute("PostBackEventReference", value);
            }
        }

        public string ResourceHandler
        {
            get
            {
                return this.GetAttribute("ResourceHandler");
            }
            set
            {
                SetAttribute("ResourceHandler", value);
            }
        }



        public string TempDirectory
        {
            get
            {
                return _TempDirectory;
            }
            set
            {
                // The flag is raised even if the value equals the default, which still turns off
                // the system-folder fallback.
                _TempDirectory = value;
                _TempDirectoryChanged = true;
            }
        }
        /// <summary>
        /// Read only by ResolveTempDirectory; setting it to false makes TempDirectory the only
        /// fallback after configuration.
        /// </summary>
        public bool AutoUseSystemTempFolder
        {
            get
            {
                return _AutoUseSystemTempFolder;
            }
            set
            {
                _AutoUseSystemTempFolder = value;
            }
        }


        /// <summary>
        /// Check whether the folder is ok to be the temp directory
        /// </summary>
        private bool CheckTempDirectory(string tempDir)
        {
            // Virtual paths such as the default ~/UploaderTemp are mapped under the application
            // root before the existence and write checks.
            if (!UploadHelper.IsPhysicalPath(tempDir))
            {
                tempDir = this.Context.Server.MapPath(tempDir);
            }

            //check the existance
            if (!System.IO.Directory.Exists(tempDir))
            {
                // Any failure to create the folder counts as unusable and returns false instead of
                // propagating.
                try
                {
                    System.IO.Directory.CreateDirectory(tempDir);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            //check the write permission
            if (!UploadHelper.CheckWritePermission(tempDir))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Chooses the temp folder in priority order. First comes a configured folder, which must
        /// pass the check or this throws. Next, only while AutoUseSystemTempFolder is on and
        /// TempDirectory was never assigned, come an AjaxUploaderTemp subfolder of the system temp
        /// path and then one under WINDIR\TEMP. Last comes TempDirectory. Security exceptions from
        /// the system probes are swallowed so that the next choice is tried.
        /// </summary>
        internal string ResolveTempDirectory()
        {
            // The result is discarded; the call creates the provider up front and throws
            // ObjectDisposedException once this uploader is disposed.
            this.GetUploaderProvider();
            string path = UploaderConfig.GetTempDirectoryFromSetting();
            if (!UploadHelper.IsNullOrEmpty(path))
            {
                if (CheckTempDirectory(path))
                {
                    return path;
                }
                // A configured folder that fails the check is an error rather than a cue to fall
                // back.
                throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
            }


            if (this.AutoUseSystemTempFolder && !this._TempDirectoryChanged)
            {
                string dir;
                try
                {
                    //use temp folder in system temp
                    dir = Path.Combine(Path.GetTempPath(), "AjaxUploaderTemp");
                    if (CheckTempDirectory(dir))
                        return dir;
                }
                catch (System.Security.SecurityException)
                {

                }
                try
                {
                    //use temp folder in system directory 
                    string winDir = null;
                    // Reading the environment may be denied; any failure leaves winDir null and
                    // skips this choice.
                    try
                    {
                        winDir = System.Environment.GetEnvironmentVariable("WINDIR");
                    }
                    catch { }
                    if (winDir != null)
                    {
                        dir = Path.Combine(winDir, "TEMP\\AjaxUploaderTemp");
                        if (CheckTempDirectory(dir))
                            return dir;
                    }

                }
                catch (System.Security.SecurityException)
                {
                }

            }
            // Reached when the system folders are switched off, were bypassed by assigning
            // TempDirectory, or both failed their checks.
            path = this.TempDirectory;
            if (CheckTempDirectory(path))
            {
                return path;
            }

            throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
        }






        /// <summary>
        /// Stored as a string and read back as -1 when never set. ValidateFileClientSide treats any
        /// value of 0 or less as no size limit.
        /// </summary>
        public int MaxSizeKB
        {
            get
            {
                string v = this.GetAttribute("MaxSizeKB");
                if (v != null)
                {
                    return int.Parse(v);
                }
                return -1;
            }
            set
            {
                this.SetAttribute("MaxSizeKB", value.ToString());
            }
        }

        /// <summary>
        /// The pattern is trimmed and compiled at once, so an invalid pattern throws
        /// ArgumentException on assignment rather than during validation. A blank pattern clears
        /// the compiled regex, but the trimmed, possibly empty string is still stored and rendered.
        /// </summary>
        public string AllowedFileRegExp
        {
            get
            {
                return this.GetAttribute("FileRegExp");
            }
            set
            {
                if (value != null)
                    value = value.Trim();

                if (!UploadHelper.IsNullOrEmpty(value))
                {
                    this._RegExp = new System.Text.RegularExpressions.Regex(value, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    this._RegExp.ToString();
                }
                else
                {
                    this._RegExp = null;
                }

                this.SetAttribute("FileRegExp", value);
            }
        }

        /// <summary>
        /// Turns a free-form list into lowercase, comma-separated bare extensions. Example: "
        /// *.JPG; .png|gif" loses spaces, tabs, asterisks and dots to become "JPG;png|gif", splits
        /// into JPG, png and gif, and is stored as "jpg,png,gif". Null or empty is stored
        /// unchanged.
        /// </summary>
        public string AllowedFileExtensions
        {
            get
            {
                return this.GetAttribute("Extensions");
            }
            set
            {
                if (UploadHelper.IsNullOrEmpty(value))
                {
                    SetAttribute("Extensions", value);
                    return;
                }
                value = value.Replace(" ", "").Replace("\t", "").Replace("*", "").Replace(".", "");

                // Doubled or trailing separators yield empty pieces, which the loop skips so that
                // no stray commas are stored.
                string[] ss = value.Split(',', ';', '|');
                StringBuilder sb = new StringBuilder();
                foreach (string s in ss)
                {
                    if (s.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append(",");
                        sb.Append(s.ToLower());
                    }
                }

                SetAttribute("Extensions", sb.ToString());

            }
        }
        /// <summary>
        /// Kept in a field rather than the attribute table, so it is never rendered and reaches
        /// validation only through CreateValidateOption.
        /// </summary>
        public bool EnableMimetypeChecking
        {
            get
            {
                return _EnableMimetypeChecking;
            }
            set
            {
                this._EnableMimetypeChecking = value;
            }
        }
        /// <summary>
        /// Splits and lowercases like the extension setter but strips nothing. "image/JPEG,
        /// text/plain" is stored as "image/jpeg, text/plain", keeping the space after the comma.
        /// </summary>
        public string AllowedFileMimeTypes
        {
            get
            {
                return this.GetAttribute("MimeTypes");
            }
            set
            {
                if (UploadHelper.IsNullOrEmpty(value))
                {
                    SetAttribute("MimeTypes", value);
                    return;
                }
                string[] ss = value.Split(',', ';', '|');
                StringBuilder sb = new StringBuilder();
                foreach (string s in ss)
                {
                    if (s.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append(",");
                        sb.Append(s.ToLower());
                    }
                }

                SetAttribute("MimeTypes", sb.ToString());
            }
        }


        public string ButtonOnClickScript
        {
            get
            {
                return GetAttribute("ButtonOnClickScript");
            }
            set
            {
                SetAttribute("ButtonOnClickScript", value);
            }
        }

        public string CancelAllMsg
        {
            get
            {
                return GetAttribute("CancelAllMsg");
            }
            set
            {
                SetAttribute("CancelAllMsg", value);
            }
        }

        public string CancelUploadMsg
        {
            get
            {
                return GetAttribute("CancelUploadMsg");
            }
            set
            {
                SetAttribute("CancelUploadMsg", value);
            }
        }

        public string UploadProcessingMsg
        {
            get
            {
                return GetAttribute("UploadProcessingMsg");
            }
            set
            {
                SetAttribute("UploadProcessingMsg", value);
            }
        }

        public string FileTooLargeMsg
        {
            get
            {
                return GetAttribute("FileTooLargeMsg");
            }
            set
            {
                SetAttribute("FileTooLargeMsg", value);
            }
        }




        public string MaxFilesLimitMsg
        {
            get
            {
                return GetAttribute("MaxFilesLimitMsg");
            }
            set
            {
                SetAttribute("MaxFilesLimitMsg", value);
            }
        }

        public string WindowsDialogLimitMsg
        {
            get
            {
                return GetAttribute("WindowsDialogLimitMsg");
            }
            set
            {
                SetAttribute("WindowsDialogLimitMsg", value);
            }
        }

        public string FileTypeNotSupportMsg
        {
            get
            {
                return GetAttribute("FileTypeNotSupportMsg");
            }
            set
            {
                SetAttribute("FileTypeNotSupportMsg", value);
            }
        }

        public string UploadingMsg
        {
            get
            {
                return GetAttribute("UploadingMsg");
            }
            set
            {
                SetAttribute("UploadingMsg", value);
            }
        }

        public string FlashWarningImage
        {
            get
            {
                return GetAttribute("FlashWarningImage");
            }
            set
            {
                SetAttribute("FlashWarningImage", value);
            }
        }
        public string FlashUploadPage
        {
            get
            {
                return GetAttribute("FlashUploadPage");
            }
            set
            {
                SetAttribute("FlashUploadPage", value);
            }
        }

        public string DialogFilter
        {
            get
            {
                return GetAttribute("DialogFilter");
            }
            set
            {
                SetAttribute("DialogFilter", value);
            }
        }
        public string DialogAccept
        {
            get
            {
                return GetAttribute("DialogAccept");
            }
            set
            {
                SetAttribute("DialogAccept", value);
            }
        }   
        public string ProgressTextTemplate
        {
            get
            {
                return GetAttribute("ProgressTextTemplate");
            }
            set
            {
               SetAttribute("ProgressTextTemplate", value);
            }
        }     

        /// <summary>
        /// Booleans are stored as "1" or "0"; a missing key reads back as false because null never
        /// equals "1".
        /// </summary>
        public bool ShowQueueTable
        {
            get
            {
                return GetAttribute("ShowQueueTable") == "1";
            }
            set
            {
                SetAttribute("ShowQueueTable", value ? "1" : "0");
            }
        }

        public bool ShowProgressBar
        {
            get
            {
                return GetAttribute("ShowProgressBar") == "1";
            }
            set
            {
                SetAttribute("ShowProgressBar", (value ? "1" : "0"));
            }
        }

        public bool ShowProgressInfo
        {
            get
            {
                return GetAttribute("ShowProgressInfo") == "1";
            }
            set
            {
                SetAttribute("ShowProgressInfo", (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// Returns Auto when unset; a stored string that names no member makes Enum.Parse throw.
        /// </summary>
        public UploadCursor UploadCursor
        {
            get
            {
                object o = GetAttribute("UploadCursor");
                if (o != null)
                    return (UploadCursor)Enum.Parse(typeof(UploadCursor), (string)o);
                return UploadCursor.Auto;
            }
            set
            {
                this.SetAttribute("UploadCursor", value.ToString());
            }
        }

        public UploadType UploadType
        {
            get
            {
                // Relies on the "Auto" value seeded by the constructor, since Enum.Parse throws on
                // null.
                return (UploadType)Enum.Parse(typeof(UploadType), GetAttribute("UploadType"));
            }
            set
            {
                SetAttribute("UploadType", value.ToString());
            }
        }

        public string UploadTypePriority
        {
            get
            {
                return GetAttribute("UploadTypePriority");
            }
            set
            {
                SetAttribute("UploadTypePriority", value);
            }
        }


        public bool ManualStartUpload
        {
            get
            {
                return GetAttribute("ManualStartUpload") == "1";
            }
            set
            {
                SetAttribute("ManualStartUpload", value ? "1" : "0");
            }
        }

        public bool ShowFrameBrowseButton
        {
            get
            {
                return GetAttribute("ShowFrameBrowseButton") =="1";
            }
            set
            {
               SetAttribute("ShowFrameBrowseButton", value ? "1" : "0");
            }
        }

        public bool MultipleFilesUpload
        {
            get
            {
                return GetAttribute("MultipleFilesUpload") == "1";
            }
            set
            {
                SetAttribute("MultipleFilesUpload", value ? "1" : "0");
            }
        }



        /// <summary>
        /// Reads back as -1 when never set; any stored value must be an integer string or int.Parse
        /// throws.
        /// </summary>
        public int MaxFilesLimit
        {
            get
            {
                string val = GetAttribute("MaxFilesLimit");
                if (val == null)
                    return -1;
                return int.Parse(val);
            }
            set
            {
               SetAttribute("MaxFilesLimit", value.ToString());
            }
        }

        /// <summary>
        /// Reads back as 2 when never set.
        /// </summary>
        public int NumFilesShowCancelAll
        {
            get
            {
                string val = GetAttribute("NumFilesShowCancelAll");
                if (val == null)
                    return 2;
                return int.Parse(val);
            }
            set
            {
                SetAttribute("NumFilesShowCancelAll", value.ToString());
            }
        }

        /// <summary>
        /// The 360 fallback matches the constructor's PanelWidth default and applies only if the
        /// key is missing.
        /// </summary>
        public int ProgressPanelWidth
        {
            get
            {
                string w = GetAttribute("PanelWidth");
                if (w == null)
                    return 360;
                return int.Parse(w);
            }
            set
            {
                SetAttribute("PanelWidth", value.ToString());
            }
        }

        public int ProgressBarHeight
        {
            get
            {
                string w = GetAttribute("BarHeight");
                if (w == null)
                    return 20;
                return int.Parse(w);
            }
            set
            {
                SetAttribute("BarHeight", value.ToString());
            }
        }








        public string ProgressInfoStyle
        {
            get
            {
                return GetAttribute("InfoStyle");
            }
            set
            {
                SetAttribute("InfoStyle", value);
            }
        }




        public ProgressBarType ProgressBarStyle
        {
            get
            {
                // Parses the BarStyle key, which the constructor seeds with "Continuous".
                return (ProgressBarType)Enum.Parse(typeof(ProgressBarType), GetAttribute("BarStyle"));
            }
            set
            {
                SetAttribute("BarStyle", value.ToString());
            }
        }

        public string ProgressBarBackgroundImage
        {
            get
            {
                return GetAttribute("BgImage");
            }
            set
            {
                SetAttribute("BgImage", value);

            }
        }

        public string ProgressBarColor
        {
            get
            {
                return this.GetAttribute("ProgressBarColor");
            }
            set
            {
                this.SetAttribute("ProgressBarColor", value);
            }
        }

        public string ProgressBarBorderStyle
        {
            get
            {
                return GetAttribute("BorderStyle");
            }
            set
            {
                this.SetAttribute("BorderStyle", value);
            }
        }

        public string ProgressPicture
        {
            get
            {
                return GetAttribute("ProgressPicture");
            }
            set
            {
                this.SetAttribute("ProgressPicture", value);
            }
        }




        public string InsertText
        {
            get
            {
                return this.GetAttribute("InsertText");
            }
            set
            {
                this.SetAttribute("InsertText", value);
            }
        }

        public string InputboxCSSText
        {
            get
            {
                return GetAttribute("InputboxCSSText");
            }
            set
            {
                SetAttribute("InputboxCSSText", value);
            }
        }

        public string InsertButtonID
        {
            get
            {
                return this.GetAttribute("InsertButtonID");
            }
            set
            {
                this.SetAttribute("InsertButtonID", value);
            }
        }
        public string CancelButtonID
        {
            get
            {
                return this.GetAttribute("CancelButtonID");
            }
            set
            {
                this.SetAttribute("CancelButtonID", value);
            }
        }

        public string ProgressTextID
        {
            get
            {
                return this.GetAttribute("ProgressTextID");
            }
            set
            {
                this.SetAttribute("ProgressTextID", value);
            }
        }
        public string ProgressCtrlID
        {
            get
            {
                return this.GetAttribute("ProgressCtrlID");
            }
            set
            {
                this.SetAttribute("ProgressCtrlID", value);
            }
        }

        public string QueuePanelID
        {
            get
            {
                return this.GetAttribute("QueuePanelID");
            }
            set
            {
                this.SetAttribute("QueuePanelID", value);
            }
        }

        public string DropZoneID
        {
            get
            {
                return this.GetAttribute("DropZoneID");
            }
            set
            {
                this.SetAttribute("DropZoneID", value);
            }
        }



        /// <summary>
        /// Only LoadFromResourceHandler makes Render emit a script tag. For any other value, the
        /// image's onload code fetches the script itself when the initializer is not yet defined.
        /// </summary>
        public MvcUploaderScriptSource ScriptSource
        {
            set
            {
                this._ScriptSource = value;
            }
            get
            {
                return this._ScriptSource;
            }
        }

        #endregion

        #region "Render functions"

        /// <summary>
        /// Hides the loader image before initializing it. The &amp;quot; entities are needed
        /// because the result goes into a single-quoted attribute as written.
        /// </summary>
        private string GetImageOnLoadScript()
        {
            string on_load = "this.style.display=&quot;none&quot; ; ";
            on_load += GetAjaxUploaderInitializeScript();
            return on_load;
        }

        /// <summary>
        /// The returned text is already attribute-encoded, so callers place it between single
        /// quotes without encoding it again.
        /// </summary>
        private string GetAjaxUploaderInitializeScript()
        {
            string scriptUrl = this.ResourceHandler + "?type=script&amp;_ver=" ;
            // If the initializer is not loaded yet, the script is fetched with XMLHttpRequest and
            // evaluated, then the image is initialized by id. After HTML encoding, single quotes
            // still have to become &#39; because the attribute value is delimited by '.
            return HttpUtility.HtmlEncode("if(window.GartaTra_AjaxUploader_Initialize){window.GartaTra_AjaxUploader_Initialize(this.id)}else{var imgid=this.id;var xh=window.XMLHttpRequest?new XMLHttpRequest():new ActiveXObject('Microsoft.XMLHttp');xh.open('GET','" + scriptUrl + "',true);xh.onreadystatechange=function(){if(xh.readyState==4){eval(xh.responseText);GartaTra_AjaxUploader_Initialize(imgid);}};xh.send('');}").Replace("'", "&#39;");
        }      




        /// <summary>
        /// Writes, in order, an optional script tag, the shared style text, a hidden input named
        /// after Name, and an img element whose attributes carry the whole configuration. UploadUrl
        /// must be set first. Rendering also resolves the temp directory, which creates the
        /// provider and can throw the temp-folder ArgumentException.
        /// </summary>
        public void Render(TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            if (UploadHelper.IsNullOrEmpty(this.UploadUrl))
                throw new Exception("Must set the UploadUrl before Render contents");

            string res = this.ResourceHandler;


            if (this._ScriptSource == MvcUploaderScriptSource.LoadFromResourceHandler)
            {
                writer.Write("<script type='text/javascript' src='");
                // The resource URL is HTML-encoded because it sits in an attribute, and the query
                // string uses &amp; for the same reason.
                HttpUtility.HtmlEncode(res, writer);
                writer.Write("?type=script&amp;_ver='></");
                writer.Write("script>");
            }


            //Append shared css text
            writer.WriteLine(UploaderBase.SharedStyleText);

            //write image mapping
            writer.Write("<input type='hidden' id='");
            // The hidden input's id and name are both Name, the image id is Name plus _Loader, and
            // the image's UniqueID attribute is the plain Name.
            HttpUtility.HtmlEncode(this.Name, writer);
            writer.Write("' name='");
            HttpUtility.HtmlEncode(this.Name, writer);
            writer.Write("' autocomplete='off' />");

            writer.Write("<img");
            writer.Write(" id='");
            HttpUtility.HtmlEncode(this.Name, writer);
            writer.Write("_Loader'");
            writer.Write(" UniqueID='");
            HttpUtility.HtmlEncode(this.Name, writer);
            writer.Write("'");
            writer.Write(" Namespace='GartaTra' PageUpload='1'");
            writer.Write(" src='");
            HttpUtility.HtmlEncode(res, writer);
            writer.Write("?type=file&amp;file=continuous.gif'");
            writer.Write(" onload='" + GetImageOnLoadScript() + "'");
            // A failed image load still runs the onload code, so initialization does not depend on
            // the gif loading.
            writer.Write(" onerror='this.onload()'");

            // The token holds only the resolved temp folder; ToSecureToken turns it into the
            // ContextValue string.
            UploadStateToken token = new UploadStateToken();
            token.TempDirectory = ResolveTempDirectory();
            writer.Write(" ContextValue='");
            writer.Write(token.ToSecureToken());
            writer.Write("'");

            // Adds the marker whenever UploadModule.IsModuleRequest reports false for this
            // context.
            if(!UploadModule.IsModuleRequest ( this.Context))
            {
                writer.Write(" UploadModuleNotInstall='1'");
            }

            // Names are written raw and values HTML-encoded inside double quotes. Null values are
            // skipped, while empty strings still produce an empty attribute. Hashtable key order
            // is unspecified, so the attribute order can vary between runs.
            foreach (string name in _Attributes.Keys)
            {
                string value = (string)_Attributes[name];
                if (value != null)
                {
                    writer.Write(" ");
                    writer.Write(name);
                    writer.Write("=\"");
                    HttpUtility.HtmlEncode(value, writer);
                    writer.Write("\"");
                }
            }

            // A key "X" is written as AdvancedOptionX="value", after all plain attributes.
            foreach (string name in _AdvancedOptions.Keys)
            {
                string value = _AdvancedOptions[name] as string;
                if (value != null)
                {
                    writer.Write(" ");
                    writer.Write("AdvancedOption" + name);
                    writer.Write("=\"");
                    HttpUtility.HtmlEncode(value, writer);
                    writer.Write("\"");
                }
            }
            writer.Write("/>");
        }

        /// <summary>
        /// Collects the markup in a StringWriter and returns it as one string.
        /// </summary>
        public string Render()
        {
            System.IO.StringWriter writer = new System.IO.StringWriter();
            this.Render(writer);
            return writer.ToString();
        }


        #endregion

        #region IAjaxUploader Members

        /// <summary>
        /// Each call runs the full folder resolution again, including the directory creation and
        /// write checks.
        /// </summary>
        string IAjaxUploader.GetTempDirectory()
        {
            return ResolveTempDirectory();

        }

        #endregion

      
        /// <summary>
        /// Creates the provider on first use and returns the same instance afterwards. It throws
        /// once Dispose has run, which also stops any MvcUploadFile created from this uploader.
        /// </summary>
        public UploaderProvider GetUploaderProvider()
        {
            if (this.disposed)
                throw new ObjectDisposedException("MvcUploader have disposed");

            if (this._UploaderProvider == null)
            {
                this._UploaderProvider = UploaderProvider.CreateProvider(this.Context, this, true);
            }
            return this._UploaderProvider;

        }


        /// <summary>
        /// A second call only sets the flag again, because the provider reference is cleared after
        /// the first release.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
            if (this._UploaderProvider != null)
            {
                this._UploaderProvider.Dispose();
                this._UploaderProvider = null;
            }

        }


        /// <summary>
        /// A collection stored in Context.Items under this key takes the place of the real query
        /// string; otherwise Request.QueryString is used.
        /// </summary>
        private NameValueCollection QueryString
        {
            get
            {
                NameValueCollection values = (NameValueCollection)this.Context.Items["GartaTra.AjaxUploader.QueryString"];
                if (values != null)
                    return values;
                return this.Context.Request.QueryString;
            }
        }


        /// <summary>
        /// Must run exactly once before the request-state members are used. It sorts the POST,
        /// stores or finds the file, and for validation requests has the validate option check the
        /// stored data. Failures are reported to the client and end the response.
        /// ThreadAbortException is rethrown because Response.End raises it on the ASP.NET pipeline,
        /// and it must not be reported as an upload error.
        /// </summary>
        public void PreProcessRequest()
        {
            if (this._PreProcessRequestHaveCalled)
                throw new Exception("Do not call this method twice!");
            this._PreProcessRequestHaveCalled = true;
            // Anything that is not a POST carrying UseUploadModule, _Namespace=GartaTra and
            // PageUpload=1 returns with all flags false. IsValidationRequest then reports false.
            if (this.Context.Request.HttpMethod != "POST")
                return;

            if (UploadHelper.IsNullOrEmpty(QueryString["UseUploadModule"]))
                return;

            if (QueryString["_Namespace"] != "GartaTra")
                return;
            if (QueryString["PageUpload"] != "1")
                return;

            // Runs only for POSTs that passed all three query checks, before the file is handled.
            this.GetUploaderProvider().MaintainThrottled();


            // Example: _Addon=upload is a normal upload with no validation. A missing or empty
            // _Addon is a regular validation of the file in this request. Any other _Addon value
            // is a nested validation of a file stored earlier under _AddonGuid.
            if (QueryString["_Addon"] == "upload")
            {
                this._IsNormalUploadRequest = true;
            }
            else
            {
                this._IsValidationRequest = true;

                this._IsRegularRequest = UploadHelper.IsNullOrEmpty(QueryString["_Addon"]);
            }

            try
            {
                if (this._IsNormalUploadRequest)
                {
                    this.HandleAddonRequest();
                }
                else if (this._IsRegularRequest)
                {
                    this.HandleRegularRequest();
                }
                else if (this._IsValidationRequest)
                {
                    //validation from nested mode
                    this.HandleNestedRequest();
                }
                else
                {
                    throw new Exception("Unknown condition at PreProcessRequest");
                }

                // Normal uploads skip this final data check; both validation kinds run it against
                // the GUID their handler set.
                if (this._IsValidationRequest)
                {
                    this.CreateValidateOption().ValidateFileData(this.GetUploaderProvider(), this._CurrentFileGuid);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {

                UploadModule.ReportException(this.Context, ex, null);
                // Ends the response right after the error report; inside MvcHandler the resulting
                // abort unwinds through the finally block that disposes the uploader.
                this.Context.Response.End();
            }
        }

        /// <summary>
        /// Takes the first posted file when it has a name, and otherwise the TempFileUploader
        /// stored in Context.Items. Size, name and type are checked before a new GUID is made and
        /// the file saved, so a rejected file is never saved. A temp file is saved by its path, a
        /// posted file by its stream.
        /// </summary>
        private void HandleRegularRequest()
        {
            int length = 0;
            string filename = null;
            string filetype = null;
            string tempFile = null;
            Stream inputStream = null;

            HttpPostedFile file = null;
            if (Context.Request.Files.Count > 0)
            {
            RequestGuard.CheckAllowRequestFiles();
            file = Context.Request.Files[0];
            }

            if (file != null && !UploadHelper.IsNullOrEmpty(file.FileName))
            {
                length = file.ContentLength;
                filename = file.FileName;
                filetype = file.ContentType;
                inputStream = file.InputStream;
            }
            else
            {
                // Stored in Context.Items with the TempFileUploader type itself as the key.
                TempFileUploader sm = (TempFileUploader)Context.Items[typeof(TempFileUploader)];
                if (sm != null && sm.HasFile)
                {
                    length = sm.FileLength;
                    filename = sm.FileName;
                    filetype = sm.FileType;
                    tempFile = sm.TempFilePath;
                }
                else
                {
                    if (sm != null)
                        UploadModule.ReportError(Context, "Unable to find the uploaded file from StreamManager(sm!=null).", null);
                    else
                        UploadModule.ReportError(Context, "Unable to find the uploaded file from StreamManager(sm==null).", null);
                    // Both error paths end the response right after reporting, so no GUID is made
                    // and nothing is saved.
                    Context.Response.End();
                    return;

                }
            }

            filename = UploadHelper.GetFileName(filename);
            this.ValidateFileClientSide(length, filename, filetype);

            // The GUID is made only after validation passes, so a rejected regular post leaves
            // _CurrentFileGuid empty.
            this._CurrentFileGuid = Guid.NewGuid();

            if (tempFile != null)
            {
                GetUploaderProvider().Save(_CurrentFileGuid, filename, tempFile);
            }
            else
            {
                GetUploaderProvider().Save(_CurrentFileGuid, filename, inputStream);
            }
        }

        /// <summary>
        /// _AddonGuid must be a GUID string; anything else makes the Guid constructor throw, and
        /// PreProcessRequest reports that error.
        /// </summary>
        private void HandleAddonRequest()
        {
            this._CurrentFileGuid = new Guid(QueryString["_AddonGuid"]);
            UploadModule.HandleAddonUpload(Context);
        }

        /// <summary>
        /// Looks up the file stored earlier under _AddonGuid. If it is absent and _AddonEmpty is
        /// "1", the request means a zero-byte file: its name is checked with length 0 and an empty
        /// stream is saved. Otherwise a cached error for that GUID is reported when present, else a
        /// missing-file report, and the response ends. A found file is checked by its stored length
        /// and name, with no content type.
        /// </summary>
        private void HandleNestedRequest()
        {
            this._CurrentFileGuid = new Guid(QueryString["_AddonGuid"]);
            //validating file            
            Guid fileGuid = _CurrentFileGuid;
            int length;
            string filename;
            bool isValidated;
            if (!this.GetUploaderProvider().GetInfo(fileGuid, out filename, out length, out isValidated))
            {
                if (UploadHelper.GetUploadParam(this.Context, "_AddonEmpty") == "1")
                {
                    filename = UploadHelper.GetUploadParam(this.Context, "_AddonFileName");
                    filename = UploadHelper.GetFileName(filename);
                    this.ValidateFileClientSide(0, filename, null);
                    this.GetUploaderProvider().Save(fileGuid, filename, new MemoryStream());
                    return;
                }

                // The cache key is the prefix followed by the GUID in its default hyphenated form.
                string errorMessage = (string)Context.Cache["UploaderError:" + fileGuid.ToString()];
                if (!UploadHelper.IsNullOrEmpty(errorMessage))
                {
                    UploadModule.ReportError(this.Context, errorMessage, null);
                }
                else
                {
                    UploadModule.ReportMissingFile(this.Context, this.GetUploaderProvider());
                }
                Context.Response.End();
                return;
            }

            filename = UploadHelper.GetFileName(filename);
            this.ValidateFileClientSide(length, filename, null);
        }

        /// <summary>
        /// Runs the checks in this order: size, pattern, extension, MIME type, then
        /// UploadHelper.ValidateShortName. The first failure throws an Exception whose message is
        /// an error code that PreProcessRequest reports. Example: with MaxSizeKB 100 the limit is
        /// 102400 bytes, so a 102401-byte file fails with "Error:TOOLARGE:102401".
        /// </summary>
        private void ValidateFileClientSide(int length, string filename, string contentType)
        {
            if (this.MaxSizeKB > 0 && length > (this.MaxSizeKB * 1024))
            {
                throw new Exception("Error:TOOLARGE:" + length);
            }

            // A new option object is built from the properties as they stand at this call.
            UploaderValidateOption op = this.CreateValidateOption();

            if (!op.MatchRegExp(filename))
            {
                throw new Exception("Error:INVALIDREGEXP");
            }
            if (!op.MatchExtension(filename))
            {
                throw new Exception("Error:INVALIDEXT");
            }
            if (!op.MatchMimeType(filename, contentType))
            {
                throw new Exception("Error:INVALIDEXT");
            }

            UploadHelper.ValidateShortName(filename);
        }

        /// <summary>
        /// Copies the four filter settings into a new UploaderValidateOption. MaxSizeKB is not
        /// copied, so the size limit is checked only in ValidateFileClientSide.
        /// </summary>
        internal UploaderValidateOption CreateValidateOption()
        {
            return new UploaderValidateOption()
            {
                AllowedFileExtensions = this.AllowedFileExtensions,
                AllowedFileMimeTypes = this.AllowedFileMimeTypes,
                EnableMimetypeChecking = this.EnableMimetypeChecking,
                AllowedFileRegExp = this.AllowedFileRegExp                
            };

        }



        /// <summary>
        /// Gate for members that read state set by PreProcessRequest; they throw if it has not run.
        /// </summary>
        private void ValidateCurrentRequest()
        {
            if (!_PreProcessRequestHaveCalled)
                throw new Exception("Call PreProcessRequest before access this member!");
        }

        /// <summary>
        /// True for regular and nested validation posts, and false for normal uploads and for any
        /// request PreProcessRequest did not recognize.
        /// </summary>
        public bool IsValidationRequest
        {
            get
            {
                this.ValidateCurrentRequest();
                return this._IsValidationRequest;
            }
        }

        public Guid CurrentFileGuid
        {
            get
            {
                this.ValidateCurrentRequest();
                return this._CurrentFileGuid;
            }
        }

        public void WriteValidationOK()
        {
            this.WriteValidationOK(null);
        }
        /// <summary>
        /// Persists the file first. If persisting throws, an error report carrying the same server
        /// data takes the place of the success report. On success the report also carries the file
        /// GUID.
        /// </summary>
        public void WriteValidationOK(string serverdata)
        {
            this.ValidateCurrentRequest();
            try
            {
                this.GetUploaderProvider().Persist(this._CurrentFileGuid);
            }
            catch (Exception ex)
            {
                UploadModule.ReportError(this.Context, ex.Message, serverdata);
                return;
            }
            UploadModule.ReportSuccess(this.Context, this._CurrentFileGuid, serverdata);
        }
        /// <summary>
        /// Requires PreProcessRequest to have run, because ValidateCurrentRequest throws otherwise.
        /// </summary>
        public void WriteValidationError(string errormsg)
        {
            this.ValidateCurrentRequest();
            UploadModule.ReportError(this.Context, errormsg, null);
        }
        public void WriteValidationError(string errormsg, string serverdata)
        {
            this.ValidateCurrentRequest();
            UploadModule.ReportError(this.Context, errormsg, serverdata);
        }

        /// <summary>
        /// Throws when the request is not a validation and returns null when the provider has no
        /// record of the current GUID.
        /// </summary>
        public MvcUploadFile GetValidatingFile()
        {
            this.ValidateCurrentRequest();
            if (!this.IsValidationRequest)
                throw new Exception("Current request is not validation request");
            return FindUploadedFile(this.CurrentFileGuid, false);
        }

        /// <summary>
        /// For files from earlier requests. An unknown GUID returns null, and a known one must
        /// already be marked validated or this throws.
        /// </summary>
        public MvcUploadFile GetUploadedFile(Guid guid)
        {
            return this.FindUploadedFile(guid, true);
        }

        /// <summary>
        /// With mustValidated the file must already be persisted, and the license check runs.
        /// Validation requests pass false, because their file is not yet validated.
        /// </summary>
        internal MvcUploadFile FindUploadedFile(Guid fileGuid, bool mustValidated)
        {
            string filename;
            int length;
            bool isValidated;
            // A missing record returns null before any license or validation check runs.
            if (!this.GetUploaderProvider().GetInfo(fileGuid, out filename, out length, out isValidated))
                return null;

            if (mustValidated)
            {
                UploadHelper.CheckLicense(Context);
                if (!isValidated)
                    throw new Exception("This file is not validated!");
            }

            // Name and size are copied at lookup time; the wrapper does not re-read them from the
            // provider later.
            MvcUploadFile file = new MvcUploadFile();
            file.owner = this;
            file.storedFileName = filename;
            file.storedFileSize = length;
            file.storedGuid = fileGuid;
            return file;
        }



    }

    /// <summary>
    /// Holds one stored file's GUID, name and size plus its owning uploader. Every operation goes
    /// through owner.GetUploaderProvider(), so when the owner is an MvcUploader these calls throw
    /// after it is disposed.
    /// </summary>
    public class MvcUploadFile
    {
        internal IAjaxUploader owner;

        internal Guid storedGuid;
        internal string storedFileName;
        internal int storedFileSize;

        internal MvcUploadFile()
        {

        }
        public Guid FileGuid
        {
            get
            {
                return this.storedGuid;
            }
        }
        public string FileName
        {
            get
            {
                return storedFileName;
            }
        }
        public int FileSize
        {
            get
            {
                return storedFileSize;
            }
        }
        public void Delete()
        {
            this.owner.GetUploaderProvider().Delete(this.FileGuid);
        }
        /// <summary>
        /// Null is rejected before UploadHelper.GetFullPath expands the target, and the expanded
        /// path is what the provider receives.
        /// </summary>
        public void MoveTo(string newpath)
        {
            if (newpath == null)
                throw new ArgumentNullException("newpath");
            newpath = UploadHelper.GetFullPath(newpath);

            this.owner.GetUploaderProvider().MoveTo(this.FileGuid, newpath);
        }
        /// <summary>
        /// Same null check and path expansion as MoveTo, but the provider is asked to copy rather
        /// than move.
        /// </summary>
        public void CopyTo(string newpath)
        {
            if (newpath == null)
                throw new ArgumentNullException("newpath");
            newpath = UploadHelper.GetFullPath(newpath);
            this.owner.GetUploaderProvider().CopyTo(this.FileGuid, newpath);
        }

        public Stream OpenStream()
        {
            return this.owner.GetUploaderProvider().OpenStream(this.FileGuid);
        }

        /// <summary>
        /// Asks the provider each time rather than caching the answer.
        /// </summary>
        public bool ProviderSupportFS
        {
            get
            {
                return this.owner.GetUploaderProvider().SupportFS;
                
            }
        }
        /// <summary>
        /// Checks SupportFS first, so a provider without a file-system path produces this exception
        /// instead of being asked for GetFSPath.
        /// </summary>
        public string GetTempFilePath()
        {
            var p = this.owner.GetUploaderProvider();
            if (!p.SupportFS)
            {
                throw new Exception("UploaderProvider does not support file system.");
            }
            return p.GetFSPath(this.FileGuid);
        }


    }


}
