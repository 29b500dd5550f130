using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Web;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Security.Principal;
using System.IO.Compression;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Cryptography;

namespace GartaTra
{    
    [ParseChildren(true)]
    [DefaultEvent("UploadCompleted")]
    [PersistChildren(false)]
    public abstract class UploaderBase : Control, IPostBackEventHandler, IPostBackDataHandler,IAjaxUploader
    {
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

        public const string UPLOAD_EXTENSION = "resx";

        const  string _TempUploadFolder = "~/UploaderTemp";

        UploaderProvider uploaderProvider;
        string _ValidationClientData;
        UploaderValidateOption _ValidateOption = new UploaderValidateOption();
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public UploaderValidateOption ValidateOption { get { return _ValidateOption; } }

        public UploaderBase()
        {
            string extensions = UploadHelper.AppSettings["GartaTra.AjaxUploader.DefaultExtensions"];
            if (extensions != null)
            {
                ValidateOption.AllowedFileExtensions = extensions;
            }
        }

        /// <summary>
        /// Created once per control instance and registered with the upload module for this
        /// request. ClearResources disposes it and resets the field, so a later call creates a new
        /// one.
        /// </summary>
        public UploaderProvider GetUploaderProvider()
        {
            if (uploaderProvider != null)
            {
                return uploaderProvider;
            }

            // Impersonation stays on unless the app setting is exactly "False"; the comparison is
            // case-sensitive.
            bool impersonate = true;
            if (UploadHelper.AppSettings["GartaTra.AjaxUploader.ImpersonateControl"] == "False")
            {
                impersonate = false;
            }

            uploaderProvider = UploaderProvider.CreateProvider(Context,this,impersonate);
            UploadModule.RegisterProvider(Context, uploaderProvider);

            return uploaderProvider;
        }

        public IDisposable Impersonate()
        {
            return Impersonation.Impersonate();
        }
        #region  Control properties
        
