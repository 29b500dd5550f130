/*
 * Implements an abstract ASP.NET server control that renders an upload widget and receives the
 * uploaded files. On a normal page request it renders one of two outputs. Browsers accepted by
 * IsBrowserSupportUploadScript get a hidden input plus an image whose onload script starts the
 * client uploader; other browsers get a plain file input and a submit button. During an upload
 * request, OnLoad validates one file, stores it under a new Guid through the UploaderProvider,
 * raises FileValidating and ends the response. On the later postback, the Guids posted in the
 * hidden input are matched with stored files: FileUploaded fires for each file and UploadCompleted
 * fires once for the batch, with ViewState remembering Guids already handled.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;

namespace GartaTra
{
    /// <summary>
    /// Most settings are kept in ViewState with a default returned when unset. The temp-directory
    /// fields, AutoUseSystemTempFolder and the ValidateOption object are plain fields instead, and
    /// markup fills ValidateOption as an inner property.
    /// </summary>
    [DefaultEvent("UploadCompleted")]
    [ParseChildren(true), PersistChildren(false)]
    public abstract class UploaderBase : Control, System.Web.UI.IPostBackEventHandler, System.Web.UI.IPostBackDataHandler, IAjaxUploader
    {
        public const string UPLOAD_EXTENSION = "resx";
        //----------------------------------------------
        const string DEFAULT_TEMP_DIRECTORY = "~/UploaderTemp";
        /// <summary>
        /// Created lazily by GetUploaderProvider and reused for the rest of this instance's life.
        /// RearrangeEvent disposes it and sets it back to null, so a later GetUploaderProvider call
        /// would build a fresh one.
        /// </summary>
        UploaderProvider _Provider = null;
        /// <summary>
        /// Text stored by SetValidationServerData and handed to WriteUploadOK or ReportException,
        /// so it travels back with the reply for the current upload request.
        /// </summary>
        string _ValidationServerData = null;
        //------------------------------------------------
        public UploaderBase()
        {
            // The field initializer has already created _ValidateOption, so the app setting can
            // overwrite its extension list here. When the setting is absent, the option keeps its
            // own default, and markup values applied after construction replace either.
            string tmp = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.DefaultExtensions"];
            if (tmp != null)
                ValidateOption.AllowedFileExtensions = tmp;
        }
        //------------------------------------------------
        public UploaderProvider GetUploaderProvider()
        {
            // Builds the provider once per control instance. Impersonation stays on unless the app
            // setting is exactly the text "False"; "false" or "0" leave it on. The new provider is
            // registered with UploadModule against the current Context before it is returned, and
            // later calls return the cached one.
            if (_Provider != null)
                return _Provider;

            bool imp = true;
            if (UploaderUtilities.AppSettings["GartaTra.AjaxUploader.ImpersonateControl"] == "False")
                imp = false;
            _Provider = UploaderProvider.CreateProvider(this.Context, this, imp);
            UploadModule.RegisterProvider(Context, _Provider);
            return _Provider;
        }

        /// <summary>
        /// Returns a scope from ImpersonationScope. Callers wrap provider work in using blocks so
        /// the scope is disposed even when saving, validating or a handler throws.
        /// </summary>
        public IDisposable Impersonate()
        {
            return ImpersonationScope.Impersonate();
        }
        //------------------------------------------------
        #region ValidateOption
        UploaderValidateOption _ValidateOption = new UploaderValidateOption();
        /// <summary>
        /// Read-only: the same UploaderValidateOption object drives ValidateFile on the server and
        /// is written into the MaxSizeKB, Extensions and FileRegExp attributes for the client.
        /// Settings made on it therefore apply to both sides.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        PersistenceMode(PersistenceMode.InnerProperty)]
        public UploaderValidateOption ValidateOption
        {
            get
            {
                return _ValidateOption;
            }
        }
        #endregion
        //------------------------------------------------
        #region  Localized Messages
        [DefaultValue("")]
        public string ButtonOnClickScript
        {
            get
            {
                object o = ViewState["ButtonOnClickScript"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ButtonOnClickScript"] = value;
            }
        }
        /// <summary>
        /// Each message property stores its value in ViewState and returns the built-in text when
        /// nothing was set. RenderWithScript copies a message to an attribute of the same name only
        /// when it is non-empty, so assigning an empty string suppresses the attribute rather than
        /// restoring the default.
        /// </summary>
        [Category("Localize")]
        [DefaultValue("Cancel all Uploads")]
        public string CancelAllMsg
        {
            get
            {
                object o = ViewState["CancelAllMsg"];
                if (o != null)
                    return (string)o;
                return "Cancel all Uploads";
            }
            set
            {
                ViewState["CancelAllMsg"] = value;
            }
        }

        [Category("Localize")]
        [DefaultValue("Cancel upload")]
        public string CancelUploadMsg
        {
            get
            {
                object o = ViewState["CancelUploadMsg"];
                if (o != null)
                    return (string)o;
                return "Cancel upload";
            }
            set
            {
                ViewState["CancelUploadMsg"] = value;
            }
        }

        [Category("Localize")]
        [DefaultValue("")]
        public string UploadProcessingMsg
        {
            get
            {
                object o = ViewState["UploadProcessingMsg"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["UploadProcessingMsg"] = value;
            }
        }

        /// <summary>
        /// The {0}, {1} and {2} placeholders are not filled on the server; RenderWithScript passes
        /// the text exactly as stored.
        /// </summary>
        [Category("Localize")]
        [DefaultValue("{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.")]
        public string FileTooLargeMsg
        {
            get
            {
                object o = ViewState["FileTooLargeMsg"];
                if (o != null)
                    return (string)o;
                return "{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.";
            }
            set
            {
                ViewState["FileTooLargeMsg"] = value;
            }
        }


        /// <summary>
        /// The {0} placeholder is likewise sent unformatted as the MaxFilesLimitMsg attribute.
        /// </summary>
        [Category("Localize")]
        [DefaultValue("The maximum number of files allowed to be uploaded is set to {0}.")]
        public string MaxFilesLimitMsg
        {
            get
            {
                object o = ViewState["MaxFilesLimitMsg"];
                if (o != null)
                    return (string)o;
                return "The maximum number of files allowed to be uploaded is set to {0}.";
            }
            set
            {
                ViewState["MaxFilesLimitMsg"] = value;
            }
        }


        [Category("Localize")]
        [DefaultValue("Unable to select so many files at once. The total file name length cannot exceed 32kb.")]
        public string WindowsDialogLimitMsg
        {
            get
            {
                object o = ViewState["WindowsDialogLimitMsg"];
                if (o != null)
                    return (string)o;
                return "Unable to select so many files at once. The total file name length cannot exceed 32kb.";
            }
            set
            {
                ViewState["WindowsDialogLimitMsg"] = value;
            }
        }

        [Category("Localize")]
        [DefaultValue("")]
        public string FileTypeNotSupportMsg
        {
            get
            {
                object o = ViewState["FileTypeNotSupportMsg"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["FileTypeNotSupportMsg"] = value;
            }
        }


        [Category("Localize")]
        [DefaultValue("Uploading..")]
        public string UploadingMsg
        {
            get
            {
                object o = ViewState["UploadingMsg"];
                if (o != null)
                    return (string)o;
                return "Uploading..";
            }
            set
            {
                ViewState["UploadingMsg"] = value;
            }
        }

        #endregion
        //------------------------------------------------

        [Category("Localize")]
        [Browsable(false)]
        [DefaultValue("")]
        [Obsolete("Please use UploadAddonWarningImage")]
        public string FlashWarningImage
        {
            // Forwards to UploadAddonWarningImage, so both names read and write the same ViewState
            // entry.
            get
            {
                return this.UploadAddonWarningImage;
            }
            set
            {
                this.UploadAddonWarningImage = value;
            }
        }



        public string UploadAddonWarningImage
        {
            get
            {
                object o = ViewState["UploadAddonWarningImage"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["UploadAddonWarningImage"] = value;
            }
        }


        public string UploadAddonButtonImage
        {
            get
            {
                object o = ViewState["UploadAddonButtonImage"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["UploadAddonButtonImage"] = value;
            }
        }


        /// <summary>
        /// Always rendered as the enum name, for example "Auto", whether or not it was set.
        /// </summary>
        [DefaultValue(UploadAddonButtonMode.Auto)]
        public UploadAddonButtonMode UploadAddonButtonMode
        {
            get
            {
                object o = ViewState["UploadAddonButtonMode"];
                if (o != null)
                    return (UploadAddonButtonMode)o;
                return UploadAddonButtonMode.Auto;
            }
            set
            {
                ViewState["UploadAddonButtonMode"] = value;
            }
        }




        /// <summary>
        /// Only the false case is rendered, as UploadAddonButtonShowText="0"; true relies on the
        /// attribute being absent.
        /// </summary>
        [DefaultValue(true)]
        public bool UploadAddonButtonShowText
        {
            get
            {
                object o = ViewState["UploadAddonButtonShowText"];
                if (o != null)
                    return (bool)o;
                return true;
            }
            set
            {
                ViewState["UploadAddonButtonShowText"] = value;
            }
        }


        /// <summary>
        /// Resolved with ResolveUrl when rendered, so an app-relative value starting with "~/"
        /// reaches the browser as a rooted path. OnInit fills it from app settings when empty and
        /// then forces the NoFlash advanced option to "false".
        /// </summary>
        [DefaultValue("")]
        public string FlashUploadPage
        {
            get
            {
                object o = ViewState["FlashUploadPage"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["FlashUploadPage"] = value;
            }
        }

        /// <summary>
        /// Like ManualStartUpload, ShowFrameBrowseButton and MultipleFilesUpload, this flag is
        /// rendered only as "1" when true and omitted when false.
        /// </summary>
        [DefaultValue(false)]
        public bool FlashLoadMode
        {
            get
            {
                object o = ViewState["FlashLoadMode"];
                if (o != null)
                    return (bool)o;
                return false;
            }
            set
            {
                ViewState["FlashLoadMode"] = value;
            }
        }

        [DefaultValue("")]
        public string DialogFilter
        {
            get
            {
                object o = ViewState["DialogFilter"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["DialogFilter"] = value;
            }
        }

        [DefaultValue("")]
        public string DialogAccept
        {
            get
            {
                object o = ViewState["DialogAccept"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["DialogAccept"] = value;
            }
        }

        /// <summary>
        /// Rendered only while ShowProgressInfo is true and the template is non-empty; the %..%
        /// tokens are sent exactly as written.
        /// </summary>
        [Category("Localize")]
        [DefaultValue("")]
        [Description("%P% = percent,%T% = seconds remain,%F% = filename. %SEND% = uploaded size , %SIZE% = file size , %KBPS% means KB/s , %KBPS% = B/s \r\n For example : \"%F%.. %P% %SEND%/%SIZE% , %KBPS% , %T% seconds left.\"")]
        public string ProgressTextTemplate
        {
            get
            {
                object o = ViewState["ProgressTextTemplate"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressTextTemplate"] = value;
            }
        }
        //-----------------------------
        [Description("Gets or sets a value indicating whether the queue table is displayed.")]
        [DefaultValue(true)]
        public bool ShowQueueTable
        {
            get
            {
                object o = ViewState["ShowQueueTable"];
                if (o != null)
                    return (bool)o;
                return true;
            }
            set
            {
                ViewState["ShowQueueTable"] = value;
            }
        }

        /// <summary>
        /// ShowQueueTable and ShowProgressBar are always rendered as "1" or "0". ShowProgressInfo
        /// is rendered only as "1"; when it is false, both its attribute and ProgressTextTemplate
        /// are left out.
        /// </summary>
        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the progress bar is displayed.")]
        public bool ShowProgressBar
        {
            get
            {
                object o = ViewState["ShowProgressBar"];
                if (o != null)
                    return (bool)o;
                return true;
            }
            set
            {
                ViewState["ShowProgressBar"] = value;
            }
        }

        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the progress information is displayed when uploading.")]
        public bool ShowProgressInfo
        {
            get
            {
                object o = ViewState["ShowProgressInfo"];
                if (o != null)
                    return (bool)o;
                return true;
            }
            set
            {
                ViewState["ShowProgressInfo"] = value;
            }
        }

        /// <summary>
        /// Always rendered as the enum name. UploadTypePriority and UploaderDebug are rendered only
        /// when non-empty and are not checked on the server.
        /// </summary>
        [DefaultValue(UploadType.Auto)]
        public UploadType UploadType
        {
            get
            {
                object o = ViewState["UploadType"];
                if (o != null)
                    return (UploadType)o;
                return UploadType.Auto;
            }
            set
            {
                ViewState["UploadType"] = value;
            }
        }

        [DefaultValue("")]
        public string UploadTypePriority
        {
            get
            {
                object o = ViewState["UploadTypePriority"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["UploadTypePriority"] = value;
            }
        }

        [DefaultValue("")]
        public string UploaderDebug
        {
            get
            {
                object o = ViewState["UploaderDebug"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["UploaderDebug"] = value;
            }
        }

        [DefaultValue(UploadCursor.Auto)]
        public virtual UploadCursor UploadCursor
        {
            get
            {
                object o = ViewState["UploadCursor"];
                if (o != null)
                    return (UploadCursor)o;
                return UploadCursor.Auto;
            }
            set
            {
                ViewState["UploadCursor"] = value;
            }
        }

        [DefaultValue(false)]
        public virtual bool ManualStartUpload
        {
            get
            {
                object o = ViewState["ManualStartUpload"];
                if (o != null)
                    return (bool)o;
                return false;
            }
            set
            {
                ViewState["ManualStartUpload"] = value;
            }
        }

        [DefaultValue(false)]
        public virtual bool ShowFrameBrowseButton
        {
            get
            {
                object o = ViewState["ShowFrameBrowseButton"];
                if (o != null)
                    return (bool)o;
                return false;
            }
            set
            {
                ViewState["ShowFrameBrowseButton"] = value;
            }
        }

        [DefaultValue(false)]
        public virtual bool MultipleFilesUpload
        {
            get
            {
                object o = ViewState["MultipleFilesUpload"];
                if (o != null)
                    return (bool)o;
                return false;
            }
            set
            {
                ViewState["MultipleFilesUpload"] = value;
            }
        }

        /// <summary>
        /// -1 marks the limit as unset. The setter folds 0 and anything below -1 into -1, so
        /// setting 0 or -7 stores -1 and RenderWithScript emits neither MaxFilesLimit nor
        /// UploadedFileCount. Setting 3 renders MaxFilesLimit="3" together with the count from
        /// GetUploadedFileCount.
        /// </summary>
        [DefaultValue(-1)]
        public virtual int MaxFilesLimit
        {
            get
            {
                object o = ViewState["MaxFilesLimit"];
                if (o != null)
                    return (int)o;
                return -1;
            }
            set
            {
                if (value < -1 || value == 0)
                    value = -1;
                ViewState["MaxFilesLimit"] = value;
            }
        }

        /// <summary>
        /// The base returns 0, so unless a subclass overrides it, the client receives
        /// UploadedFileCount="0" whenever a limit is set. It is read only during rendering.
        /// </summary>
        protected virtual int GetUploadedFileCount()
        {
            return 0;
        }

        /// <summary>
        /// Rendered only when it differs from 2, so the value 2 produces no attribute;
        /// NumFilesShowCancelAll follows the same rule.
        /// </summary>
        [DefaultValue(2)]
        public int NumFilesShowQueueUI
        {
            get
            {
                object o = ViewState["NumFilesShowQueueUI"];
                if (o != null)
                    return (int)o;
                return 2;
            }
            set
            {
                ViewState["NumFilesShowQueueUI"] = value;
            }
        }

        [DefaultValue(2)]
        public int NumFilesShowCancelAll
        {
            get
            {
                object o = ViewState["NumFilesShowCancelAll"];
                if (o != null)
                    return (int)o;
                return 2;
            }
            set
            {
                ViewState["NumFilesShowCancelAll"] = value;
            }
        }

        /// <summary>
        /// ProgressPanelWidth and ProgressBarHeight are written as bare integers into PanelWidth
        /// and BarHeight, with no unit added.
        /// </summary>
        [Category("Appearance")]
        [Bindable(true)]
        [DefaultValue(500)]
        public int ProgressPanelWidth
        {
            get
            {
                object o = ViewState["ProgressPanelWidth"];
                if (o != null)
                    return (int)o;
                return 500;
            }
            set
            {
                ViewState["ProgressPanelWidth"] = value;
            }
        }

        [Category("Appearance")]
        [Bindable(true)]
        [DefaultValue(21)]
        public int ProgressBarHeight
        {
            get
            {
                object o = ViewState["ProgressBarHeight"];
                if (o != null)
                    return (int)o;
                return 21;
            }
            set
            {
                ViewState["ProgressBarHeight"] = value;
            }
        }
        /// <summary>
        /// Sent as the InfoStyle attribute holding raw CSS declarations; it is always rendered,
        /// default included.
        /// </summary>
        [DefaultValue("padding-left:3px;font:normal 13px 'Segoe UI';")]
        [Category("Appearance")]

        [Bindable(true)]
        public string ProgressInfoStyle
        {
            get
            {
                object o = ViewState["ProgressInfoStyle"];
                if (o != null)
                    return (string)o;
                return "padding-left:3px;font:normal 13px 'Segoe UI';";
            }
            set
            {
                ViewState["ProgressInfoStyle"] = value;
            }
        }


        /// <summary>
        /// When unset, the getter returns ProgressBarType.Modern, and that is the name the BarStyle
        /// attribute carries.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(ProgressBarType.Modern)]
        public ProgressBarType ProgressBarStyle
        {
            get
            {
                object o = ViewState["ProgressBarStyle"];
                if (o != null)
                    return (ProgressBarType)o;
                return ProgressBarType.Modern;
            }
            set
            {
                ViewState["ProgressBarStyle"] = value;
            }
        }

        /// <summary>
        /// ProgressBarBackgroundImage and ProgressPicture are passed through ResolveUrl before
        /// rendering, while ProgressBarColor is sent as given. ProgressBarBorderStyle is rendered
        /// even when empty.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue("")]
        public string ProgressBarBackgroundImage
        {
            get
            {
                object o = ViewState["ProgressBarBackgroundImage"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressBarBackgroundImage"] = value;
            }
        }

        [Category("Appearance")]
        [DefaultValue("")]
        public string ProgressBarColor
        {
            get
            {
                object o = ViewState["ProgressBarColor"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressBarColor"] = value;
            }
        }


        [Category("Appearance")]
        [DefaultValue("")]
        public string ProgressBarBorderStyle
        {
            get
            {
                object o = ViewState["ProgressBarBorderStyle"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressBarBorderStyle"] = value;
            }
        }

        [Category("Appearance")]
        [DefaultValue("")]
        public string ProgressPicture
        {
            get
            {
                object o = ViewState["ProgressPicture"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressPicture"] = value;
            }
        }

        /// <summary>
        /// Used twice: as the InsertText attribute in script mode, and as the caption of the submit
        /// button in RenderWithoutScript.
        /// </summary>
        [Description("")]
        [DefaultValue("Upload a file")]
        public virtual string InsertText
        {
            get
            {
                object o = ViewState["InsertText"];
                if (o != null)
                    return (string)o;
                return "Upload a file";
            }
            set
            {
                ViewState["InsertText"] = value;
            }
        }

        /// <summary>
        /// Always rendered with encoding, even when empty.
        /// </summary>
        [Description("")]
        [DefaultValue("")]
        public virtual string InputboxCSSText
        {
            get
            {
                object o = ViewState["InputboxCSSText"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["InputboxCSSText"] = value;
            }
        }

        /// <summary>
        /// Resolved to a client id by AddControlIDToAttribute. For legacy browsers, OnPreRender
        /// also sets this control's Visible to false; in script mode the insert control is left as
        /// it is.
        /// </summary>
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string InsertButtonID
        {
            get
            {
                object o = ViewState["InsertButtonID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["InsertButtonID"] = value;
            }
        }


        /// <summary>
        /// In script mode OnPreRender gives this control display:none, so it is still rendered. For
        /// legacy browsers it is set invisible and not rendered at all. ProgressCtrlID and
        /// ProgressTextID are handled the same way.
        /// </summary>
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string CancelButtonID
        {
            get
            {
                object o = ViewState["CancelButtonID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["CancelButtonID"] = value;
            }
        }


        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string ProgressTextID
        {
            get
            {
                object o = ViewState["ProgressTextID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressTextID"] = value;
            }
        }

        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string ProgressCtrlID
        {
            get
            {
                object o = ViewState["ProgressCtrlID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["ProgressCtrlID"] = value;
            }
        }

        /// <summary>
        /// QueuePanelID and DropZoneID are only passed to the client as attributes; OnPreRender
        /// does not hide them in either mode.
        /// </summary>
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string QueuePanelID
        {
            get
            {
                object o = ViewState["QueuePanelID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["QueuePanelID"] = value;
            }
        }

        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [Category("Control")]
        [DefaultValue("")]
        public string DropZoneID
        {
            get
            {
                object o = ViewState["DropZoneID"];
                if (o != null)
                    return (string)o;
                return "";
            }
            set
            {
                ViewState["DropZoneID"] = value;
            }
        }

        //------------------------
        bool IsAspNetAJAX
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds the value of the img onload attribute. The hide statement already uses &amp;quot;
        /// entities because onload is added with encoding off, so the whole text must be
        /// attribute-safe before it is written.
        /// </summary>
        string GetSharedInitScript()
        {
            string s = "this.style.display=&quot;none&quot; ; ";

            s += GetCoreJsInitScript();

            return s;
        }


        string GetCoreJsInitScript()
        {

            // The resource handler URL carries type=script plus the assembly file time in ticks.
            // The script URL therefore changes whenever that file time changes, and a copy cached
            // under the older URL is not requested.
            string InitScriptUrl = ResolveUrl(LicenseValidator.GetResourceHandler(Context) + "?type=script&_ver=" + UploaderUtilities.AssemblyFileTime.Ticks.ToString());
            // If the client initializer already exists, it is called with the image's id.
            // Otherwise the script is fetched asynchronously, evaluated, and then called with the
            // id saved in imgid, because this no longer names the image inside the callback.
            // HtmlEncode plus replacing single quotes with &#39; lets the text sit inside an
            // attribute written without further encoding.
            return HttpUtility.HtmlEncode(
                "if(window.GartaTra_AjaxUploader_Initialize){" +
                "window.GartaTra_AjaxUploader_Initialize(this.id)" +
                "}else{" +
                "var imgid=this.id;" +
                "var xh=window.XMLHttpRequest?new XMLHttpRequest():new ActiveXObject('Microsoft.XMLHttp');" +
                "xh.open('GET','" + InitScriptUrl + "',true);" +
                "xh.onreadystatechange=function(){" +
                "if(xh.readyState==4){" +
                "eval(xh.responseText);GartaTra_AjaxUploader_Initialize(imgid);" +
                "}" +
                "};" +
                "xh.send('');" +
                "}"
                )
                .Replace("'", "&#39;");
        }




        /// <summary>
        /// Id of the rendered img. The hidden input keeps ClientID itself, so the two elements stay
        /// distinct and the init script receives the img's id through this.id.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        string ImgId
        {
            get
            {
                return this.ClientID + "Image";
            }
        }

        /// <summary>
        /// Any control that has both Page and Context is treated as running. Only otherwise does
        /// the loop walk up the parents looking for a Site in design mode, returning false when
        /// none is found.
        /// </summary>
        protected bool IsDesignMode
        {
            get
            {
                if (Page != null && this.Context != null)
                    return false;
                for (Control c = this; c != null; c = c.Parent)
                {
                    if (c.Site != null && c.Site.DesignMode)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Chooses among the design placeholder, the script-driven widget, or a plain file input
        /// with a submit button for browsers IsBrowserSupportUploadScript rejects. The browser test
        /// reads the user agent of each request, and OnPreRender applies the matching form and
        /// hide-control setup.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (this.IsDesignMode)
            {
                RenderDesignMode(writer);
                return;
            }
            if (IsBrowserSupportUploadScript)
                RenderWithScript(writer);
            else
                RenderWithoutScript(writer);
        }

        /// <summary>
        /// Lets other code in the assembly obtain the design placeholder output without going
        /// through Render's checks.
        /// </summary>
        internal void RenderHack(HtmlTextWriter w)
        {
            RenderDesignMode(w);
        }

        /// <summary>
        /// Writes a grey span labelled with the control ID; it is virtual so subclasses can supply
        /// a different design view.
        /// </summary>
        protected virtual void RenderDesignMode(HtmlTextWriter writer)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#eeeeee");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("UploaderBase#" + ID);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes the style block, then a hidden input, then one img that carries every setting as
        /// an attribute. The client fills the hidden input, and it is read back on postback as a
        /// slash-separated Guid list. AddAttribute queues attributes for the next RenderBeginTag,
        /// so everything added after the input's end tag, from the display style down to src, lands
        /// on the img.
        /// </summary>
        void RenderWithScript(HtmlTextWriter writer)
        {
            // The style block is written on every render, so each uploader on a page repeats it.
            writer.WriteLine(SharedStyleText);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID, true);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID, true);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden", false);
            writer.AddAttribute("autocomplete", "off", false);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            // The img gets display:none for every browser except Opera; in all cases the onload
            // script also sets display to none when it runs.
            if (Context.Request.Browser.Browser != "Opera")
                writer.AddStyleAttribute("display", "none");

            // Identity values for the client: UniqueID for addressing postbacks, the namespace,
            // the application root resolved from "~/", and the same version ticks used in the
            // script URL.
            writer.AddAttribute("UniqueID", UniqueID, true);
            writer.AddAttribute("Namespace", typeof(UploaderBase).Namespace);
            writer.AddAttribute("Root", ResolveUrl("~/"));
            writer.AddAttribute("VerTicks", UploaderUtilities.AssemblyFileTime.Ticks.ToString());



            string s = FileTypeNotSupportMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("FileTypeNotSupportMsg", s);

            s = FileTooLargeMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("FileTooLargeMsg", s);

            s = MaxFilesLimitMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("MaxFilesLimitMsg", s);

            s = WindowsDialogLimitMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("WindowsDialogLimitMsg", s);

            s = CancelUploadMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("CancelUploadMsg", s);

            s = CancelAllMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("CancelAllMsg", s);

            s = UploadingMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("UploadingMsg", s);

            s = UploadProcessingMsg;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("UploadProcessingMsg", s);

            writer.AddAttribute("UploadAddonButtonMode", this.UploadAddonButtonMode.ToString(), false);

            if (!this.UploadAddonButtonShowText)
                writer.AddAttribute("UploadAddonButtonShowText", "0", false);

            s = UploadAddonButtonImage;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("UploadAddonButtonImage", s);
            s = UploadAddonWarningImage;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("UploadAddonWarningImage", s);
            s = FlashUploadPage;

            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("FlashUploadPage", ResolveUrl(s));
            s = DialogFilter;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("DialogFilter", s);
            s = DialogAccept;
            if (!UploaderUtilities.IsNullOrEmpty(s))
                writer.AddAttribute("DialogAccept", s);
            s = ButtonOnClickScript;
            if (!UploaderUtilities.IsNullOrEmpty(s)) writer.AddAttribute("ButtonOnClickScript", s);


            // Advanced options live in ViewState under keys prefixed "AO-". The prefix is cut off
            // and replaced by "AdvancedOption", so key "AO-NoFlash" is rendered as
            // AdvancedOptionNoFlash. Entries whose value is not a string, null included, are
            // skipped.
            foreach (string key in ViewState.Keys)
            {
                if (key.StartsWith("AO-"))
                {
                    string optionvalue = ViewState[key] as string;
                    if (optionvalue != null)
                    {
                        writer.AddAttribute("AdvancedOption" + key.Substring(3), optionvalue, true);
                    }
                }
            }

            writer.AddAttribute("UploadType", this.UploadType.ToString(), false);
            writer.AddAttribute("UploadCursor", this.UploadCursor.ToString(), false);
            if (!UploaderUtilities.IsNullOrEmpty(UploadTypePriority))
                writer.AddAttribute("UploadTypePriority", UploadTypePriority, false);
            if (!UploaderUtilities.IsNullOrEmpty(UploaderDebug))
                writer.AddAttribute("UploaderDebug", UploaderDebug, false);
            if (FlashLoadMode)
                writer.AddAttribute("FlashLoadMode", "1", false);
            if (ManualStartUpload)
                writer.AddAttribute("ManualStartUpload", "1", false);
            if (ShowFrameBrowseButton)
                writer.AddAttribute("ShowFrameBrowseButton", "1", false);
            if (MultipleFilesUpload)
                writer.AddAttribute("MultipleFilesUpload", "1", false);
            // Because the MaxFilesLimit setter only stores -1 or positive numbers, both limit
            // attributes appear only when a positive limit was set.
            if (MaxFilesLimit != -1)
            {
                writer.AddAttribute("MaxFilesLimit", MaxFilesLimit.ToString(), false);
                writer.AddAttribute("UploadedFileCount", GetUploadedFileCount().ToString(), false);
            }
            if (NumFilesShowQueueUI != 2)
                writer.AddAttribute("NumFilesShowQueueUI", NumFilesShowQueueUI.ToString(), false);
            if (NumFilesShowCancelAll != 2)
                writer.AddAttribute("NumFilesShowCancelAll", NumFilesShowCancelAll.ToString(), false);
            writer.AddAttribute("ShowQueueTable", ShowQueueTable ? "1" : "0", false);
            writer.AddAttribute("ShowProgressBar", ShowProgressBar ? "1" : "0", false);
            if (ShowProgressInfo)
            {
                writer.AddAttribute("ShowProgressInfo", "1", false);
                s = ProgressTextTemplate;
                if (!UploaderUtilities.IsNullOrEmpty(s))
                    writer.AddAttribute("ProgressTextTemplate", s);
            }

            writer.AddAttribute("PanelWidth", this.ProgressPanelWidth.ToString());
            writer.AddAttribute("BarHeight", this.ProgressBarHeight.ToString());
            writer.AddAttribute("InfoStyle", this.ProgressInfoStyle);
            writer.AddAttribute("BarStyle", this.ProgressBarStyle.ToString());
            if (!UploaderUtilities.IsNullOrEmpty(ProgressBarBackgroundImage))
                writer.AddAttribute("BgImage", ResolveUrl(ProgressBarBackgroundImage));
            if (!UploaderUtilities.IsNullOrEmpty(ProgressBarColor))
                writer.AddAttribute("ProgressBarColor", ProgressBarColor);
            if (!UploaderUtilities.IsNullOrEmpty(ProgressPicture))
                writer.AddAttribute("ProgressPicture", ResolveUrl(ProgressPicture));
            writer.AddAttribute("BorderStyle", this.ProgressBarBorderStyle);

            // The postback reference and the helper-control lookups need a Page; without one these
            // attributes are omitted.
            if (Page != null)
            {
                writer.AddAttribute("PostBackEventReference", Page.GetPostBackEventReference(this, ""), true);
                AddControlIDToAttribute(writer, InsertButtonID, "InsertButtonID");
                AddControlIDToAttribute(writer, CancelButtonID, "CancelButtonID");
                AddControlIDToAttribute(writer, ProgressTextID, "ProgressTextID");
                AddControlIDToAttribute(writer, ProgressCtrlID, "ProgressCtrlID");
                AddControlIDToAttribute(writer, DropZoneID, "DropZoneID");
                AddControlIDToAttribute(writer, QueuePanelID, "QueuePanelID");
            }

            // The size comes from GetMaxSizeKBWithConfig, the same call ValidateFile makes, so the
            // client and the server check one number. A result of 0 or below renders no MaxSizeKB.
            int maxsizeKB = _ValidateOption.GetMaxSizeKBWithConfig();
            if (maxsizeKB > 0)
                writer.AddAttribute("MaxSizeKB", maxsizeKB.ToString(), false);
            if (!UploaderUtilities.IsNullOrEmpty(_ValidateOption.AllowedFileExtensions))
                writer.AddAttribute("Extensions", _ValidateOption.AllowedFileExtensions, true);
            if (!UploaderUtilities.IsNullOrEmpty(_ValidateOption.AllowedFileRegExp))
                writer.AddAttribute("FileRegExp", _ValidateOption.AllowedFileRegExp, true);
            writer.AddAttribute("InsertText", this.InsertText, true);
            writer.AddAttribute("InputboxCSSText", this.InputboxCSSText, true);
            // CreateContextInfo resolves the temp directory during rendering, so rendering throws
            // ArgumentException when no writable folder is found. The token string is passed to
            // the client as ContextValue.
            writer.AddAttribute("ContextValue", CreateContextInfo().ToToken());


            if (!UploadModule.IsModuleRequest(Context))
                writer.AddAttribute("UploadModuleNotInstall", "1");
            writer.AddAttribute("ServerLang", "AspNet");

            writer.AddAttribute(HtmlTextWriterAttribute.Id, ImgId, true);
            if (Context != null)
            {
                // Any exception from asking the context for the HttpWorkerRequest service is
                // caught and reported as NoEnoughTrust="1", and rendering continues.
                try
                {
                    ((IServiceProvider)Context).GetService(typeof(HttpWorkerRequest));
                }
                catch (Exception)
                {
                    writer.AddAttribute("NoEnoughTrust", "1");
                }
                // ForNTLM="1" is added only when the request carries an Authorization header
                // beginning with "NTLM" or "Negotiate"; other schemes or a missing header add
                // nothing.
                if (Context != null && Context.User != null)
                {
                    string auth = Context.Request.Headers["Authorization"];
                    if (auth != null)
                    {
                        if (auth.StartsWith("NTLM") || auth.StartsWith("Negotiate"))
                        {
                            writer.AddAttribute("ForNTLM", "1");
                        }
                    }
                }


                writer.AddAttribute("ResourceHandler", ResolveUrl(LicenseValidator.GetResourceHandler(Context)));
                // onload starts the client uploader, and onerror calls the same handler, so
                // initialization still runs if the image fails to load. src requests an image from
                // the resource handler, which triggers one of the two events.
                writer.AddAttribute("onload", GetSharedInitScript(), false);
                writer.AddAttribute("onerror", @"this.onload()");
                writer.AddAttribute("src", ResolveUrl(LicenseValidator.GetResourceHandler(Context)) + "?type=file&file=continuous.gif", true);

            }

            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
        }



        /// <summary>
        /// Looks first inside this control's naming scope, then in its NamingContainer. A control
        /// that is found contributes its ClientID, which can differ from the server ID inside
        /// containers; otherwise the given text is sent unchanged. An empty ID adds nothing.
        /// </summary>
        protected virtual void AddControlIDToAttribute(HtmlTextWriter writer, string buttonid, string buttonName)
        {
            if (!UploaderUtilities.IsNullOrEmpty(buttonid))
            {
                Control c = FindControl(buttonid);
                if (c == null)
                    c = NamingContainer.FindControl(buttonid);
                if (c != null)
                    writer.AddAttribute(buttonName, c.ClientID, true);
                else
                    writer.AddAttribute(buttonName, buttonid, true);
            }
        }

        /// <summary>
        /// The stored text is read after the file has been processed, so it must be set during the
        /// same upload request, for example inside a FileValidating handler, to reach WriteUploadOK
        /// or ReportException.
        /// </summary>
        public void SetValidationServerData(string data)
        {
            _ValidationServerData = data;
        }

        UploaderEventHandler _FileValidating = null;
        [Description("attach custom code to validate the uploading file")]
        public event UploaderEventHandler FileValidating
        {
            // Uses a lock-free update: read the current delegate, build the combined one, and
            // store it with CompareExchange only if the field still holds what was read. If
            // another thread changed it in between, the loop retries with the newer value. Every
            // add and remove accessor of the three events repeats this pattern.
            add
            {
                UploaderEventHandler handler = _FileValidating;
                UploaderEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderEventHandler updated = (UploaderEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderEventHandler>(ref _FileValidating, updated, previous);
                } while ((object)handler != (object)previous);
            }
            remove
            {
                UploaderEventHandler handler = _FileValidating;
                UploaderEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderEventHandler updated = (UploaderEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderEventHandler>(ref _FileValidating, updated, previous);
                } while ((object)handler != (object)previous);
            }
        }


        UploaderEventHandler _FileUploaded = null;
        [Description("Fires after each file is uploaded and validated")]
        public event UploaderEventHandler FileUploaded
        {
            add
            {
                UploaderEventHandler handler = _FileUploaded;
                UploaderEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderEventHandler updated = (UploaderEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderEventHandler>(ref _FileUploaded, updated, previous);
                } while ((object)handler != (object)previous);
            }
            remove
            {
                UploaderEventHandler handler = _FileUploaded;
                UploaderEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderEventHandler updated = (UploaderEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderEventHandler>(ref _FileUploaded, updated, previous);
                } while ((object)handler != (object)previous);
            }
        }


        UploaderBatchEventHandler _UploadCompleted = null;
        [Description("fired when all files are uploaded and validated")]
        public event UploaderBatchEventHandler UploadCompleted
        {
            add
            {
                UploaderBatchEventHandler handler = _UploadCompleted;
                UploaderBatchEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderBatchEventHandler updated = (UploaderBatchEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderBatchEventHandler>(ref _UploadCompleted, updated, previous);
                } while ((object)handler != (object)previous);
            }
            remove
            {
                UploaderBatchEventHandler handler = _UploadCompleted;
                UploaderBatchEventHandler previous;
                do
                {
                    previous = handler;
                    UploaderBatchEventHandler updated = (UploaderBatchEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<UploaderBatchEventHandler>(ref _UploadCompleted, updated, previous);
                } while ((object)handler != (object)previous);
            }
        }



        /// <summary>
        /// Fills ClientData from the single form field of the upload request, then raises the
        /// event. A handler that throws rejects the file, because ProcessUploadedFile and
        /// VerifyFileIsUploadedAddon delete the stored file on any exception.
        /// </summary>
        protected virtual void OnFileValidating(UploaderEventArgs args)
        {
            args.ClientData = Context.Request.Form["_AjaxUploaderClientData_"];
            if (_FileValidating != null)
                _FileValidating(this, args);
        }

        protected virtual void OnFileUploaded(UploaderEventArgs args)
        {
            if (_FileUploaded != null)
                _FileUploaded(this, args);
        }

        /// <summary>
        /// True only while an UploadCompleted handler is attached. OnPostBackDataChanged and
        /// ProcessPostedFilePostMode check it so the batch array is built only when someone
        /// receives it; it is virtual so a subclass can request the batch anyway.
        /// </summary>
        protected virtual bool RequireUploadCompleted
        {
            get
            {
                if (_UploadCompleted != null) return true;
                return false;
            }
        }

        protected virtual void OnUploadCompleted(UploaderEventArgs[] args)
        {
            if (_UploadCompleted != null)
                _UploadCompleted(this, args);
        }

        //----------------------

        string _TempDirectory = DEFAULT_TEMP_DIRECTORY;
        /// <summary>
        /// Becomes true once TempDirectory is given a non-null value; GetTempDirectory then skips
        /// the system temp fallbacks and goes straight to that folder.
        /// </summary>
        bool _TempDirectory_IsSet = false;
        [DefaultValue(DEFAULT_TEMP_DIRECTORY)]
        public string TempDirectory
        {
            get
            {
                return _TempDirectory;
            }
            set
            {
                // Assigning null restores "~/UploaderTemp" and clears the explicit flag, which
                // re-enables the system temp fallbacks. Any other value, an empty string included,
                // counts as explicit.
                if (value == null)
                {
                    this._TempDirectory = DEFAULT_TEMP_DIRECTORY;
                    _TempDirectory_IsSet = false;
                }
                else
                {
                    this._TempDirectory = value;
                    _TempDirectory_IsSet = true;
                }
            }
        }

        /// <summary>
        /// When true and TempDirectory was not set explicitly, GetTempDirectory tries the system
        /// temp folders before the default folder.
        /// </summary>
        bool _AutoUseSystemTempFolder = true;

        [DefaultValue(true)]
        public bool AutoUseSystemTempFolder
        {
            get { return _AutoUseSystemTempFolder; }
            set { _AutoUseSystemTempFolder = value; }
        }


        /// <summary>
        /// Accepts a physical path, or a virtual one that is first mapped through Server.MapPath. A
        /// missing folder is created. A creation failure or a failed write-permission check returns
        /// false rather than throwing, letting GetTempDirectory move on to the next candidate.
        /// </summary>
        bool CheckTemp(string dir)
        {
            if (!UploaderUtilities.IsPhysicalPath(dir))
                dir = Context.Server.MapPath(dir);
            if (!System.IO.Directory.Exists(dir))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            if (!UploaderUtilities.CheckWritePermission(dir))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Tries candidates in order, under impersonation. First comes the configured folder, which
        /// must be usable or an ArgumentException is thrown at once. Then, if TempDirectory is not
        /// explicit and AutoUseSystemTempFolder is true, AjaxUploaderTemp under the system temp
        /// path, followed by TEMP\AjaxUploaderTemp under WINDIR. Last comes TempDirectory, default
        /// "~/UploaderTemp". The first writable candidate is returned.
        /// </summary>
        internal string GetTempDirectory()
        {
            using (Impersonate())
            {
                string webconfigTemp = LicenseValidator.GetTempDirectoryFromSetting();
                if (!UploaderUtilities.IsNullOrEmpty(webconfigTemp))
                {
                    if (CheckTemp(webconfigTemp))
                        return webconfigTemp;
                    throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
                }


                if (!this._TempDirectory_IsSet && AutoUseSystemTempFolder)
                {
                    string dir;
                    // A SecurityException while building or checking the system temp path moves on
                    // to the WINDIR candidate instead of failing.
                    try
                    {
                        dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"AjaxUploaderTemp");

                        if (CheckTemp(dir))
                            return dir;
                    }
                    catch (SecurityException)
                    {
                    }
                    try
                    {
                        // The environment read has its own catch, so any failure there leaves temp
                        // null and skips this candidate.
                        string temp = null;
                        try
                        {
                            temp = System.Environment.GetEnvironmentVariable("WINDIR");
                        }
                        catch { }
                        if (temp != null)
                        {
                            dir = System.IO.Path.Combine(temp, @"TEMP\AjaxUploaderTemp");
                            if (CheckTemp(dir))
                                return dir;
                        }
                    }
                    catch (SecurityException)
                    {
                    }
                }

                string dir1 = TempDirectory;

                if (CheckTemp(dir1))
                    return dir1;


                // Reached only when even the TempDirectory folder cannot be created or written.
                throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
            }
        }


        internal void ApplyToSetting(TempDirectoryToken setting, System.Web.HttpContext context)
        {
            // Copying a non-null folder goes through the TempDirectory setter, which marks it
            // explicit; a null folder in the token leaves both the setting and the flag unchanged.
            if (setting == null)
                throw new ArgumentNullException("setting");
            if (setting.TempDirectory != null)
                this.TempDirectory = setting.TempDirectory;
        }
        /// <summary>
        /// Wraps the resolved temp folder in a TempDirectoryToken; RenderWithScript serializes it
        /// with ToToken.
        /// </summary>
        internal TempDirectoryToken CreateContextInfo()
        {
            return new TempDirectoryToken()
            {
                TempDirectory = GetTempDirectory(),
            };
        }

        //-----------------------------------------------------------------

        protected void SetAdvancedOption(string name, string value)
        {
            // The string-named form is what OnInit uses for names read from configuration. The
            // "AO-" prefix is what RenderWithScript scans for when emitting AdvancedOption
            // attributes.
            if (name == null)
                throw new ArgumentNullException("name");
            ViewState["AO-" + name] = value;
        }

        protected string GetAdvancedOption(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            return ViewState["AO-" + name] as string;
        }

        /// <summary>
        /// The enum overloads build the same key from the enum name, so the NoFlash value and the
        /// string "NoFlash" share one ViewState entry.
        /// </summary>
        public void SetAdvancedOption(UploaderAdvancedOption name, string value)
        {
            ViewState["AO-" + name.ToString()] = value;
        }

        public string GetAdvancedOption(UploaderAdvancedOption name)
        {
            return ViewState["AO-" + name.ToString()] as string;
        }




        /// <summary>
        /// Static, so a handler attached once is called during OnInit of every uploader instance in
        /// the application domain, before base.OnInit runs.
        /// </summary>
        public static event EventHandler OnInstanceInit;

        //--------------------------------------
        protected override void OnInit(EventArgs e)
        {
            // Each UploaderAdvancedOption name is looked up as app setting
            // "GartaTra.AjaxUploader." plus that name. Only non-empty values are stored as
            // advanced options.
            string[] names = Enum.GetNames(typeof(UploaderAdvancedOption));
            foreach (string name in names)
            {
                string val = UploaderUtilities.AppSettings["GartaTra.AjaxUploader." + name];
                if (!UploaderUtilities.IsNullOrEmpty(val))
                    SetAdvancedOption(name, val);
            }


            // A FlashUploadPage set on the control wins over the app setting. Whenever either
            // supplies one, the property is filled and NoFlash is forced to "false".
            string s = this.FlashUploadPage;
            if (UploaderUtilities.IsNullOrEmpty(s))
                s = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.FlashUploadPage"];
            if (!UploaderUtilities.IsNullOrEmpty(s))
            {
                FlashUploadPage = s;
                SetAdvancedOption(UploaderAdvancedOption.NoFlash, "false");
            }

            // The LoadComplete and PreRender handlers give CheckPostBackData further chances to
            // run. Page_Error turns an exception thrown on an upload request into an upload error
            // reply.
            Page.Load += new EventHandler(Page_Load);
            Page.LoadComplete += new EventHandler(Page_LoadComplete);
            Page.PreRender += new EventHandler(Page_PreRender);
            Page.Error += new EventHandler(Page_Error);
            if (OnInstanceInit != null)
                OnInstanceInit(this, e);
            base.OnInit(e);
        }

        /// <summary>
        /// Unhooks the Load, Error and PreRender handlers and disposes the cached provider. It runs
        /// from Dispose, OnUnload and Page_Error, so it can run more than once; later runs find
        /// _Provider null, and removing an absent handler changes nothing.
        /// </summary>
        void RearrangeEvent()
        {
            Page.Load -= new EventHandler(Page_Load);
            Page.Error -= new EventHandler(Page_Error);
            Page.PreRender -= new EventHandler(Page_PreRender);

            if (_Provider != null)
            {
                if (!_Provider.IsDisposed)
                    _Provider.Dispose();
                _Provider = null;
            }
        }

        public override void Dispose()
        {
            RearrangeEvent();
            base.Dispose();
        }

        protected override void OnUnload(EventArgs e)
        {
            RearrangeEvent();
            base.OnUnload(e);
        }

        /// <summary>
        /// Acts only on POST requests carrying the UseUploadModule parameter. It clears partial
        /// output, forces status 200, writes Context.Error through UploadModule.ReportException and
        /// ends the response, so the page's own error output is not what gets returned.
        /// </summary>
        void Page_Error(object sender, EventArgs e)
        {
            RearrangeEvent();
            if (Context.Request.HttpMethod != "POST") return;
            if (UploaderUtilities.GetUploadParam(Context, "UseUploadModule") == null) return;
            Context.Response.Clear();
            Context.Response.StatusCode = 200;
            UploadModule.ReportException(Context, Context.Error, null);
            Context.Response.End();


        }

        /// <summary>
        /// Handles the upload request itself, not the postback. The request must carry
        /// UseUploadModule and name this control's UniqueID in _UploadControlID, so with several
        /// uploaders on a page only the addressed one acts. _Addon=verify completes a file the
        /// provider already holds; otherwise the file arrives with this request. Both paths end the
        /// response.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (UploaderUtilities.IsNullOrEmpty(UploaderUtilities.GetUploadParam(Context, "UseUploadModule")))
                return;

            if (this.UniqueID != UploaderUtilities.GetUploadParam(Context, "_UploadControlID"))
                return;


            string fileName = Context.Request.Form["_AjaxUploaderFileName_"];
            if (UploaderUtilities.GetUploadParam(Context, "_Addon") == "verify")
            {
                VerifyFileIsUploadedAddon(fileName);
                return;
            }
            ValidateUploadingFile(fileName);
        }



        /// <summary>
        /// Takes the file from the first Request.Files entry when it has a name. Otherwise it uses
        /// the RequestFileLoader stored in Context.Items, which supplies a temp file path instead
        /// of a stream. With neither source, an error is written and the response ends.
        /// </summary>
        void ValidateUploadingFile(string fileName)
        {
            int fileSize = 0;
            string fileOriginalName = null, fileContentType = null;
            string tempfilepath = null;
            Stream inputStream = null;

            HttpPostedFile normalFile = null;
            if (Context.Request.Files.Count > 0)
            {
                // RequestFileGuard is consulted before Request.Files is indexed, and any exception
                // it raises propagates out of OnLoad.
                RequestFileGuard.CheckAllowRequestFiles();
                normalFile = Context.Request.Files[0];
            }

            UploaderEventArgs args;
            if (normalFile != null && !UploaderUtilities.IsNullOrEmpty(normalFile.FileName))
            {
                fileSize = normalFile.ContentLength;
                fileOriginalName = normalFile.FileName;
                fileContentType = normalFile.ContentType;
                inputStream = normalFile.InputStream;
            }
            else
            {
                RequestFileLoader sm = Context.Items[typeof(RequestFileLoader)] as RequestFileLoader;
                if (sm != null && sm.HasFile)
                {
                    fileSize = sm.FileLength;
                    fileOriginalName = sm.FileName;
                    fileContentType = sm.FileType;
                    tempfilepath = sm.TempFilePath;
                }
                else
                {
                    if (sm != null)
                        UploadModule.WriteUploadError(Context, "Unable to find the uploaded file from StreamManager(sm!=null).", null);
                    else
                        UploadModule.WriteUploadError(Context, "Unable to find the uploaded file from StreamManager(sm==null).", null);
                    Context.Response.End();
                    return;
                }
            }

            // The posted _AjaxUploaderFileName_, reduced by GetFileName, replaces the name that
            // came with the file.
            if (!UploaderUtilities.IsNullOrEmpty(fileName))
                fileOriginalName = UploaderUtilities.GetFileName(fileName);
            // Any validation, storage or handler exception becomes an error reply carrying
            // _ValidationServerData, and the finally closes the posted stream on both outcomes.
            // FileUploaded is not raised here; it fires on the later postback.
            try
            {
                args = ProcessUploadedFile(fileSize, fileOriginalName, fileContentType, tempfilepath, inputStream);
            }
            catch (Exception ex)
            {
                UploadModule.ReportException(Context, ex, _ValidationServerData);
                Context.Response.End();
                return;
            }
            finally
            {
                if (inputStream != null)
                    inputStream.Close();
            }
            // The reply carries the Guid under which the file is stored. OnPostBackDataChanged
            // later reads Guids back from the hidden input's slash-separated value.
            UploadModule.WriteUploadOK(Context, args.FileGuid, _ValidationServerData);
            Context.Response.End();
        }

        //----------------------------------------
        #region API & Core
        public void Upload(int filesize, string filename, Stream stream)
        {
            // Server-side entry point for a file obtained by other means. It runs the full
            // validation and storage path, then ValidatePersisted and FileUploaded in one call,
            // without raising UploadCompleted. An empty name also throws ArgumentNullException.
            if (UploaderUtilities.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (stream == null)
                throw new ArgumentNullException("stream");
            UploaderEventArgs args = ProcessUploadedFile(filesize, filename, null, null, stream);
            args.ValidatePersisted();
            OnFileUploaded(args);
        }

        /// <summary>
        /// Same as the stream overload but stores from an existing file, and a missing file fails
        /// before any validation runs.
        /// </summary>
        public void Upload(int filesize, string filename, string temppath)
        {
            if (UploaderUtilities.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (temppath == null)
                throw new ArgumentNullException("temppath");

            if (!System.IO.File.Exists(temppath))
                throw new Exception("File not exists : parameter temppath");

            UploaderEventArgs args = ProcessUploadedFile(filesize, filename, null, temppath, null);
            args.ValidatePersisted();
            OnFileUploaded(args);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: size, regular expression,
        /// extension, MIME type, then short name. The limit is in KB, so with 500 the bound is
        /// 512000 bytes and a 600000-byte file throws "Error:TOOLARGE:600000". A MIME mismatch
        /// reuses the INVALIDEXT code, and a limit of 0 or below skips the size check.
        /// </summary>
        void ValidateFile(int fileSize, string filename, string contentType)
        {

            int maxSize = ValidateOption.GetMaxSizeKBWithConfig();
            if (maxSize > 0 && fileSize > maxSize * 1024)
                throw new Exception("Error:TOOLARGE:" + fileSize);
            if (!ValidateOption.MatchRegExp(filename))
                throw new Exception("Error:INVALIDREGEXP");
            if (!ValidateOption.MatchExtension(filename))
                throw new Exception("Error:INVALIDEXT");
            if (!ValidateOption.MatchMimeType(filename, contentType))
                throw new Exception("Error:INVALIDEXT");

            UploaderUtilities.ValidateShortName(filename);
        }

        /// <summary>
        /// Completes an upload whose data the provider already stores under _AddonGuid; a missing
        /// or malformed Guid makes the Guid constructor throw before any reply. With no provider
        /// entry, an upload flagged _AddonEmpty=1 is stored as an empty file named from
        /// _AddonFileName. Otherwise the cached "UploaderError:" entry for that Guid, or a
        /// missing-file report, is returned.
        /// </summary>
        void VerifyFileIsUploadedAddon(string selectedFileName)
        {
            Guid guid = new Guid(UploaderUtilities.GetUploadParam(Context, "_AddonGuid"));
            UploaderProvider transfer = GetUploaderProvider();
            using (Impersonate())
            {
                string fileOriginalName;
                int fileSize;
                bool isValidated;
                if (!transfer.GetInfo(guid, out fileOriginalName, out fileSize, out isValidated))
                {
                    if (UploaderUtilities.GetUploadParam(Context, "_AddonEmpty") == "1")
                    {
                        fileOriginalName = UploaderUtilities.GetUploadParam(Context, "_AddonFileName");
                        fileOriginalName = UploaderUtilities.GetFileName(fileOriginalName);
                        fileSize = 0;
                        isValidated = false;
                        transfer.Save(guid, fileOriginalName, new System.IO.MemoryStream());
                    }
                    else
                    {
                        string uploadErrorText = (string)Context.Cache["UploaderError:" + guid.ToString()];
                        if (!UploaderUtilities.IsNullOrEmpty(uploadErrorText))
                        {
                            UploadModule.WriteUploadError(Context, uploadErrorText, null);
                        }
                        else
                        {
                            UploadModule.ReportMissingFile(Context, transfer);
                        }
                        Context.Response.End();
                        return;
                    }

                }
                try
                {
                    fileOriginalName = UploaderUtilities.GetFileName(fileOriginalName);
                    // When the name chosen in the browser differs from the stored name and the
                    // provider can rename, the stored file takes the browser's name. Without
                    // rename support, the stored name is kept and validated.
                    if (!UploaderUtilities.IsNullOrEmpty(selectedFileName))
                    {
                        string safeFileName = UploaderUtilities.GetFileName(selectedFileName);
                        if (safeFileName != fileOriginalName)
                        {
                            IUploaderRenameProvider rname = transfer as IUploaderRenameProvider;
                            if (rname != null)
                            {
                                rname.Rename(guid, safeFileName);
                                fileOriginalName = safeFileName;
                            }
                        }
                    }

                    // No content type is passed here, so MatchMimeType receives null. On any
                    // failure the stored file is deleted, with delete errors ignored, before the
                    // error reply.
                    ValidateFile(fileSize, fileOriginalName, null);
                    ValidateOption.ValidateFileData(transfer, guid);

                    UploaderEventArgs args = new UploaderEventArgs(this, guid, fileOriginalName);
                    OnFileValidating(args);
                    args.PersistFile();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transfer.Delete(guid);
                    }
                    catch { }
                    UploadModule.ReportException(Context, ex, _ValidationServerData);
                    Context.Response.End();
                    return;
                }
                UploadModule.WriteUploadOK(Context, guid, _ValidationServerData);
                Context.Response.End();
            }
        }

        /// <summary>
        /// Shared by the upload request, the legacy post and the public Upload methods. The name is
        /// reduced by GetFileName and validated before anything is stored. A new Guid keys the
        /// file, ValidateFileData checks the stored data, FileValidating runs and PersistFile
        /// follows. Any exception after saving deletes the stored file and is rethrown.
        /// </summary>
        UploaderEventArgs ProcessUploadedFile(int filesize, string filename, string contentType, string tempFilePath, Stream stream)
        {
            filename = UploaderUtilities.GetFileName(filename);
            ValidateFile(filesize, filename, contentType);
            Guid guid = Guid.NewGuid();

            UploaderProvider transfer = GetUploaderProvider();

            using (Impersonate())
            {

                // A temp file path, when given, is used in preference to the stream.
                if (tempFilePath != null)
                    transfer.Save(guid, filename, tempFilePath);
                else
                    transfer.Save(guid, filename, stream);
                try
                {
                    ValidateOption.ValidateFileData(transfer, guid);
                    UploaderEventArgs args = new UploaderEventArgs(this, guid, filename);
                    OnFileValidating(args);
                    args.PersistFile();
                    return args;
                }
                catch
                {
                    transfer.Delete(guid);
                    throw;
                }
            }
        }
        #endregion

        #region IPostBackEventHandler Members

        void System.Web.UI.IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
        }
        #endregion

        #region IPostBackDataHandler Members

        /// <summary>
        /// Records which step first handled post data in this request. Once set, LoadPostData and
        /// CheckPostBackData return at once, so files are processed at most once per request even
        /// though LoadPostData, LoadComplete, Page_PreRender and OnPreRender all try.
        /// </summary>
        string _PostBackStage = null;
        string _PostBackData = null;
        /// <summary>
        /// Legacy browsers are skipped without claiming the stage, so Page_LoadComplete runs the
        /// legacy path. Otherwise the stage is claimed even when the hidden value is empty, which
        /// stops later CheckPostBackData calls. A non-empty value returns true so the page calls
        /// RaisePostDataChangedEvent.
        /// </summary>
        bool System.Web.UI.IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (_PostBackStage != null) return false;

            if (!IsBrowserSupportUploadScript) return false;
            _PostBackStage = "LoadPostData";
            _PostBackData = postCollection[postDataKey];
            if (UploaderUtilities.IsNullOrEmpty(_PostBackData))
                return false;
            return true;
        }



        void System.Web.UI.IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            // Acts only when LoadPostData claimed the stage, processing the Guid list it saved.
            if (_PostBackStage != "LoadPostData") return;
            if (!IsBrowserSupportUploadScript)
            {
                ProcessPostedFilePostMode();
                return;
            }
            OnPostBackDataChanged(_PostBackData);
        }
        /// <summary>
        /// Lets page code force processing early, for example in its own Load handler, so
        /// FileUploaded has already run when that code continues. Later calls in the same request
        /// do nothing.
        /// </summary>
        public void CheckPostBackData()
        {
            CheckPostBackData("CheckPostBackData");
        }
        /// <summary>
        /// Claims the stage under the given label. Legacy browsers go through
        /// ProcessPostedFilePostMode. Otherwise the hidden input's value is read straight from the
        /// form, which covers requests where LoadPostData was never called.
        /// </summary>
        void CheckPostBackData(string postBackStage)
        {
            if (_PostBackStage != null) return;
            _PostBackStage = postBackStage;
            if (!IsBrowserSupportUploadScript)
            {
                ProcessPostedFilePostMode();
                return;
            }
            string files = Context.Request.Form[UniqueID];
            if (UploaderUtilities.IsNullOrEmpty(files)) return;
            OnPostBackDataChanged(files);
        }

        void OnPostBackDataChanged(string files)
        {

            // The value is a slash-separated list of Guid strings, such as "a/b/c". Guids already
            // listed in ViewState["processeditems"] are blanked, so if b was handled on an earlier
            // postback, fileCount drops from 3 to 2 and only a and c go on. Any entry that is not
            // a Guid makes the Guid constructor throw FormatException.
            if (UploaderUtilities.IsNullOrEmpty(files))
                return;
            string[] filelist = files.Split('/');
            int fileCount = filelist.Length;


            //去除已经处理过的项
            ArrayList items = (ArrayList)ViewState["processeditems"];
            if (items != null)
            {
                for (int i = 0; i < filelist.Length; i++)
                {
                    if (items.Contains(new Guid(filelist[i])))
                    {
                        filelist[i] = null;
                        fileCount--;
                    }
                }
            }
            else
            {
                items = new ArrayList();
            }
            //------------------


            if (fileCount == 0)//没有被处理过的项
                return;

            // Compacts the remaining entries in order and records them as processed before any
            // event fires, so a handler that throws still leaves them marked in ViewState.
            Guid[] newfilelist = new Guid[fileCount];
            int d = 0;
            for (int i = 0; i < filelist.Length; i++)
            {
                if (filelist[i] != null)
                {
                    newfilelist[d] = new Guid(filelist[i]);
                    d++;
                }
            }

            foreach (Guid g in newfilelist)
                items.Add(g);
            ViewState["processeditems"] = items;



            UploaderProvider transfer = GetUploaderProvider();
            using (Impersonate())
            {

                bool requireComplete = RequireUploadCompleted;
                ArrayList list = null;

                for (int i = 0; i < newfilelist.Length; i++)
                {
                    Guid guid = newfilelist[i];

                    string fileOriginalName;
                    int fileSize;
                    bool isValidated;
                    // Guids the provider does not know are skipped silently. Each known file gets
                    // its own ClientData from the form field named with its Guid, then passes
                    // through ValidateUploadedFile and FileUploaded. When an UploadCompleted
                    // handler exists, the file is also collected for one batch call after the
                    // loop.
                    if (transfer.GetInfo(guid, out fileOriginalName, out fileSize, out isValidated))
                    {
                        UploaderEventArgs e = new UploaderEventArgs(this, guid, fileOriginalName);
                        e.ClientData = Context.Request.Form["_AjaxUploaderClientData_" + guid.ToString()];

                        ValidateUploadedFile(transfer, e);

                        if (requireComplete)
                        {
                            if (list == null)
                                list = new ArrayList();
                            list.Add(e);
                        }
                    }
                }


                // UploadCompleted fires once per postback with every file handled in the loop, and
                // not at all when the provider knew none of them.
                if (requireComplete)
                {
                    if (list != null && list.Count > 0)
                    {
                        UploaderEventArgs[] dat = (UploaderEventArgs[])list.ToArray(typeof(UploaderEventArgs));
                        OnUploadCompleted(dat);
                    }
                }
            }








        }


        /// <summary>
        /// CheckLicense and ValidatePersisted run before FileUploaded, so an exception from either
        /// stops the event and propagates to the caller.
        /// </summary>
        void ValidateUploadedFile(UploaderProvider transfer, UploaderEventArgs e)
        {
            UploaderUtilities.CheckLicense(Context);
            e.ValidatePersisted();
            OnFileUploaded(e);
        }
        #endregion

        #region Modern Browser Process

        /// <summary>
        /// Parses the user agent on every read. Windows IE needs version 5.5 or later, so IE 5.0
        /// falls back to the plain file input while IE 6 gets the script widget. Firefox, Opera,
        /// Safari and Chrome always qualify; Mac IE and unrecognised agents do not. Render,
        /// OnPreRender and the post-data methods all consult it, so they agree within one request.
        /// </summary>
        protected bool IsBrowserSupportUploadScript
        {
            get
            {
                BrowserInfo b = new BrowserInfo(Context.Request.UserAgent);
                switch (b.Type)
                {
                    case BrowserInfo.BrowserType.WinIE:
                        return b.Version >= 5.5M;
                    case BrowserInfo.BrowserType.Firefox:
                    case BrowserInfo.BrowserType.Opera:
                    case BrowserInfo.BrowserType.Safari:
                    case BrowserInfo.BrowserType.Chrome:
                        return true;
                    case BrowserInfo.BrowserType.Unknown:
                    case BrowserInfo.BrowserType.MacIE:
                    default:
                        return false;
                }
            }
        }


        /// <summary>
        /// Known types map to fixed names; any other enum value falls back to its ToString.
        /// </summary>
        public string GetBrowserType()
        {
            BrowserInfo.BrowserType t = new BrowserInfo(Context.Request.UserAgent).Type;
            switch (t)
            {
                case BrowserInfo.BrowserType.WinIE:
                    return "WinIE";
                case BrowserInfo.BrowserType.Firefox:
                    return "Firefox";
                case BrowserInfo.BrowserType.Chrome:
                    return "Chrome";
                case BrowserInfo.BrowserType.Safari:
                    return "Safari";
                case BrowserInfo.BrowserType.Opera:
                    return "Opera";
                case BrowserInfo.BrowserType.MacIE:
                    return "MacIE";
                case BrowserInfo.BrowserType.Unknown:
                    return "Unknown";
                default:
                    return t.ToString();
            }

        }

        public decimal GetBrowserVersion()
        {
            return new BrowserInfo(Context.Request.UserAgent).Version;
        }

        void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// LoadComplete runs after all page Load handlers, so posted files not yet handled by
        /// LoadPostData are processed before PreRender.
        /// </summary>
        void Page_LoadComplete(object sender, EventArgs e)
        {
            CheckPostBackData("Page_LoadComplete");
        }

        void Page_PreRender(object sender, EventArgs e)
        {
            CheckPostBackData("OnPreRender");
        }

        /// <summary>
        /// Processes post data if nothing did so yet, then runs provider maintenance under
        /// impersonation. A maintenance exception is written into the page as an HTML comment
        /// instead of failing the request.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            this.EnsureChildControls();
            CheckPostBackData("OnPreRender");
            base.OnPreRender(e);
            try
            {
                using (Impersonate())
                    GetUploaderProvider().MaintainIfDue();
            }
            catch (Exception ex)
            {
                Page.RegisterClientScriptBlock("uploadermaintainexception", "<!--Uploader Maintain Exception:\r\n" + ex.ToString() + "\r\n-->");
            }
            // A legacy browser posts the file with the form, which needs multipart/form-data; an
            // enctype already set on the form is left alone. RegisterRequiresPostBack makes the
            // page call LoadPostData on the following postback. The insert, cancel and progress
            // controls are then removed from the output.
            if (!IsBrowserSupportUploadScript)
            {
                //Add EncType for legacy browser.
                HtmlForm f = null;
                for (Control c = this.Parent; c != null; c = c.Parent)
                {
                    f = c as HtmlForm;
                    if (f != null)
                        break;
                }
                if (f != null && UploaderUtilities.IsNullOrEmpty(f.Enctype))
                {
                    f.Enctype = "multipart/form-data";
                }
                Page.RegisterRequiresPostBack(this);

                HideControl(InsertButtonID, false);
                HideControl(CancelButtonID, false);
                HideControl(ProgressCtrlID, false);
                HideControl(ProgressTextID, false);
                return;
            }

            if (!IsAspNetAJAX)
            {
                string initScriptUrl = ResolveUrl(LicenseValidator.GetResourceHandler(Context) + "?type=script&_ver=" + UploaderUtilities.AssemblyFileTime.Ticks.ToString());
                Page.RegisterClientScriptBlock("GartaTra_Uploader_js", "<script type='text/javascript' src='" + HttpUtility.HtmlEncode(initScriptUrl) + "'></script>");
            }

            // In script mode these three controls stay in the output but are styled display:none;
            // the insert control is not touched.
            HideControl(CancelButtonID, true);
            HideControl(ProgressCtrlID, true);
            HideControl(ProgressTextID, true);
        }

        /// <summary>
        /// manualHide true sets display:none on HTML or web controls and leaves other control types
        /// unchanged. false sets Visible to false, so the control is not rendered at all. An empty
        /// ID, or one found neither in this control nor in its NamingContainer, does nothing.
        /// </summary>
        void HideControl(string ControlID, bool manualHide)
        {
            if (UploaderUtilities.IsNullOrEmpty(ControlID)) return;
            Control control = FindControl(ControlID);
            if (control == null)
                control = NamingContainer.FindControl(ControlID);
            if (control != null)
            {
                if (manualHide)
                {
                    HtmlControl hc = control as HtmlControl;
                    if (hc != null)
                    {
                        hc.Style["display"] = "none";
                        return;
                    }
                    WebControl wc = control as WebControl;
                    if (wc != null)
                    {
                        wc.Style["display"] = "none";
                        return;
                    }
                }
                else
                {
                    control.Visible = false;
                }
            }

        }

        /// <summary>
        /// The file input is named UniqueID plus "$File", the key ProcessPostedFilePostMode reads
        /// back from Request.Files. The submit button carries this control's id and name, with
        /// InsertText as its caption.
        /// </summary>
        private void RenderWithoutScript(System.Web.UI.HtmlTextWriter writer)
        {
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, UniqueID + "$File");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "file");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "submit");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, InsertText);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Returns quietly when no file, no name or no stream came with the post. Otherwise the
        /// file passes through ProcessUploadedFile, then straight to FileUploaded and, when a
        /// handler is attached, an UploadCompleted batch of one. All of this happens in the same
        /// request, because this mode has no hidden Guid list.
        /// </summary>
        private void ProcessPostedFilePostMode()
        {
            RequestFileGuard.CheckAllowRequestFiles();
            System.Web.HttpPostedFile hpf = Context.Request.Files[UniqueID + "$File"];
            if (hpf == null) return;
            if (UploaderUtilities.IsNullOrEmpty(hpf.FileName)) return;
            if (hpf.InputStream == null) return;
            UploaderEventArgs args = ProcessUploadedFile(hpf.ContentLength, hpf.FileName, hpf.ContentType, null, hpf.InputStream);
            UploaderProvider provider = this.GetUploaderProvider();
            using (Impersonate())
            {
                ValidateUploadedFile(provider, args);
                if (RequireUploadCompleted)
                    OnUploadCompleted(new UploaderEventArgs[] { args });
            }
        }
        #endregion

        #region IAjaxUploader Members
        string IAjaxUploader.GetTempDirectory()
        {
            return GetTempDirectory();
        }
        #endregion

        #region API - GetUploadedFile
        /// <summary>
        /// The public lookup always requires a validated file.
        /// </summary>
        public MvcUploadFile GetUploadedFile(Guid guid)
        {
            return GetUploadedFile(guid, true);
        }

        /// <summary>
        /// Returns null when the provider has no entry for the Guid. With mustValidated,
        /// CheckLicense runs and an unvalidated file throws; without it, the file is returned
        /// either way. The result carries this control, the stored name, the length and the Guid.
        /// </summary>
        internal MvcUploadFile GetUploadedFile(Guid guid, bool mustValidated)
        {
            string fileName;
            int length;
            bool isValidated;

            if (!GetUploaderProvider().GetInfo(guid, out fileName, out length, out isValidated))
                return null;
            if (mustValidated)
            {
                UploaderUtilities.CheckLicense(Context);
                if (!isValidated)
                    throw new Exception("This file is not validated!");
            }
            MvcUploadFile f = new MvcUploadFile();
            f.uploader = this;
            f.fileName = fileName;
            f.length = length;
            f._guid = guid;

            return f;
        }

        #endregion


        /// <summary>
        /// Public, static and not readonly, so an assignment anywhere changes the style block that
        /// every uploader in the application writes at the start of RenderWithScript.
        /// </summary>
        public static string SharedStyleText = @"<style>
.uploaderattachments{
	border-collapse: separate!important;
}
.uploadergrid {
	font-family: ""Segoe UI"", Helvetica, Arial, sans-serif;
	background: #fff;
	border-collapse: separate;
	text-align: left;
	border: 1px solid #DDDDDD;
	border-radius: 5px;
	margin: 8px 0;
}

.uploadergrid td, .uploadergrid th {
	padding:6px 0px 6px 5px;
	color: #333333;
	font-size: 14px;
	border-bottom: 1px solid #EFEFEF;
	font-weight: normal;
}
.uploadergrid td:last-child,.uploadergrid th:last-child{
	padding-right:5px;
}
.uploadergrid td:first-child {
	border-left: none;
}
.uploadergrid tr:last-child td {
	border-bottom: none;
}
.uploadergrid tr:first-child td:first-child, .uploadergrid tr:first-child th:first-child {
	border-top-left-radius: 5px;
}
.uploadergrid tr:last-child td:first-child, .uploadergrid tr:last-child th:first-child {
	border-bottom-left-radius: 5px;
}

.uploadergrid tr:first-child td:last-child, .uploadergrid tr:first-child th:last-child {
	border-top-right-radius: 5px;
}
.uploadergrid tr:last-child td:last-child, .uploadergrid tr:last-child th:last-child {
	border-bottom-right-radius: 5px;
}

.uploaderprogress {
}
.uploaderprogresstext {
	font-family: ""Segoe UI"", Helvetica, Arial, sans-serif;
	font-size:14px;
	text-align: center;
    line-height:20px;
}

.uploaderprogressinfotext {
	font-family: ""Segoe UI"", Helvetica, Arial, sans-serif;
	font-size:13px;
	padding: 3px 0 3px 0;
}
.uploaderprogressclassic {
	border: 1px solid #bbbbbb;
	background-color: #e7e7e7;
	box-shadow: inset 0 1px 2px rgba(0, 0, 0, 0.1);
}

.uploaderprogressmodern {
	background-color: #f5f5f5;
    border-radius: 4px;
    -webkit-box-shadow: inset 0 1px 2px rgba(0,0,0,.1);
    box-shadow: inset 0 1px 2px rgba(0,0,0,.1); 
	border-radius:4px;
	rem-border: 1px solid #bbbbbb;
	rem-border-radius:4px;
}

.uploaderprogressmodern .uploaderprogressleft {
	background-color: #5cb85c;
	border-top-left-radius: 4px;
	border-bottom-left-radius: 4px;
}

.uploaderprogressmodern .uploaderprogressright {
	border-top-right-radius: 4px;
	border-bottom-right-radius: 4px;
}

</style>";
    }
}
