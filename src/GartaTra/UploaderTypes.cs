/*
 * Declares the delegates, enums and interfaces shared by the uploader controls and providers; none
 * of them contains logic.
 */
using System;
using System.IO;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Web.UI.Design;

namespace GartaTra
{
    //处理事件(后台处理.选取文件前后)和验证(客户端选取文件后立即验证)....
    public delegate void UploaderEventHandler(object sender,UploaderEventArgs args);
    /// <summary>
    /// Batch handlers receive the arguments for several uploads in one call, as an array.
    /// </summary>
    public delegate void UploaderBatchEventHandler(object sender,UploaderEventArgs[] args);
    public delegate void AttachmentItemEventHandler(object sender,AttachmentItemEventArgs args);

   
    public enum MvcUploaderScriptSource
    {
        ScriptFile,
        EmbedCode,
        None,
        LoadFromResourceHandler,
    }

    public enum AttachmentItemBehavior
    {
        None,
        HideAndUncheck,
        Delete,
        AutoRemove,
    }

    public enum AttachmentItemTemplatePosition
    {
        AnotherCell,
        ReplaceText,
        BeforeText,
        AfterText,
        BeforeCheckBox,
        AfterCheckBox,
    }

    public enum ProgressBarType
    {
        Continuous,
        Blocks,
        Modern,
    }

    public enum UploadAddonButtonMode
    {
        Auto,
        Mask,
        Replace,
        Warning,
    }

    public enum UploadCursor
    {
        Auto,
        Arrow,
        Hand,
    }

    /// <summary>
    /// The first member has the value 0, so Auto is the default of an UploadType field that was
    /// never set; the same holds for the other enums here.
    /// </summary>
    public enum UploadType
    {
        Auto,
        Flash,
        Silverlight,
        IFrame,
        HTML5,
    }

    public enum UploaderAdvancedOption
    {
        NoSilverlight,
        NoFlash,
        NoFlash10,
        NoFlash89,
        NoFlash8,
        NoFlash9,
        SuggestUploadType,
        NoHtml5,
    }

    /// <summary>
    /// Internal, so it cannot be used outside this assembly.
    /// </summary>
    enum UploaderFSAction
    {
        Perist,
        Common,
    }

    /// <summary>
    /// Lets the code that handles an upload ask a component for its temp directory and its
    /// provider.
    /// </summary>
    public interface IAjaxUploader
    {
        string GetTempDirectory();
        UploaderProvider GetUploaderProvider();
    }

    /// <summary>
    /// OpenQuery returns a cookie that every per-Guid call receives and CloseQuery releases; the
    /// cookie's contents are up to the provider.
    /// </summary>
    public interface IAttachmentProvider
    {
        object OpenQuery(Guid guid);
        void CloseQuery(object cookie);
        bool FileExists(Guid guid, object cookie);
        int GetFileSize(Guid guid, object cookie);
        string GetFileName(Guid guid, object cookie);
        Stream OpenFileStream(Guid guid, object cookie);
        string HasTempPath(Guid guid, object cookie);
        void DeleteFile(Guid guid, object cookie);
    }

    /// <summary>
    /// Optional provider capability to change the stored name of an upload identified by its Guid.
    /// </summary>
    public interface IUploaderRenameProvider
    {
        void Rename(Guid guid, string newname);
    }
}