        [DefaultValue("")]
        public string ButtonOnClickScript
        {
            get
            {
                object obj = ViewState["ButtonOnClickScript"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ButtonOnClickScript"] = value; }
        }
        [DefaultValue("Cancel all Uploads")]
        [Category("Localize")]
        public string CancelAllMsg
        {
            get
            {
                object obj = ViewState["CancelAllMsg"];
                if (obj != null)
                    return (string)obj;
                return "Cancel all Uploads";
            }
            set { ViewState["CancelAllMsg"] = value; }
        }
        [DefaultValue("Cancel upload")]
        [Category("Localize")]
        public string CancelUploadMsg
        {
            get
            {
                object obj = ViewState["CancelUploadMsg"];
                if (obj != null)
                    return (string)obj;
                return "Cancel upload";
            }
            set { ViewState["CancelUploadMsg"] = value; }
        }
        [DefaultValue("")]
        [Category("Localize")]
        public string UploadProcessingMsg
        {
            get
            {
                object obj = ViewState["UploadProcessingMsg"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["UploadProcessingMsg"] = value; }
        }
        [DefaultValue("{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.")]
        [Category("Localize")]
        public string FileTooLargeMsg
        {
            get
            {
                object obj = ViewState["FileTooLargeMsg"];
                if (obj != null)
                    return (string)obj;
                return "{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.";
            }
            set { ViewState["FileTooLargeMsg"] = value; }
        }
        [DefaultValue("The maximum number of files allowed to be uploaded is set to {0}.")]
        [Category("Localize")]
        public string MaxFilesLimitMsg
        {
            get
            {
                object obj = ViewState["MaxFilesLimitMsg"];
                if (obj != null)
                    return (string)obj;
                return "The maximum number of files allowed to be uploaded is set to {0}.";
            }
            set { ViewState["MaxFilesLimitMsg"] = value; }
        }
        [DefaultValue("Unable to select so many files at once. The total file name length cannot exceed 32kb.")]
        [Category("Localize")]
        public string WindowsDialogLimitMsg
        {
            get
            {
                object obj = ViewState["WindowsDialogLimitMsg"];
                if (obj != null)
                    return (string)obj;
                return "Unable to select so many files at once. The total file name length cannot exceed 32kb.";
            }
            set { ViewState["WindowsDialogLimitMsg"] = value; }
        }
        [DefaultValue("")]
        [Category("Localize")]
        public string FileTypeNotSupportMsg
        {
            get
            {
                object obj = ViewState["FileTypeNotSupportMsg"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["FileTypeNotSupportMsg"] = value; }
        }
        [DefaultValue("Uploading..")]
        [Category("Localize")]
        public string UploadingMsg
        {
            get
            {
                object obj = ViewState["UploadingMsg"];
                if (obj != null)
                    return (string)obj;
                return "Uploading..";
            }
            set { ViewState["UploadingMsg"] = value; }
        }
        [DefaultValue("")]
        [Obsolete("Please use UploadAddonWarningImage",false)]
        [Browsable(false)]
        [Category("Localize")]
        public string FlashWarningImage
        {
            get { return this.UploadAddonWarningImage; }
            set { this.UploadAddonWarningImage = value; }
        }
        public string UploadAddonWarningImage
        {
            get
            {
                object obj = ViewState["UploadAddonWarningImage"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["UploadAddonWarningImage"] = value; }
        }
        public string UploadAddonButtonImage
        {
            get
            {
                object obj = ViewState["UploadAddonButtonImage"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["UploadAddonButtonImage"] = value; }
        }
        [DefaultValue(UploadAddonButtonMode.Auto)]
        public UploadAddonButtonMode UploadAddonButtonMode
        {
            get
            {
                object obj = ViewState["UploadAddonButtonMode"];
                if (obj != null)
                    return (UploadAddonButtonMode)obj;
                return UploadAddonButtonMode.Auto;
            }
            set { ViewState["UploadAddonButtonMode"] = value; }
        }
        [DefaultValue(true)]
        public bool UploadAddonButtonShowText
        {
            get
            {
                object obj = ViewState["UploadAddonButtonShowText"];
                if (obj != null)
                    return (bool)obj;
                return true;
            }
            set { ViewState["UploadAddonButtonShowText"] = value; }
        }
        [DefaultValue("")]
        public string FlashUploadPage
        {
            get
            {
                object obj = ViewState["FlashUploadPage"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["FlashUploadPage"] = value; }
        }
        [DefaultValue(false)]
        public bool FlashLoadMode
        {
            get
            {
                object obj = ViewState["FlashLoadMode"];
                if (obj != null)
                    return (bool)obj;
                return false;
            }
            set { ViewState["FlashLoadMode"] = value; }
        }
        [DefaultValue("")]
        public string DialogFilter
        {
            get
            {
                object obj = ViewState["DialogFilter"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["DialogFilter"] = value; }
        }
        [DefaultValue("")]
        public string DialogAccept
        {
            get
            {
                object obj = ViewState["DialogAccept"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["DialogAccept"] = value; }
        }
        [Description(@"%P% = percent,%T% = seconds remain,%F% = filename. %SEND% = uploaded size , %SIZE% = file size , %KBPS% means KB/s , %KBPS% = B/s 
 For example : ""%F%.. %P% %SEND%/%SIZE% , %KBPS% , %T% seconds left.""")]
        [Category("Localize")]
        [DefaultValue("")]
        public string ProgressTextTemplate
        {
            get 
            {
                object obj = ViewState["ProgressTextTemplate"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressTextTemplate"] = value; }
        }
        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the queue table is displayed.")]
        public bool ShowQueueTable
        {
            get
            {
                object obj = ViewState["ShowQueueTable"];
                if (obj != null)
                    return (bool)obj;
                return true;
            }
            set { ViewState["ShowQueueTable"] = value; }
        }
        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the progress bar is displayed.")]
        public bool ShowProgressBar
        {
            get
            {
                object obj = ViewState["ShowProgressBar"];
                if (obj != null)
                    return (bool)obj;
                return true;
            }
            set { ViewState["ShowProgressBar"] = value; }
        }
        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the progress information is displayed when uploading.")]
        public bool ShowProgressInfo
        {
            get
            {
                object obj = ViewState["ShowProgressInfo"];
                if (obj != null)
                    return (bool)obj;
                return true;
            }
            set { ViewState["ShowProgressInfo"] = value; }
        }
        [DefaultValue(UploadType.Auto)]
        public UploadType UploadType
        {
            get
            {
                object obj = ViewState["UploadType"];
                if (obj != null)
                    return (UploadType)obj;
                return UploadType.Auto;
            }
            set { ViewState["UploadType"] = value; }
        }
        [DefaultValue("")]
        public string UploadTypePriority
        {
            get
            {
                object obj = ViewState["UploadTypePriority"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["UploadTypePriority"] = value; }
        }
        [DefaultValue("")]
        public string UploaderDebug
        {
            get
            {
                object obj = ViewState["UploaderDebug"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["UploaderDebug"] = value; }
        }
        [DefaultValue(UploadCursor.Auto)]
        public virtual UploadCursor UploadCursor
        {
            get
            {
                object obj = ViewState["UploadCursor"];
                if (obj != null)
                    return (UploadCursor)obj;
                return UploadCursor.Auto;
            }
            set { ViewState["UploadCursor"] = value; }
        }
        [DefaultValue(false)]
        public virtual bool ManualStartUpload
        {
            get
            {
                object obj = ViewState["ManualStartUpload"];
                if (obj != null)
                    return (bool)obj;
                return false;
            }
            set { ViewState["ManualStartUpload"] = value; }
        }
        [DefaultValue(false)]
        public virtual bool ShowFrameBrowseButton
        {
            get
            {
                object obj = ViewState["ShowFrameBrowseButton"];
                if (obj != null)
                    return (bool)obj;
                return false;
            }
            set { ViewState["ShowFrameBrowseButton"] = value; }
        }
        [DefaultValue(false)]
        public virtual bool MultipleFilesUpload
        {
            get
            {
                object obj = ViewState["MultipleFilesUpload"];
                if (obj != null)
                    return (bool)obj;
                return false;
            }
            set { ViewState["MultipleFilesUpload"] = value; }
        }
        [DefaultValue(-1)]
        public virtual int MaxFilesLimit
        {
            get
            {
                object obj = ViewState["MaxFilesLimit"];
                if (obj != null)
                    return (int)obj;
                return -1;
            }
            set 
            {
                // Zero and negative values both become -1, which means no limit. Render only emits
                // MaxFilesLimit when the value is not -1.
                if (value < 0 || value == 0)
                {
                    value = -1;
                }
                ViewState["MaxFilesLimit"] = value;
            }
        }
        protected virtual int GetUploadedFileCount()
        {
            return 0;
        }
        [DefaultValue(2)]
        public int NumFilesShowQueueUI
        {
            get
            {
                object obj = ViewState["NumFilesShowQueueUI"];
                if (obj != null)
                    return (int)obj;
                return 2;
            }
            set { ViewState["NumFilesShowQueueUI"] = value; }
        }
        [DefaultValue(2)]
        public int NumFilesShowCancelAll
        {
            get
            {
                object obj = ViewState["NumFilesShowCancelAll"];
                if (obj != null)
                    return (int)obj;
                return 2;
            }
            set { ViewState["NumFilesShowCancelAll"] = value; }
        }


        [Bindable(true)]
        [Category("Appearance")]
        [DefaultValue(500)]
        public int ProgressPanelWidth
        {
            get
            {
                object obj = ViewState["ProgressPanelWidth"];
                if (obj != null)
                    return (int)obj;
                return 500;
            }
            set { ViewState["ProgressPanelWidth"] = value; }
        }
        [Bindable(true)]
        [Category("Appearance")]
        [DefaultValue(21)]
        public int ProgressBarHeight
        {
            get
            {
                object obj = ViewState["ProgressBarHeight"];
                if (obj != null)
                    return (int)obj;
                return 21;
            }
            set { ViewState["ProgressBarHeight"] = value; }
        }
        [Bindable(true)]
        [Category("Appearance")]
        [DefaultValue("padding-left:3px;font:normal 13px 'Segoe UI';")]
        public string ProgressInfoStyle
        {
            get
            {
                object obj = ViewState["ProgressInfoStyle"];
                if (obj != null)
                    return (string)obj;
                return "padding-left:3px;font:normal 13px 'Segoe UI';";
            }
            set { ViewState["ProgressInfoStyle"] = value; }
        }
        [DefaultValue(ProgressBarType.Modern)]
        [Category("Appearance")]
        public ProgressBarType ProgressBarStyle
        {
            get
            {
                object obj = ViewState["ProgressBarStyle"];
                if (obj != null)
                    return (ProgressBarType)obj;
                return ProgressBarType.Modern;
            }
            set { ViewState["ProgressBarStyle"] = value; }
        }
        [DefaultValue("")]
        [Category("Appearance")]
        public string ProgressBarBackgroundImage
        {
            get
            {
                object obj = ViewState["ProgressBarBackgroundImage"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressBarBackgroundImage"] = value; }
        }
        [DefaultValue("")]
        [Category("Appearance")]
        public string ProgressBarColor
        {
            get
            {
                object obj = ViewState["ProgressBarColor"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressBarColor"] = value; }
        }
        [DefaultValue("")]
        [Category("Appearance")]
        public string ProgressBarBorderStyle
        {
            get
            {
                object obj = ViewState["ProgressBarBorderStyle"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressBarBorderStyle"] = value; }
        }
        [DefaultValue("")]
        [Category("Appearance")]
        public string ProgressPicture
        {
            get
            {
                object obj = ViewState["ProgressPicture"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressPicture"] = value; }
        }
        [DefaultValue("Upload a file")]
        [Description("")]
        public virtual string InsertText
        {
            get
            {
                object obj = ViewState["InsertText"];
                if (obj != null)
                    return (string)obj;
                return "Upload a file";
            }
            set { ViewState["InsertText"] = value; }
        }
        [DefaultValue("")]
        [Description("")]
        public virtual string InputboxCSSText
        {
            get
            {
                object obj = ViewState["InputboxCSSText"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["InputboxCSSText"] = value; }
        }
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [DefaultValue("")]
        [Category("Control")]
        public string InsertButtonID
        {
            get
            {
                object obj = ViewState["InsertButtonID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["InsertButtonID"] = value; }
        }

        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        [DefaultValue("")]
        [Category("Control")]
        public string CancelButtonID
        {
            get
            {
                object obj = ViewState["CancelButtonID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["CancelButtonID"] = value; }
        }


        [DefaultValue("")]
        [Category("Control")]
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        public string ProgressTextID
        {
            get
            {
                object obj = ViewState["ProgressTextID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressTextID"] = value; }
        }

        [DefaultValue("")]
        [Category("Control")]
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        public string ProgressCtrlID
        {
            get
            {
                object obj = ViewState["ProgressCtrlID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["ProgressCtrlID"] = value; }
        }

        [DefaultValue("")]
        [Category("Control")]
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        public string QueuePanelID
        {
            get
            {
                object obj = ViewState["QueuePanelID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["QueuePanelID"] = value; }
        }

        [DefaultValue("")]
        [Category("Control")]
        [Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
        public string DropZoneID
        {
            get
            {
                object obj = ViewState["DropZoneID"];
                if (obj != null)
                    return (string)obj;
                return string.Empty;
            }
            set { ViewState["DropZoneID"] = value; }
        }
        #endregion
        #region Render

        bool IsAddonScriptRendered
        {
            get { return true; }
        }
        private string GetImageOnLoadScript()
        {
            string script = "this.style.display=&quot;none&quot; ; ";

            return script + GetAjaxUploaderInitializeScript();
        }
        private string GetAjaxUploaderInitializeScript()
        {
            string scriptUrl = ResolveUrl(UploaderConfig.GetResourceHandler(Context) + "?type=script&_ver=" + UploadHelper.AssemblyFileTime.Ticks);

            // Loads the client script by XMLHttpRequest and evals it when it is not already on the
            // page. The assembly time ticks in the URL change the URL whenever the assembly file
            // changes. Single quotes are encoded as well, because HtmlEncode leaves them.
            return HttpUtility.HtmlEncode(@"if(window.GartaTra_AjaxUploader_Initialize){window.GartaTra_AjaxUploader_Initialize(this.id)}else{var imgid=this.id;var xh=window.XMLHttpRequest?new XMLHttpRequest():new ActiveXObject('Microsoft.XMLHttp');xh.open('GET','" + scriptUrl + @"',true);xh.onreadystatechange=function(){if(xh.readyState==4){eval(xh.responseText);GartaTra_AjaxUploader_Initialize(imgid);}};xh.send('');}")
                            .Replace("'","&#39;");
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        string ImagePartID
        {
            get
            {
                return ClientID + "Image";
            }
        }
        protected bool IsDesignMode
        {
            get
            {
                // With a live Page and Context this is never design mode. Otherwise the Site chain
                // of each parent is checked.
                if (this.Page != null && this.Context!=null)
                    return false;

                for (Control c = this; c != null; c = c.Parent)
                {
                    if (c.Site != null && c.Site.DesignMode)
                        return true;
                }

                return false;
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            if (this.IsDesignMode)
            {
                RenderDesignMode(writer);
            }
            else
            {
                if (IsBrowserSupportUploadScript)
                {
                    Render_Script_Mode(writer);
                }
                else
                {
                    Render_NoScript_Mode(writer);
                }
            }
        }
        internal void RenderDesignModeInternal(HtmlTextWriter writer)
        {
            RenderDesignMode(writer);
        }


        protected virtual void RenderDesignMode(HtmlTextWriter writer)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#eeeeee");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("UploaderBase#" + this.ID);
            writer.RenderEndTag();


        }
        /// <summary>
        /// Writes a hidden input that carries the GUID list back on postback. It then writes an
        /// image whose attributes hold every client setting; its onload or onerror starts the
        /// client script.
        /// </summary>
        private void Render_Script_Mode(HtmlTextWriter writer)
        {
            writer.WriteLine(SharedStyleText);

           
            //UniqueID is required here,make sure everything is fine while used with datagrid.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID, true);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID, true);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute("autocomplete", "off");

            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            #region images

            // The image is hidden by inline style for every browser except Opera.
            if (this.Context.Request.Browser.Browser != "Opera")
            {
                writer.AddStyleAttribute("display", "none");
            }

            writer.AddAttribute("UniqueID", UniqueID, true);
            writer.AddAttribute("Namespace", typeof(UploaderBase).Namespace);
            writer.AddAttribute("Root", ResolveUrl("~/"));
            
            
            writer.AddAttribute("VerTicks", UploadHelper.AssemblyFileTime.Ticks.ToString());

            string str = this.FileTypeNotSupportMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("FileTypeNotSupportMsg", str);
            }
            str = this.FileTooLargeMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("FileTooLargeMsg", str);
            }
            str = this.MaxFilesLimitMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("MaxFilesLimitMsg", str);
            }
            str = this.WindowsDialogLimitMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("WindowsDialogLimitMsg", str);
            }
            str = this.CancelUploadMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("CancelUploadMsg", str);
            }
            str = this.CancelAllMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("CancelAllMsg", str);
            }
            str = this.UploadingMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("UploadingMsg", str);
            }
            str = this.UploadProcessingMsg;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("UploadProcessingMsg", str);
            }
            writer.AddAttribute("UploadAddonButtonMode", UploadAddonButtonMode.ToString());
            if (!this.UploadAddonButtonShowText)
            {
                writer.AddAttribute("UploadAddonButtonShowText", "0");
            }

            str = this.UploadAddonButtonImage;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("UploadAddonButtonImage", str);
            }
            str = this.UploadAddonWarningImage;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("UploadAddonWarningImage", str);
            }
            str = this.FlashUploadPage;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("FlashUploadPage", ResolveUrl(str));
            }
            str = this.DialogFilter;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("DialogFilter", str);
            }
            str = this.DialogAccept;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("DialogAccept", str);
            }
            str = this.ButtonOnClickScript;
            if (!UploadHelper.IsNullOrEmpty(str))
            {
                writer.AddAttribute("ButtonOnClickScript", str);
            }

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
            writer.AddAttribute("UploadType", this.UploadType.ToString());

            writer.AddAttribute("UploadCursor", this.UploadCursor.ToString());


            if (!UploadHelper.IsNullOrEmpty(this.UploadTypePriority))
            {
                writer.AddAttribute("UploadTypePriority", this.UploadTypePriority);
            }
            if (!UploadHelper.IsNullOrEmpty(this.UploaderDebug))
            {
                writer.AddAttribute("UploaderDebug", this.UploaderDebug);
            }
            if (this.FlashLoadMode)
            {
                writer.AddAttribute("FlashLoadMode", "1");
            }
            if (this.ManualStartUpload)
            {
                writer.AddAttribute("ManualStartUpload", "1");
            }
            if (this.ShowFrameBrowseButton)
            {
                writer.AddAttribute("ShowFrameBrowseButton", "1");
            }
            if (this.MultipleFilesUpload)
            {
                writer.AddAttribute("MultipleFilesUpload", "1");
            }
            // UploadedFileCount is sent with the limit so the client can count files already
            // uploaded against it. The base implementation reports 0.
            if (this.MaxFilesLimit != -1)
            {
                writer.AddAttribute("MaxFilesLimit", this.MaxFilesLimit.ToString());
                writer.AddAttribute("UploadedFileCount", this.GetUploadedFileCount().ToString());
            }
            // 2 is the client default, so the attribute is only written when the value differs
            // from it.
            if (this.NumFilesShowQueueUI != 2)
            {
                writer.AddAttribute("NumFilesShowQueueUI", this.NumFilesShowQueueUI.ToString());
            }
            if (this.NumFilesShowCancelAll != 2)
            {
                writer.AddAttribute("NumFilesShowCancelAll", this.NumFilesShowCancelAll.ToString());
            }
            writer.AddAttribute("ShowQueueTable", this.ShowQueueTable ? "1" : "0");
            writer.AddAttribute("ShowProgressBar", this.ShowProgressBar? "1" : "0");
            if (this.ShowProgressInfo)
            {
                writer.AddAttribute("ShowProgressInfo", "1");
                str = this.ProgressTextTemplate;
                if (!UploadHelper.IsNullOrEmpty(str))
                {
                    writer.AddAttribute("ProgressTextTemplate", str);
                }
            }


            writer.AddAttribute("PanelWidth", this.ProgressPanelWidth.ToString());
            writer.AddAttribute("BarHeight", this.ProgressBarHeight.ToString());
            writer.AddAttribute("InfoStyle", this.ProgressInfoStyle);
            writer.AddAttribute("BarStyle", this.ProgressBarStyle.ToString());
            if (!UploadHelper.IsNullOrEmpty(this.ProgressBarBackgroundImage))
            {
                writer.AddAttribute("BgImage", ResolveUrl(this.ProgressBarBackgroundImage));
            }

            if (!UploadHelper.IsNullOrEmpty(this.ProgressBarColor))
            {
                writer.AddAttribute("ProgressBarColor", this.ProgressBarColor);
            }
            if (!UploadHelper.IsNullOrEmpty(this.ProgressPicture))
            {
                writer.AddAttribute("ProgressPicture", ResolveUrl(this.ProgressPicture));
            }

            writer.AddAttribute("BorderStyle", this.ProgressBarBorderStyle);

            if (Page != null)
            {
                writer.AddAttribute("PostBackEventReference", Page.GetPostBackEventReference(this, string.Empty), true);

                AddControlIDToAttribute(writer, this.InsertButtonID, "InsertButtonID");
                AddControlIDToAttribute(writer, this.CancelButtonID, "CancelButtonID");
                AddControlIDToAttribute(writer, this.ProgressTextID, "ProgressTextID");
                AddControlIDToAttribute(writer, this.ProgressCtrlID, "ProgressCtrlID");
                AddControlIDToAttribute(writer, this.DropZoneID, "DropZoneID");
                AddControlIDToAttribute(writer, this.QueuePanelID, "QueuePanelID");
            }

            int maxsize = this.ValidateOption.GetMaxSizeKBWithConfig();
            if (maxsize > 0)
            {
                writer.AddAttribute("MaxSizeKB", maxsize.ToString());
            }

            if (!UploadHelper.IsNullOrEmpty(this.ValidateOption.AllowedFileExtensions))
            {
                writer.AddAttribute("Extensions", this.ValidateOption.AllowedFileExtensions, true);
            }

            if (!UploadHelper.IsNullOrEmpty(this.ValidateOption.AllowedFileRegExp))
            {
                writer.AddAttribute("FileRegExp", this.ValidateOption.AllowedFileRegExp, true);

            }

            writer.AddAttribute("InsertText", this.InsertText, true);//required here!

            writer.AddAttribute("InputboxCSSText", this.InputboxCSSText, true);


            // Carries the resolved temp folder to the client as a token. This is why rendering can
            // throw when no temp folder is writable.
            writer.AddAttribute("ContextValue", CreateSettings().ToSecureToken());

            if (!UploadModule.IsModuleRequest(Context))
            {
                writer.AddAttribute("UploadModuleNotInstall", "1");
            }

            writer.AddAttribute("ServerLang", "AspNet");

            // The image id is ClientID + "Image", so it differs from the hidden input's id.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ImagePartID , true);//required here!

            #region ForNTLM
      

            if (Context != null)
            {
                // Probes whether the trust level allows access to HttpWorkerRequest, and flags the
                // client when it does not.
                try
                {
                    ((IServiceProvider)Context).GetService(typeof(System.Web.HttpWorkerRequest));
                }
                catch (System.Exception )
                {
                    writer.AddAttribute("NoEnoughTrust","1");
                }

                if (Context != null && Context.User != null)
                {
                    string authorization = Context.Request.Headers["Authorization"];
                    if (authorization != null)
                    {
                        // The client is told when the request used NTLM or Negotiate
                        // authentication.
                        if (authorization.StartsWith("NTLM") || authorization.StartsWith("Negotiate"))
                        {
                            writer.AddAttribute("ForNTLM", "1");
                        }
                    }
                }

                writer.AddAttribute("ResourceHandler", ResolveUrl(UploaderConfig.GetResourceHandler(Context)));
                // The onload script is already HTML-encoded, so it is added without encoding.
                // onerror reuses it, so the script also loads when the image fails.
                writer.AddAttribute("onload", GetImageOnLoadScript(),false);
                writer.AddAttribute("onerror", "this.onload()");
                writer.AddAttribute("src", ResolveUrl(UploaderConfig.GetResourceHandler(Context)) + "?type=file&file=continuous.gif", true);
            }
            #endregion

            writer.RenderBeginTag(HtmlTextWriterTag.Img);
          


            writer.RenderEndTag();
            #endregion
        }

        /// <summary>
        /// Looks in this control first, then in its naming container. An id that is found nowhere
        /// is passed to the client as given.
        /// </summary>
        protected virtual void AddControlIDToAttribute(HtmlTextWriter writer, string buttonid,string buttonName)
        {
            if(!UploadHelper.IsNullOrEmpty(buttonid))
            {
                Control c = FindControl(buttonid);
                    
                if(c==null)
                {
                    c = NamingContainer.FindControl(buttonid);
                }
                if(c!=null)
                    writer.AddAttribute(buttonName, c.ClientID, true);
                else
                    writer.AddAttribute(buttonName, buttonid, true);
            }
            
        }

        #endregion
        public void SetValidationServerData(string data)
        {
            _ValidationClientData = data;
        }

        
        [Description("attach custom code to validate the uploading file")]
        public event UploaderEventHandler FileValidating;



        [Description("Fires after each file is uploaded and validated")]
        public  event UploaderEventHandler FileUploaded;

        [Description("fired when all files are uploaded and validated")]
        public event UploaderBatchEventHandler UploadCompleted;

        /// <summary>
        /// The client data is assigned before handlers run, so FileValidating handlers can read it.
        /// A handler that throws rejects the file.
        /// </summary>
        protected virtual void OnFileValidating(UploaderEventArgs args)
        {
            args.ClientData = Context.Request.Form["_AjaxUploaderClientData_"];

            if (FileValidating != null)
            {
                FileValidating(this, args);
            }
        }
        protected virtual void OnFileUploaded(UploaderEventArgs args)
        {
            if (FileUploaded != null)
            {
                FileUploaded(this, args);
            }
        }
        protected virtual bool RequireUploadCompleted
        {
            get
            {
                if (UploadCompleted != null)
                    return true;
                return false;
            }
        }
        protected virtual void OnUploadCompleted(UploaderEventArgs[] args)
        {
            if (UploadCompleted != null)
            {
                UploadCompleted(this, args);
            }
        }
        string _TempDirectory = _TempUploadFolder;
        bool _TempDirectory_IsSet = false;
        [DefaultValue(_TempUploadFolder)]
        public  string TempDirectory
        {
            // Null restores the default and clears the "set" flag, so the system temp folders
            // become eligible again in ResolveTempDirectory.
            set
            {
                if (value == null)
                {
                    _TempDirectory = _TempUploadFolder;
                    _TempDirectory_IsSet = false;
                }
                else
                {
                    _TempDirectory = value;
                    _TempDirectory_IsSet = true;
                }
            }
            get { return _TempDirectory; }


        }

        bool _AutoUseSystemTempFolder = true;
        [DefaultValue(true)]
        public bool AutoUseSystemTempFolder
        {
            get { return _AutoUseSystemTempFolder; }
            set { _AutoUseSystemTempFolder = value; }
        }
        /// <summary>
        /// Relative paths are mapped under the application root. A missing folder is created, and a
        /// false return covers both a failed create and a failed write check.
        /// </summary>
        bool CheckWritePermission(string physicalPath)
        {
            if (!UploadHelper.IsPhysicalPath(physicalPath))
            {
                physicalPath = Context.Server.MapPath(physicalPath);
            }

            if (!Directory.Exists(physicalPath))
            {
                try
                {
                    Directory.CreateDirectory(physicalPath);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            if (!UploadHelper.CheckWritePermission(physicalPath))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Order of choice: the web.config setting, which throws if it is not writable and never
        /// falls through; then, only when TempDirectory was not set and AutoUseSystemTempFolder is
        /// true, the system temp folder followed by WINDIR\TEMP; last, TempDirectory, which is
        /// "~/UploaderTemp" by default and throws if it is not writable.
        /// </summary>
        internal string ResolveTempDirectory()
        {
            // Runs under the impersonated identity, so write checks and folder creation test the
            // account that will write the files.
            using (this.Impersonate())
            {
                string temp = UploaderConfig.GetTempDirectoryFromSetting();

                if (!UploadHelper.IsNullOrEmpty(temp))
                {
                    if (this.CheckWritePermission(temp))
                    {
                        return temp;
                    }
                    throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
                }

                if (!_TempDirectory_IsSet && AutoUseSystemTempFolder)
                {
                    string path;

                    try
                    {
                        path = Path.Combine(Path.GetTempPath(), "AjaxUploaderTemp");

                        if (this.CheckWritePermission(path))
                        {
                            return path;
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                    // A SecurityException from either system-folder attempt falls through to the
                    // next choice rather than failing.
                    try
                    {
                        string windowsdir = null;
                        try
                        {
                             windowsdir = Environment.GetEnvironmentVariable("WINDIR");
                        }
                        catch
                        {
                        }
                        if (windowsdir != null)
                        {
                            path = Path.Combine(windowsdir, @"TEMP\AjaxUploaderTemp");

                            if (this.CheckWritePermission(path))
                            {
                                return path;
                            }
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                }


                temp = TempDirectory;

                if (this.CheckWritePermission(temp))
                {
                    return temp;
                }
                throw new ArgumentException("Unable to write to the temp directory.  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
            }
        }
        internal void ApplySettings(UploadStateToken setting, System.Web.HttpContext context)
        {

            if (setting == null)
                throw new ArgumentNullException("setting");

            // Only a non-null directory in the token overrides the control's value. Setting
            // TempDirectory also marks it as set, which disables the system temp fallback.
            if (setting.TempDirectory!=null)
            {
                this.TempDirectory = setting.TempDirectory;
            }
        }

        /// <summary>
        /// Resolves, and so checks or creates, the temp folder on every render of script mode,
        /// because Render_Script_Mode calls this for ContextValue.
        /// </summary>
        internal UploadStateToken CreateSettings()
        {
            UploadStateToken setting = new UploadStateToken();
            setting.TempDirectory = ResolveTempDirectory();
            return setting;
        }

        protected void SetAdvancedOption(string name, string value)
        {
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

        public void SetAdvancedOption(UploaderAdvancedOption name, string value)
        {
            ViewState["AO-" + name.ToString()] = value;
        }

        public string GetAdvancedOption(UploaderAdvancedOption name)
        {
            return ViewState["AO-" + name.ToString()] as string;
        }

        public static event EventHandler OnInstanceInit;
        /// <summary>
        /// App-settings advanced options are copied into ViewState as "AO-" entries at init.
        /// Render_Script_Mode emits each one as an "AdvancedOption…" attribute.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            foreach (string key in Enum.GetNames(typeof(UploaderAdvancedOption)))
            {
                string value = UploadHelper.AppSettings["GartaTra.AjaxUploader." + key];
                if (!UploadHelper.IsNullOrEmpty(value))
                {
                    SetAdvancedOption(key, value);
                }
            }

            string flashUploadPage = this.FlashUploadPage;
            if (UploadHelper.IsNullOrEmpty(flashUploadPage))
            {
                flashUploadPage = UploadHelper.AppSettings["GartaTra.AjaxUploader.FlashUploadPage"];
            }
            // A flash upload page, whether from the property or from config, also forces the
            // NoFlash option to "false".
            if (!UploadHelper.IsNullOrEmpty(flashUploadPage))
            {
                this.FlashUploadPage = flashUploadPage;
                SetAdvancedOption(UploaderAdvancedOption.NoFlash, "false");
            }
            // Subscribing to LoadComplete and PreRender gives CheckPostBackData extra chances to
            // run. ClearResources does not unsubscribe LoadComplete.
            this.Page.Load += page_Load;
            this.Page.LoadComplete+= page_LoadComplete;
            this.Page.PreRender+=page_PreRender;
            this.Page.Error+= page_Error;

            if (OnInstanceInit != null)
            {
                OnInstanceInit(this, e);
            }
            base.OnInit(e);
        }

        /// <summary>
        /// Runs from Dispose, from OnUnload and from page errors, and may run more than once. The
        /// provider is disposed at most once because the field is reset to null.
        /// </summary>
        void ClearResources()
        {
            this.Page.Load -= page_Load;
            this.Page.Error -= page_Error;
            this.Page.PreRender -= page_PreRender;

            if (this.uploaderProvider != null)
            {
                if (!this.uploaderProvider.IsDisposed)
                {
                    this.uploaderProvider.Dispose();
                }
                this.uploaderProvider = null;
            }
            
        }
        public override void Dispose()
        {
            ClearResources();
            base.Dispose();
        }
        protected override void OnUnload(EventArgs e)
        {
            ClearResources();
            base.OnUnload(e);
        }

        /// <summary>
        /// For upload-module POSTs, a page error is sent back through the upload protocol with
        /// status 200 and the response is ended, so the client gets the exception instead of an
        /// error page. Other requests keep the normal error handling.
        /// </summary>
        void page_Error(object sender, EventArgs e)
        {
            this.ClearResources();

            if (this.Context.Request.HttpMethod != "POST")
                return;
            if (UploadHelper.GetUploadParam(Context, "UseUploadModule") == null)
                return;

            // Clears any partial page output and headers first, so the reported error is the only
            // thing in the body.
            this.Context.Response.Clear();//clear all previous output and header
            this.Context.Response.StatusCode = 200;
            UploadModule.ReportException(this.Context, this.Context.Error, null);
            this.Context.Response.End();
        }

        /// <summary>
        /// Upload-module requests post back to the page itself. Every uploader on the page sees the
        /// request, so only the control whose UniqueID matches _UploadControlID answers it. Each
        /// branch ends the response, so the rest of the page lifecycle does not run.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            if (UploadHelper.IsNullOrEmpty(UploadHelper.GetUploadParam(Context,"UseUploadModule")))
                return;

            if (UniqueID != UploadHelper.GetUploadParam(Context, "_UploadControlID"))
            {
                return;
            }

            // When present, this posted name takes the place of the file name sent with the file.
            string formFileName = Context.Request.Form["_AjaxUploaderFileName_"];

            // "verify" checks a file the add-on has already stored under _AddonGuid. Every other
            // request carries the file itself.
            if (UploadHelper.GetUploadParam(Context,"_Addon")=="verify")
            {
                VerifyUploadModuleUploadData(formFileName);
            }
            else
            {
                ProcessUploadRequest(formFileName);
            }
        }


        #region IAjaxUploader
        /// <summary>
        /// Takes the file from Request.Files when it has a name. Otherwise it uses the file the
        /// upload module streamed to disk and left in Context.Items under the TempFileUploader
        /// type. If neither is present it reports an error and ends the response.
        /// </summary>
        void ProcessUploadRequest(string formFileName)
        {
            int contentLength = 0;
            string filename = null;
            string contentType = null;
            string temppath = null;
            Stream stream = null;


     

            HttpPostedFile uploaded= null;
            if (Context.Request.Files.Count > 0)
            {
                //there have security risk,so just check once and save to UploadRequestData,
                //don't try to validate in UploadModule
                RequestGuard.CheckAllowRequestFiles();
                // Only the first posted file is used per request.
                uploaded = Context.Request.Files[0];
            }
   
            if (uploaded != null && !UploadHelper.IsNullOrEmpty(uploaded.FileName))
            {
                contentLength = uploaded.ContentLength;
                filename = uploaded.FileName;
                contentType = uploaded.ContentType;
                stream = uploaded.InputStream;
            }
            else
            {
                TempFileUploader sm = (TempFileUploader)Context.Items[typeof(TempFileUploader)];
                if (sm != null && sm.HasFile)
                {
                    contentLength = sm.FileLength;
                    filename = sm.FileName;
                    contentType = sm.FileType;
                    temppath = sm.TempFilePath;
                }
                else
                {

                    if (sm != null)
                    {
                        UploadModule.ReportError(Context, "Unable to find the uploaded file from StreamManager(sm!=null).", null);
                    }
                    else
                    {
                        UploadModule.ReportNoFile(Context);
                    }
                    this.Context.Response.End();

                    return;
                }
            }

            // An empty formFileName keeps the posted file name.
            if (!UploadHelper.IsNullOrEmpty(formFileName))
                filename = UploadHelper.GetFileName(formFileName);

            UploaderEventArgs data;
            try
            {
               data = ProcessUploadRequest(contentLength, filename, contentType, temppath, stream);
            }
            catch (Exception ex)
            {
                UploadModule.ReportException(Context, ex, this._ValidationClientData);
                Context.Response.End();
                return;
            }
            finally
            {
                // The input stream is closed on both success and failure. The temp-path branch has
                // no stream here.
                if (stream != null)
                    stream.Close();
            }


            // Reports the new file's GUID to the client. The client later posts that GUID back in
            // the hidden field, where ProcessUploadWithScript raises FileUploaded.
            UploadModule.ReportSuccess(Context, data.FileGuid, this._ValidationClientData);


            Context.Response.End();

        }
        /// <summary>
        /// The file name and either the stream or an existing temp path are required. The file goes
        /// through the same validation and storage as a posted one, then FileUploaded fires
        /// straight away.
        /// </summary>
        public void Upload(int filesize, string filename, Stream stream)
        {
            if (UploadHelper.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (stream == null)
                throw new ArgumentNullException("stream");

            UploaderEventArgs args = ProcessUploadRequest(filesize, filename, null, null, stream);
            args.EnsurePersisted();
            OnFileUploaded(args);
        }
        public void Upload(int filesize, string filename, string temppath)
        {
            if (UploadHelper.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (temppath == null)
                throw new ArgumentNullException("temppath");
            if (!File.Exists(temppath))
                throw new Exception("File not exists : parameter temppath");

            UploaderEventArgs args = ProcessUploadRequest(filesize, filename, null, temppath, null);
            args.EnsurePersisted();
            OnFileUploaded(args);
        }
        /// <summary>
        /// Verifies a file the add-on has already saved under _AddonGuid, then reports success or
        /// the exception for that GUID and ends the response.
        /// </summary>
        void VerifyUploadModuleUploadData(string filename)
        {
            System.Guid addonguid = new System.Guid(UploadHelper.GetUploadParam(Context, "_AddonGuid"));
            UploaderProvider up = this.GetUploaderProvider();

            using (this.Impersonate())
            {
                int filelength;
                string savefilename;
                bool isValidated;
                if (!up.GetInfo(addonguid, out savefilename, out filelength,out isValidated))
                {
                    // The provider has nothing for this GUID. A zero-length file is expected when
                    // the client flags _AddonEmpty, so an empty entry is stored for it. Otherwise
                    // the error cached for the GUID is reported, if one exists.
                    if (UploadHelper.GetUploadParam(Context, "_AddonEmpty") == "1")
                    {
                        //need save empty file
                        savefilename = UploadHelper.GetUploadParam(Context, "_AddonFileName");
                        savefilename = UploadHelper.GetFileName(savefilename);
                        filelength = 0;
                        isValidated = false;
                        up.Save(addonguid, savefilename, new MemoryStream());
                    }
                    else
                    {
                        //check exception

                        string ex = (string)Context.Cache["UploaderError:" + addonguid.ToString()];
                        if (!UploadHelper.IsNullOrEmpty(ex))
                        {
                            UploadModule.ReportError(Context, ex, null);
                        }
                        else
                        {
                            //this filename is not exists
                            UploadModule.ReportMissingFile(Context, up);
                        }
                        Context.Response.End();
                        return;
                    }
                }

                try
                {
                    savefilename = UploadHelper.GetFileName(savefilename);

                    // A posted name that differs from the stored one is applied only when the
                    // provider supports renaming. Without that, the stored name is kept and is the
                    // one validated.
                    if (!UploadHelper.IsNullOrEmpty(filename))
                    {
                        string reqname = UploadHelper.GetFileName(filename);
                        if (reqname != savefilename)
                        {
                            IUploaderRenameProvider rp = up as IUploaderRenameProvider;
                            if (rp != null)
                            {
                                rp.Rename(addonguid, reqname);

                                savefilename = reqname;
                            }
                        }
                    }

                    //Check size , shortname , invalid characters
                    ValidateRequest(filelength, savefilename, null);

                    ValidateOption.ValidateFileData(up, addonguid);


                    UploaderEventArgs args = new UploaderEventArgs(this, addonguid, savefilename);
                    OnFileValidating(args);


                    args.MarkAsPersisted();
                }
                catch (Exception ex)
                {
                    //try Addon delete file if invalid  :

                    try
                    {
                        // Cleanup failure is ignored, so that the original validation error is the
                        // one reported.
                        up.Delete(addonguid);
                    }
                    catch
                    {
                    }
                    UploadModule.ReportException(Context, ex, this._ValidationClientData);
                    Context.Response.End();
                    return;
                }

                UploadModule.ReportSuccess(Context, addonguid, this._ValidationClientData);

                Context.Response.End();
            }
        }
        /// <summary>
        /// Validates the name, size and type before storing, then stores the file under a new GUID
        /// and validates its contents. If content validation or a FileValidating handler throws,
        /// the stored file is deleted and the exception propagates. So a returned args always
        /// refers to a stored file that passed validation.
        /// </summary>
        UploaderEventArgs ProcessUploadRequest(int filesize,string filename,string filecontenttype, string temppath, Stream filestream)
        {
            // Reduces the name with GetFileName before validation, so the checks and the stored
            // name both use the reduced form.
            filename = UploadHelper.GetFileName(filename);

            this.ValidateRequest(filesize, filename,filecontenttype);

            System.Guid fileguid = Guid.NewGuid();


            UploaderProvider sp = GetUploaderProvider();
            using (this.Impersonate())
            {
                if (temppath != null)
                {
                    // Exactly one source is used. A non-null temppath wins, and the stream is
                    // ignored.
                    sp.Save(fileguid, filename, temppath);
                }
                else
                {
                    sp.Save(fileguid, filename, filestream);
                }

                try
                {
                    ValidateOption.ValidateFileData(sp, fileguid);

                    UploaderEventArgs args = new UploaderEventArgs(this, fileguid, filename);
                    OnFileValidating(args);

                    args.MarkAsPersisted();

                    return args;
                }
                catch 
                {
                    sp.Delete(fileguid);
                    throw ;
                }

            }
        }

        
        /// <summary>
        /// Checks run in order: size, regular expression, extension, MIME type, short name. The
        /// first failure throws with an "Error:" code message, which the callers pass to the client
        /// through ReportException.
        /// </summary>
        void ValidateRequest(int filesize, string filename, string filecontenttype)
        {
            int s = this.ValidateOption.GetMaxSizeKBWithConfig();
            if (s > 0)
            {
                // The limit is in KB. For example, MaxSizeKB 2048 allows up to 2,097,152 bytes,
                // and a 2,097,153-byte file throws "Error:TOOLARGE:2097153". A limit of 0 or less
                // means no size check.
                if (filesize > s * 1024)
                    throw new Exception("Error:TOOLARGE:" + filesize);
            }

            if (!this.ValidateOption.MatchRegExp(filename))
                throw new Exception("Error:INVALIDREGEXP");


            if (!this.ValidateOption.MatchExtension(filename))
            {
                throw new Exception("Error:INVALIDEXT");
            }

            // A MIME mismatch reports the same code as a bad extension.
            if (!this.ValidateOption.MatchMimeType(filename, filecontenttype))
            {
                throw new Exception("Error:INVALIDEXT");
            }
            UploadHelper.ValidateShortName(filename);
        }
        #endregion
        #region IPostBackEventHandler Members


        void System.Web.UI.IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
        }

        #endregion
        #region IPostBackDataHandler Members
        string _PostCollectionData = null;
        string _RaisedBy = null;
        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            // Only the first of the entry points (LoadPostData, CheckPostBackData from
            // LoadComplete or PreRender) runs. _RaisedBy records which one claimed the request, so
            // one postback is processed once.
            if (_RaisedBy != null)
                return false;

            if (!IsBrowserSupportUploadScript)
            {
                return false;
            }

            // This is set before the empty check. An empty post still claims the request, so the
            // later CheckPostBackData calls do nothing on this postback.
            _RaisedBy = "LoadPostData";


            _PostCollectionData = postCollection[postDataKey];
            if(UploadHelper.IsNullOrEmpty(_PostCollectionData))
                return false;
            
            return true;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            // Only proceeds when LoadPostData claimed the request. If CheckPostBackData ran first,
            // the data has already been handled.
            if(_RaisedBy!="LoadPostData")
                return;

            if (!IsBrowserSupportUploadScript)
            {
                ProcessRequest_No_Script();
            }
            else
            {
                ProcessUploadWithScript(_PostCollectionData);
            }


        }
        public void CheckPostBackData()
        {
            CheckPostBackData("CheckPostBackData");
        }
        /// <summary>
        /// Fallback entry for pages where LoadPostData is not called for this control. It is
        /// reached from Page.LoadComplete, Page.PreRender and OnPreRender, and the _RaisedBy guard
        /// lets only the first call do any work.
        /// </summary>
        void CheckPostBackData(string raisedBy)
        {
            //Return directly if the event raied!
            if (_RaisedBy != null)
                return;

            _RaisedBy = raisedBy;

            if (!IsBrowserSupportUploadScript)
            {
                ProcessRequest_No_Script();

            }
            else
            {
                // In script mode the hidden input rendered with Name=UniqueID carries the GUID
                // list.
                string dataFromControl = Context.Request.Form[this.UniqueID];

                if (UploadHelper.IsNullOrEmpty(dataFromControl))
                    return;

                ProcessUploadWithScript(dataFromControl);
            }
        }
        void ProcessUploadWithScript(string str)
        {
            // Handles the hidden field's slash-separated list of file GUIDs. GUIDs already handled
            // on an earlier postback are skipped, so a page posting back again with the same value
            // does not fire FileUploaded twice for one file.
            if (UploadHelper.IsNullOrEmpty(str))
                return;

            string[] guids = str.Split('/');
            int guids_ActualLength = guids.Length;

            // The processed list lives in ViewState, so it only survives postbacks of the same
            // page instance. A new GET starts with an empty list.
            ArrayList lastprocessed = (ArrayList)ViewState["processeditems"];
            if (lastprocessed != null)
            {
                for (int i = 0; i < guids.Length; i++)
                {
                    // new Guid throws FormatException on any part that is not a GUID, including
                    // the empty string that a trailing or doubled '/' produces, so malformed field
                    // data ends the request here.
                    if (lastprocessed.Contains(new Guid(guids[i])))
                    {
                        // Duplicates are nulled out rather than removed, so guids keeps its length
                        // and guids_ActualLength tracks how many entries remain. For example,
                        // "a/b/c" with b already processed gives length 3 and an actual length of
                        // 2.
                        guids[i] = null;
                        guids_ActualLength--;
                    }
                }
            }
            else
            {
                lastprocessed = new ArrayList();
            }

            // Every GUID was seen before, so nothing new fires and neither the provider nor
            // ViewState is touched.
            if (guids_ActualLength == 0)
                return;


            Guid[] realguids = new Guid[guids_ActualLength];

            int realguids_index = 0;
            for (int i = 0; i < guids.Length; i++)
            {
                if (guids[i] != null)
                {

                    realguids[realguids_index] = new Guid(guids[i]);
                    realguids_index++;
                }
            }


            // GUIDs are recorded as processed before their events run. If a handler throws part
            // way through, the remaining files in this batch are still marked as processed and are
            // never raised on a later postback.
            foreach (Guid guid in realguids)
            {
                lastprocessed.Add(guid);
            }
            this.ViewState["processeditems"] = lastprocessed;



            UploaderProvider sp = GetUploaderProvider();

            using (this.Impersonate())
            {
                // Read once before the loop. Handlers attached to UploadCompleted during
                // FileUploaded therefore do not receive this batch.
                bool requirecompleted = this.RequireUploadCompleted;
                ArrayList uploadinfos = null;
                for (int i = 0; i < realguids.Length; i++)
                {
                    Guid guid = realguids[i];
                    string filename;
                    int filelength;
                    bool isValid;

                    // GUIDs the provider no longer knows, for example expired or deleted files,
                    // are dropped silently, and no event is raised for them.
                    if (sp.GetInfo(guid, out filename, out filelength,out isValid))
                    {
                        UploaderEventArgs info = new UploaderEventArgs(this, guid, filename);

                        // Client data is posted per file, in a field keyed by that file's GUID.
                        info.ClientData = Context.Request.Form["_AjaxUploaderClientData_" + guid];

                        OnFileUploaded(sp, info);

                        if (requirecompleted)
                        {
                            if (uploadinfos == null)
                                uploadinfos = new ArrayList();

                            uploadinfos.Add(info);

                        }
                    }
                }

                // UploadCompleted fires at most once per batch, and only when at least one GUID
                // resolved to a stored file.
                if (requirecompleted && uploadinfos != null && uploadinfos.Count > 0)
                {
                    UploaderEventArgs[] infos = (UploaderEventArgs[])uploadinfos.ToArray(typeof(UploaderEventArgs));

                    OnUploadCompleted(infos);
                }
            }
        }
        void OnFileUploaded(UploaderProvider provider, UploaderEventArgs args)
        {
            UploadHelper.CheckLicense(Context);

            args.EnsurePersisted();

            OnFileUploaded(args);
        }
        #endregion

        #region No Script Mode
        /// <summary>
        /// Script mode needs IE 5.5 or later, Firefox, Opera, Safari or Chrome. Every other agent
        /// gets the plain file field.
        /// </summary>
        protected bool IsBrowserSupportUploadScript
        {
            get
            {
                BrowserDetector info = new BrowserDetector(this.Context.Request.UserAgent);

                switch (info.Type)
                {
                        
                    case BrowserDetector.BrowserType.WinIE:
                        return info.Version >= 5.5M;

                    case BrowserDetector.BrowserType.Firefox:
                    case BrowserDetector.BrowserType.Opera:
                    case BrowserDetector.BrowserType.Safari:
                    case BrowserDetector.BrowserType.Chrome:
                        return true;
                    case BrowserDetector.BrowserType.Unknown:
                    case BrowserDetector.BrowserType.MacIE:
                        return false;

                    default:
                        return false;
                }
            }
        }
        public string GetBrowserType()
        {
            BrowserDetector info = new BrowserDetector(this.Context.Request.UserAgent);

            switch (info.Type)
            {

                case BrowserDetector.BrowserType.WinIE:
                    return "WinIE";

                case BrowserDetector.BrowserType.Firefox:
                    return "Firefox";
                case BrowserDetector.BrowserType.Chrome:
                    return "Chrome";
                case BrowserDetector.BrowserType.Safari:
                    return "Safari";
                case BrowserDetector.BrowserType.Opera:
                    return "Opera";
                case BrowserDetector.BrowserType.MacIE:
                    return "MacIE";
                case BrowserDetector.BrowserType.Unknown:
                    return "Unknown";
                default:
                    return info.Type.ToString();
            }
        }
        public decimal GetBrowserVersion()
        {
            BrowserDetector info = new BrowserDetector(this.Context.Request.UserAgent);
            return info.Version;
        }
        void page_Load(object sender, EventArgs e)
        {
        }

        void page_LoadComplete(object sender, EventArgs e)
        {
            this.CheckPostBackData("Page_LoadComplete");
        }

        void page_PreRender(object sender, EventArgs e)
        {
            this.CheckPostBackData("OnPreRender");
        }

        /// <summary>
        /// Maintenance errors are swallowed and written into the page as an HTML comment, so a
        /// failure there does not break rendering.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            this.EnsureChildControls();

            this.CheckPostBackData("OnPreRender");

            base.OnPreRender(e);


            {
                try
                {
                    using (this.Impersonate())
                    {
                        //Do maintain work such as deleting files that expired.
                        this.GetUploaderProvider().MaintainThrottled();
                    }
                }
                catch (Exception ex)
                {
                    this.Page.RegisterClientScriptBlock("uploadermaintainexception", "<!--Uploader Maintain Exception:\r\n" + ex.ToString() + "\r\n-->");
                }
            }


            // No-script mode needs a multipart form for the file input to post. An existing
            // enctype is kept. RegisterRequiresPostBack makes LoadPostData run on the next
            // postback, and the script-only helper controls are hidden with Visible=false.
            if (!IsBrowserSupportUploadScript)
            {
                HtmlForm form = null;
                for (Control control = this.Parent; control != null; control = control.Parent)
                {
                    form = control as HtmlForm;
                    if (form != null)
                    {
                        break;
                    }
                }
                if (form != null)
                {
                    if (UploadHelper.IsNullOrEmpty(form.Enctype))
                      form.Enctype = "multipart/form-data";
                }


                this.Page.RegisterRequiresPostBack(this);

                SetControlDisplayNone(this.InsertButtonID,false);
                SetControlDisplayNone(this.CancelButtonID, false);
                SetControlDisplayNone(this.ProgressCtrlID, false);
                SetControlDisplayNone(this.ProgressTextID, false);

                return;
            }
     
            // Always false as written, so the script block is never registered here and the image
            // onload loads it instead.
            if (!IsAddonScriptRendered)
            {
                string scriptUrl = ResolveUrl(UploaderConfig.GetResourceHandler(Context) + "?type=script&_ver=" + UploadHelper.AssemblyFileTime.Ticks);

                this.Page.RegisterClientScriptBlock("GartaTra_Uploader_js", "<script type='text/javascript' src='" + HttpUtility.HtmlEncode(scriptUrl) + "'></script>");
            }
            // In script mode these helpers are hidden by CSS rather than Visible=false, so they
            // still render for the client script to show.
            this.SetControlDisplayNone(this.CancelButtonID, true);
            this.SetControlDisplayNone(this.ProgressCtrlID, true);
            this.SetControlDisplayNone(this.ProgressTextID, true);
        }
        void SetControlDisplayNone(string id,bool usestyle)
        {
            if (UploadHelper.IsNullOrEmpty(id))
                return;

             Control c = FindControl(id);
            
            if(c==null)
            {
                c = NamingContainer.FindControl(id);
            }
            if(c!=null)
            {
                if (usestyle)
                {

                    HtmlControl hc = c as HtmlControl;
                    if (hc!=null)
                    {
                        hc.Style["display"] = "none";
                        return;
                    }
                    WebControl wc = c as WebControl;
                    if (wc != null )
                    {
                        wc.Style["display"] = "none";
                        return;
                    }
                }
                else
                {
                    c.Visible = false;
                }
                
            }
        }
        void ProcessRequest_No_Script()
        {
            RequestGuard.CheckAllowRequestFiles();
            // The file input is named UniqueID + "$File", as written by Render_NoScript_Mode.
            HttpPostedFile file = Context.Request.Files[this.UniqueID + "$File"];

            if (file == null)
                return;

            if (UploadHelper.IsNullOrEmpty(file.FileName))
                return;

            if (file.InputStream == null)
                return;

            // In no-script mode one request holds one file, so UploadCompleted gets a one-element
            // array.
            UploaderEventArgs args = this.ProcessUploadRequest(file.ContentLength, file.FileName, file.ContentType,null, file.InputStream);

            UploaderProvider sp = this.GetUploaderProvider();
            using (this.Impersonate())
            {
                OnFileUploaded(sp, args);

                if (RequireUploadCompleted)
                {
                    OnUploadCompleted(new UploaderEventArgs[] { args });
                }
            }
        }

        void Render_NoScript_Mode(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID + "$File");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "file");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "submit");
            writer.AddAttribute(HtmlTextWriterAttribute.Value, this.InsertText);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();


        }
        #endregion

        string IAjaxUploader.GetTempDirectory()
        {
            return ResolveTempDirectory();
        }
        public MvcUploadFile GetUploadedFile(Guid guid)
        {
            return GetUploadedFileInternal(guid, true);
        }
        /// <summary>
        /// Returns null when the GUID is unknown. With mustValidated set it also throws for a stored file
        /// that has not passed validation.
        /// </summary>
        internal MvcUploadFile GetUploadedFileInternal(Guid guid,bool mustValidated)
        {
            string filename;
            int filelength;
            bool isValidated;
            if (!GetUploaderProvider().GetInfo(guid, out filename, out filelength,out isValidated))
            {
                return null;
            }
            if (mustValidated)
            {
                UploadHelper.CheckLicense(Context);
                if (!isValidated)
                {
                    throw new Exception("This file is not validated!");
                }
            }
            return new MvcUploadFile() { owner = this, storedFileName = filename, storedFileSize = filelength, storedGuid = guid };
        }
    }





}
