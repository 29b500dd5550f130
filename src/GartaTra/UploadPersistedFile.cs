/*
 * Single-file upload control that keeps the uploaded file's Guid in view state across postbacks
 * and exposes it as a PersistedFile read from the uploader provider. When a file arrives,
 * OnFileUploaded checks it with the provider, deletes the previous file, stores the new Guid,
 * builds a PersistedFile and raises FileChanged. The File getter rebuilds that object on demand
 * and caches it in _File while the cached Guid matches view state. PersistedFile runs provider
 * operations keyed by its Guid, and PersistedFileEventArgs carries it to handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.ComponentModel;
using GartaTra.Design;

namespace GartaTra
{
    /// <summary>
    /// 单文件上传,允许用户通过.file判断是否上传了文件,允许用户使用多个.UploadFile*上传多文件
    /// </summary>
    [Designer(typeof(UploadPersistedFileDesigner))]
    [DefaultEvent("FileChanged")]
    public class UploadPersistedFile : UploadFileBase
    {
        /// <summary>
        /// Backing delegate for the hand-written FileChanged accessors below.
        /// </summary>
        event PersistedFileEventHandler FileChangedEvent;
        /// <summary>
        /// Cache for the File getter; it is reused only while its FileGuid equals the Guid stored
        /// in view state.
        /// </summary>
        PersistedFile _File;

        protected override void OnFileUploaded(UploaderEventArgs args)
        {
            // The base handling runs first; everything below reacts to the file the base has
            // accepted.
            base.OnFileUploaded(args);
            
            string filename;
            int filesize;
            bool persisted;

            // GetInfo returns false when the provider has no entry for this Guid; the filename,
            // size and flag it reports are not used here.
            bool exists=GetUploaderProvider().GetInfo(args.FileGuid, out filename, out filesize, out persisted);
            if (!exists)//在验证时被拒绝了
            {
                return;
            }

            //考虑到一般情况下File只有一个..如果多个,那么上次的FileGuid需要清除...
            if (File != null)
                GetUploaderProvider().Delete(File.FileGuid);


            //保存FileGuid
            ViewState["FileGuid"] = args.FileGuid;

            //Upload操作后,应该动态创建对象,要不然对.File的调用会因为前期ViewState恢复但后期清除..引起混乱
            PersistedFile file=new PersistedFile(this, args.FileGuid, out exists);
            // PersistedFile also reports false when the provider entry exists but is not marked
            // persisted, and then no FileChanged event is raised.
            if(!exists)//在验证时被拒绝了
                return;

            // Caching before building the event args means the File getter below finds a matching
            // Guid and returns this instance without a second provider lookup.
            this._File = file;

            PersistedFileEventArgs e = new PersistedFileEventArgs(this.File);

            OnFileChanged(e);
        }

        /// <summary>
        /// Occurs when a file is uploaded and the .File property is changed
        /// </summary>
        [Description("Occurs when a file is uploaded and the .File property is changed")]
        public event PersistedFileEventHandler FileChanged
        {
            // Lock-free add: combine with the current list, then swap it in only if no other
            // thread changed the field meanwhile, otherwise retry with the newer value.
            add
            {
                PersistedFileEventHandler handler = this.FileChangedEvent;
                PersistedFileEventHandler previous;
                do
                {
                    previous = handler;
                    PersistedFileEventHandler updated = (PersistedFileEventHandler)Delegate.Combine(previous, value);
                    handler = Interlocked.CompareExchange(ref FileChangedEvent, updated, previous);
                } while ((object)handler != (object)previous);
            }

            // Same compare-and-retry pattern as add, using Delegate.Remove.
            remove
            {
                PersistedFileEventHandler handler = this.FileChangedEvent;
                PersistedFileEventHandler previous;
                do
                {
                    previous = handler;
                    PersistedFileEventHandler updated = (PersistedFileEventHandler)Delegate.Remove(previous, value);
                    handler = Interlocked.CompareExchange(ref FileChangedEvent, updated, previous);
                } while ((object)handler != (object)previous);
            }
        }

        protected virtual void OnFileChanged(PersistedFileEventArgs args) 
        {
            // Handlers run synchronously on the thread that called OnFileUploaded, with this
            // control as sender.
            if (FileChangedEvent != null)
                FileChangedEvent(this, args);
        }

        public void ChangeFile(int filesize, string filename, Stream stream)
        {
            Upload(filesize, filename, stream);
        }

        public void ClearFile()
        {
            // Only forgets the Guid, so File returns null and GetUploadedFileCount returns 0; the
            // provider's stored file is left as it is.
            ViewState["FileGuid"] = null;
        }



        ///当前的一个上传文件
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]        
        public PersistedFile File
        {
            get
            {
                object viewstate = ViewState["FileGuid"];
                // A missing view state entry is treated as Guid.Empty, which the next check turns
                // into a null File.
                Guid fileGuid = viewstate == null ? Guid.Empty : (Guid)viewstate;

                if (fileGuid == Guid.Empty)
                    return null;

                // A cached object for an older Guid is dropped so that it cannot be returned after
                // the view state changes.
                if (_File != null)
                {
                    if (_File.FileGuid == fileGuid)//依旧缓存
                        return _File;
                    else
                        _File = null;
                }

                bool exists;
                // If the provider no longer has the file or it is not persisted, _File stays null
                // and the getter returns null; e.g. after a previous Guid was dropped above, a
                // failed lookup yields null rather than the old file.
                PersistedFile file=new PersistedFile(this, fileGuid, out exists);
                
                if (exists)
                    _File = file;

                return _File;
            }
        }                


        //当前选取的文件数量
        protected override int GetUploadedFileCount()
        {
            // The control holds at most one file, so the count is 0 or 1.
            if (this.File != null)
                return 1;
            return 0;
        }          

        //设计时模式
        protected override void RenderDesignMode(HtmlTextWriter writer)
        {          
            // In the designer the built-in button is drawn only when no external InsertButtonID is
            // set, matching the runtime rule.
            if(UploadHelper.IsNullOrEmpty(this.InsertButtonID))                
                this.InsertButton.RenderControl(writer);

            this.ItemLabelStyle.AddAttributesToRender(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            // ItemTextTemplate placeholders are {0} name, {1} DirtyText, {2} size text and {3}
            // Guid; here they are filled with sample values, such as 123456 bytes passed through
            // GetSizeString.
            string s = string.Format(this.ItemTextTemplate, "File123.rar",this.DirtyText,UploadHelper.GetSizeString(123456d),
                Guid.NewGuid().ToString());
            writer.Write(s);
            writer.RenderEndTag();    

            if(UploadHelper.IsNullOrEmpty(this.ProgressCtrlID))
                this.ProgressPanel.RenderControl(writer);

            
        }

        protected override void RenderInsertButton(HtmlTextWriter writer)
        {
            // After the base draws the button, the current file, if any, is shown as an item label
            // next to it.
            base.RenderInsertButton(writer);

            //增加附件项目的内容
            if (this.File != null )//其他已存在附件项目..
            {
                // File may come from the cache, so the provider is asked again whether the file
                // still exists before it is shown.
                if (GetUploaderProvider().Exists(this.File.FileGuid))
                {
                    if (this._itemLabelStyle != null)
                        this._itemLabelStyle.AddAttributesToRender(writer);

                    writer.RenderBeginTag(HtmlTextWriterTag.Span);

                    // Only the file name is HTML-encoded before it goes into the template;
                    // DirtyText, the size text and the Guid are inserted as given.
                    string s = string.Format(this.ItemTextTemplate,HttpUtility.HtmlEncode(this.File.FileName),this.DirtyText,UploadHelper.GetSizeString(this.File.FileSize),
                        this.File.FileGuid);

                    writer.Write(s);

                    writer.RenderEndTag();
                }
            }
        }

    }
    #region PersistedFile
   
    /// <summary>
    /// Handle for one stored upload: name and size are read once in the constructor, and every
    /// other member asks the owner's provider for the current state.
    /// </summary>
    public class PersistedFile
    {
        internal UploadPersistedFile Owner;

        Guid _guid;
        string _filename;
        int _filesize;

        /// <summary>
        /// exists ends up true only when the provider knows the Guid and reports the entry as
        /// persisted.
        /// </summary>
        internal PersistedFile(UploadPersistedFile parent, Guid guid,out bool exists)
        {
            this.Owner = parent;
            this._guid = guid;
            bool persisted;
            // GetInfo writes straight into the name and size fields, so these reflect the
            // provider's answer at construction time.
            exists=this.Owner.GetUploaderProvider().GetInfo(guid, out _filename, out _filesize, out persisted);

            if (!persisted)//一定要被持久化过,否则是ispersited==false
                exists = false;
        }

        public Guid FileGuid
        {
            get
            {
                return _guid;
            }
        }

        public string FileName
        {
            get
            {
                return _filename;
            }
        }
        public int FileSize
        {
            get
            {
                return this._filesize;
            }
        }
        //已经废弃...不过保留代码..
        [Obsolete("This property is not used any more. A file should be marked as persisted after validation.")]
        public void Persist() { return ;}

        //提供者是否支持文件系统
        public bool ProviderSupportFS
        {
            get
            {
                // Checked live on each access, not captured in the constructor.
                return this.Owner.GetUploaderProvider().SupportFS;
            }
        }

        //获取对应的临时文件地址
        public string GetTempFilePath()
        {
            UploaderProvider provider = this.Owner.GetUploaderProvider();

            // Providers without file system support have no path to return, so this throws instead
            // of returning null.
            if (!provider.SupportFS)
            {
                throw new Exception("UploaderProvider do not support file system");
            }

            return provider.GetFSPath(this.FileGuid);
        }

        //移动文件..到指定目录..
        public void MoveTo(string newpath)
        {
            if (newpath == null)
            {
                throw new ArgumentNullException("newpath");
            }
            // A null path is rejected first; any other path is resolved to a full path by
            // UploadHelper.GetFullPath before the provider moves the file.
            newpath = UploadHelper.GetFullPath(newpath);

            this.Owner.GetUploaderProvider().MoveTo(this.FileGuid, newpath);
        }

        //复制文件..到指定目录..
        public void CopyTo(string newpath)
        {
            if (newpath == null)
            {
                throw new ArgumentNullException("newpath");
            }

            // Same path handling as MoveTo, but the provider copies instead of moving.
            newpath = UploadHelper.GetFullPath(newpath);

            this.Owner.GetUploaderProvider().CopyTo(this.FileGuid, newpath);
        }

        //打开读取文件流
        public Stream OpenStream()
        {

            // Opens the stored file through the provider; the caller must close the returned
            // stream.
            return this.Owner.GetUploaderProvider().OpenStream(FileGuid);
        }

        /// <summary>
        /// 删除..
        /// </summary>
        public void Delete()
        {
            this.Owner.GetUploaderProvider().Delete(FileGuid);
        }
    }
    #endregion PersistedFile

    #region PersistedFileEventArgs
    /// <summary>
    /// Event data that fills the base UploaderEventArgs from a PersistedFile and keeps that object
    /// for handlers.
    /// </summary>
    public class PersistedFileEventArgs : UploaderEventArgs
    {
        PersistedFile file;

        /// <summary>
        /// Owner, Guid, name and size all come from the given file, so a null file throws before
        /// the base constructor runs.
        /// </summary>
        internal PersistedFileEventArgs(PersistedFile file)
            : base(file.Owner, file.FileGuid, file.FileName, file.FileSize)
        {
            this.file = file;
        }

        public PersistedFile File
        {
            get
            {
                return file;
            }
        }
    }
    #endregion PersistedFileEventArgs

    public delegate void PersistedFileEventHandler(object sender, PersistedFileEventArgs args);
}
