/*
 * An ASP.NET server control for one attachment in the owner's list. It keeps the file's guid and a
 * flag saying whether the file lives in the owner's custom provider or in the uploader provider,
 * and it reads the name, size and temp path from that store. Only the guid and the flag go into
 * view state, so every load asks the store again and drops the item from the grid if the file is
 * gone. Open, copy, move and delete use the same two-way split, and each custom-provider call sits
 * between OpenQuery and CloseQuery. Render writes the item's table cells, and postbacks from its
 * remove and action links come back through RaisePostBackEvent, which turns them into hide or
 * delete behaviour through the owner's events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace GartaTra
{
    [ToolboxItem(false)]
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class AttachmentItem : Control, INamingContainer, IPostBackEventHandler
    {
        /// <summary>
        /// Supplies the providers, styles, display flags and the grid that holds this item; the
        /// constructor sets it, and every member here reads it.
        /// </summary>
        internal UploadAttachments Owner;
        private HtmlInputCheckBox _itemCB;

        private Guid _fileGuid;
        private Boolean _isCustom;

        /// <summary>
        /// Stays null when the store gives no file-system path; for the uploader provider it is
        /// only assigned when SupportFS is true.
        /// </summary>
        private String _filePath;
        private String _fileName;
        /// <summary>
        /// A value of -1 means the size has not been read yet; InitProperties replaces it with the
        /// size from the store.
        /// </summary>
        private int _fileSize = -1;

        /// <summary>
        /// Render fills this with {0} the HTML-encoded file name, {1} the mark, {2} the size string
        /// and {3} the guid. The default shows only {0} and {2}, for example "report.pdf (" +
        /// GetSizeString(FileSize) + ")".
        /// </summary>
        internal string ItemTextFormat = "{0} ({2})";
        internal string CustomMarkText = "*";

        /// <summary>
        /// The checkbox starts checked, so a new attachment is selected. Its fixed ID is unique
        /// inside this naming container, so its posted value maps back to it on the next request.
        /// ServerChange fires when the posted state differs from the saved one, and the handler
        /// below forwards it to the owner.
        /// </summary>
        protected internal AttachmentItem(UploadAttachments parent)
        {
            this.Owner = parent;
            this._itemCB = new HtmlInputCheckBox();
            this._itemCB.ID = "_ItemCB";
            this._itemCB.Checked = true;
            this._itemCB.ServerChange += new EventHandler(_itemCB_ServerChange);
            this.Controls.Add(this._itemCB);
        }

        public bool Checked
        {
            get { return this._itemCB.Checked; }
            set { this._itemCB.Checked = value; }
        }

        void _itemCB_ServerChange(object sender, EventArgs e)
        {
            this.Owner.NotifyCheckChanged(new AttachmentItemEventArgs(this));
        }

        /// <summary>
        /// Sets the file's identity first, then loads its details. It returns false when the file
        /// is not found, and the guid and flag stay assigned anyway.
        /// </summary>
        internal bool SetFile(Guid guid, bool isCustom)
        {
            this._fileGuid = guid;
            this._isCustom = isCustom;
            return this.InitProperties();
        }

        protected virtual bool InitProperties()
        {
            if (_isCustom)//custom Provider
            {
                bool exists = false;
                // Runs before _customProvider is used, so each custom query below goes through the
                // owner's check.
                this.Owner.ValidateCustomProvider();
                object ctx = this.Owner._customProvider.OpenQuery(this._fileGuid);
                // The finally block makes CloseQuery run both on the early false return and when
                // any getter throws.
                try
                {
                    exists = this.Owner._customProvider.FileExists(this._fileGuid, ctx);
                    if (!exists) return false;
                    _filePath = this.Owner._customProvider.HasTempPath(this._fileGuid, ctx);
                    this._fileName = this.Owner._customProvider.GetFileName(this._fileGuid, ctx);
                    this._fileSize = this.Owner._customProvider.GetFileSize(this._fileGuid, ctx);
                }
                finally
                {
                    this.Owner._customProvider.CloseQuery(ctx);
                }

                return true;

            }
            else
            {
                UploaderProvider provider = this.Owner.GetUploaderProvider();
                bool exists = false;
                // When the provider has no file-system support, the path keeps its earlier value,
                // which is null for a new item.
                if (provider.SupportFS)
                {
                    this._filePath = provider.GetFSPath(this.FileGuid);
                }
                // GetInfo fills the name and size through out parameters. The method gives true
                // only when GetInfo succeeds and also reports that the file exists.
                if (provider.GetInfo(this.FileGuid, out this._fileName, out this._fileSize, out exists))
                {
                    return exists;
                }
                else return false;
            }
        }

        protected override object SaveViewState()
        {
            // Name, size and path are not saved; LoadViewState reads them again from the store.
            // The order of this array must match the indices LoadViewState reads.
            return new object[] { base.SaveViewState(), this._fileGuid, this._isCustom };

        }
        protected override void LoadViewState(object savedState)
        {
            object[] states = (object[])savedState;
            base.LoadViewState(states[0]);
            this._fileGuid = (Guid)states[1];
            this._isCustom = (bool)states[2];

            // If the stored file has vanished between requests, the item removes itself from the
            // grid and the count is updated, once the load is complete: removing it now would
            // shift the items whose state is still to be loaded.
            if (!this.InitProperties())// verify file exists after postback
            {
                this.Page.LoadComplete += delegate { this.RemoveFromList(); };
                return;
            }
        }
        public Guid FileGuid
        {
            get { return this._fileGuid; }
        }

        public bool IsCustom
        {
            get { return this._isCustom; }
        }
        public bool ProviderSupportFS
        {
            // This always asks the uploader provider, even for an item whose file is in the custom
            // provider.
            get { return this.Owner.GetUploaderProvider().SupportFS; }
        }
        public string GetTempFilePath()
        {
            // Returns the path cached by the last InitProperties call, which may be null.
            return this._filePath;
        }
        public string FileName
        {
            get { return this._fileName; }
        }

        public int FileSize
        {
            get { return this._fileSize; }
        }
        /// <summary>
        /// whether to save this attachment to system.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                // A custom item is never saved, even when checked, and an unchecked item is
                // skipped too.
                return this.Checked && !this.IsCustom;
            }
        }
        /// <summary>
        /// gets or sets client data associated with this attachment item
        /// </summary>
        public string ClientData
        {
            get
            {
                object clientData = this.ViewState["ClientData"];
                // Gives "" rather than null when no value was ever set.
                return (clientData == null) ? "" : (string)clientData;
            }
            set
            {
                this.ViewState["ClientData"] = value;
            }

        }
        /// <summary>
        /// shortcut to get custom data.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public String GetCustomData(String key)
        {
            // The prefix keeps these keys apart from the "ClientData" entry. The result is null
            // when the key is unset.
            return this.ViewState["CustomData-" + key] as String;
        }
        /// <summary>
        /// shortcut to set custom data.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetCustomData(String key, String value)
        {
            this.ViewState["CustomData-" + key] = value;
        }
        public void Delete()
        {
            // Unlike Remove, this deletes the stored file and then takes the item out of the grid,
            // through DeleteFile.
            this.DeleteFile();

        }
        /// <summary>
        /// open a file stream for reading
        /// </summary>
        /// <returns></returns>
        public Stream OpenStream()
        {
            // The same split as InitProperties: custom files are read through a query context, and
            // other files come straight from the uploader provider.
            if (this._isCustom)
            {
                this.Owner.ValidateCustomProvider();
                object ctx = this.Owner.CustomProvider.OpenQuery(this.FileGuid);
                try
                {
                    return this.Owner.CustomProvider.OpenFileStream(this.FileGuid, ctx);

                }
                finally
                {
                    this.Owner.CustomProvider.CloseQuery(ctx);
                }
            }
            else
            {
                return this.Owner.GetUploaderProvider().OpenStream(this.FileGuid);
            }
        }
        /// <summary>
        /// Copy attachment to new path.
        /// </summary>
        /// <param name="newpath"></param>
        public void CopyTo(String newpath)
        {
            if (newpath == null) throw new ArgumentNullException("newpath");

            // The path is made absolute before the branch, so both stores get the same full
            // destination.
            newpath = UploadHelper.GetFullPath(newpath);
            if (this._isCustom)
            {
                this.Owner.ValidateCustomProvider();
                object ctx = this.Owner.CustomProvider.OpenQuery(this.FileGuid);
                try
                {
                    String filepath = this.Owner.CustomProvider.HasTempPath(this.FileGuid, ctx);

                    if (filepath != null)
                    {
                        // The overwrite flag of true lets the copy replace an existing destination
                        // file.
                        File.Copy(filepath, newpath, true);
                    }
                    else
                    {
                        using (Stream srcStream = this.Owner.CustomProvider.OpenFileStream(this.FileGuid, ctx))
                        {
                            // FileMode.Create truncates any existing destination before the chunks
                            // are written.
                            using (Stream destStream = new FileStream(newpath, FileMode.Create, FileAccess.Write))
                            {
                                // The copy moves 64 KB per read. A 150,000-byte file takes reads
                                // of 65,536, 65,536 and 18,928 bytes, and then a read of 0 ends
                                // the loop.
                                byte[] buffer = new byte[65536];
                                while (true)
                                {
                                    int bytesRead;
                                    try
                                    {
                                        bytesRead = srcStream.Read(buffer, 0, buffer.Length);
                                    }
                                    catch (EndOfStreamException)
                                    {
                                        // Returning here still disposes both streams and still
                                        // runs CloseQuery in the outer finally.
                                        return;
                                    }
                                    if (bytesRead <= 0)
                                        return;
                                    destStream.Write(buffer, 0, bytesRead);

                                }
                            }
                        }
                    }
                }
                finally
                {
                    this.Owner.CustomProvider.CloseQuery(ctx);
                }
            }
            else
            {
                // The uploader provider does the whole copy for non-custom files.
                this.Owner.GetUploaderProvider().CopyTo(this.FileGuid, newpath);
            }
        }
        /// <summary>
        /// Move to new path
        /// </summary>
        /// <param name="newpath"></param>
        public void MoveTo(String newpath)
        {
            if (newpath == null) throw new ArgumentNullException("newpath");
            newpath = UploadHelper.GetFullPath(newpath);
            if (this._isCustom)
            {
                this.Owner.ValidateCustomProvider();
                object ctx = this.Owner.CustomProvider.OpenQuery(this.FileGuid);
                try
                {
                    String filepath = this.Owner.CustomProvider.HasTempPath(this.FileGuid, ctx);
                    if (filepath != null)
                    {
                        // File.Move throws if the destination already exists, unlike the
                        // overwriting File.Copy in CopyTo.
                        File.Move(filepath, newpath);
                    }
                    else
                    {
                        // When there is no temp path, the file is written out chunk by chunk, the
                        // same way as in CopyTo.
                        using (Stream srcStream = this.Owner.CustomProvider.OpenFileStream(this.FileGuid, ctx))
                        {
                            using (Stream destStream = new FileStream(newpath, FileMode.Create, FileAccess.Write))
                            {
                                byte[] buffer = new byte[65536];
                                while (true)
                                {
                                    int bytesRead;
                                    try
                                    {
                                        bytesRead = srcStream.Read(buffer, 0, buffer.Length);
                                    }
                                    catch (EndOfStreamException)
                                    {
                                        return;

                                    }
                                    if (bytesRead <= 0)
                                        return;
                                    destStream.Write(buffer, 0, bytesRead);

                                }
                            }
                        }
                    }
                }
                finally
                {
                    this.Owner.CustomProvider.CloseQuery(ctx);
                }
            }
            else
            {
                // The uploader provider does the whole move for non-custom files.
                this.Owner.GetUploaderProvider().MoveTo(this.FileGuid, newpath);
            }
        }
        /// <summary>
        /// remove the attachment item from the uploader (not delete from storages). you should deal with the underlining file by yourself.
        /// </summary>
        public void Remove()
        {
            // The stored file stays where it is; only the grid entry and the count change.
            this.RemoveFromList();
        }
        public void HideAndUncheck()
        {
            // Unchecking makes ShouldSave false. Hiding stops rendering, but the control stays in
            // the grid with its view state.
            this.Checked = false;
            this.Visible = false;
        }
        public void ChangeToCustom(Guid newguid)
        {
            this.ReplaceWithCustom(newguid);
        }


        /// <summary>
        /// Deletes from storage first, then removes the item from the grid, then recounts, so the
        /// count never includes the deleted item.
        /// </summary>
        internal void DeleteFile()
        {
            if (this._isCustom)
            {
                object ctx = this.Owner._customProvider.OpenQuery(this._fileGuid);
                try
                {
                    this.Owner._customProvider.DeleteFile(this._fileGuid, ctx);
                }
                finally
                {
                    this.Owner._customProvider.CloseQuery(ctx);
                }
            }
            else
            {
                this.Owner.GetUploaderProvider().Delete(this.FileGuid);
            }
            this.Owner.ItemsGrid.Controls.Remove(this);
            this.Owner.UpdateItemCount();
        }
        internal void RemoveFromList()
        {
            this.Owner.ItemsGrid.Controls.Remove(this);
            this.Owner.UpdateItemCount();
        }
        /// <summary>
        /// Switches the item to a custom-provider file.
        /// </summary>
        internal void ReplaceWithCustom(Guid newguid)
        {
            if (!this._isCustom)
            {
                // An uploader-held file is deleted before the switch, since the item will no
                // longer point to it; when the item was already custom, its old file is left
                // alone.
                this.Owner.GetUploaderProvider().Delete(this.FileGuid);
            }

            // Loads the name, size and path for the new guid from the custom provider.
            SetFile(newguid, true);
        }

        /// <summary>
        /// reference to control self. for get different datas according to special content
        /// </summary>
        public AttachmentItem DataItem
        {
            get
            {
                // Returns the item itself, so data-binding expressions can reach its file
                // properties.
                return this;
            }
        }
        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
            // Control.DataBind calls this before binding the children, so the owner is notified
            // before the template's controls are bound.
            this.Owner.NotifyDataBound(new AttachmentItemEventArgs(this));
        }

        private Control _tplhost;
        internal void SetTemplate(ITemplate tpl)
        {
            // The template goes into a fresh host child, so its controls sit inside this naming
            // container and Render can place the host as one unit.
            this._tplhost = new Control();
            this.Controls.Add(this._tplhost);

            tpl.InstantiateIn(this._tplhost);
        }
        /// <summary>
        /// The remove and action links are made in Render; asking for a postback reference here
        /// first makes Mono's page write the __EVENTTARGET fields that __doPostBack fills in.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (this.Page != null) this.Page.ClientScript.GetPostBackEventReference(this, "REMOVE");
        }
        /// <summary>
        /// Writes a row's cells: icon, checkbox and optional template, then the text, then an
        /// optional template cell, then the action and remove link cells as the owner's flags
        /// allow.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // AnotherCell is only a default; every template branch also checks that _tplhost is
            // set.
            AttachmentItemTemplatePosition pos = AttachmentItemTemplatePosition.AnotherCell;
            if (this._tplhost != null)
            {
                pos = this.Owner.ItemTemplatePosition;
            }
            if (this.Owner._itemCellStyle != null)
            {
                // Attributes apply to the next begin tag, so each cell's style is added just
                // before its Td.
                this.Owner._itemCellStyle.AddAttributesToRender(writer);
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            if (this.Owner.ShowFileIcons)
            {
                // The same circle.png icon is used for every file, whatever its type.
                writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveUrl(UploaderConfig.GetResourceHandler(this.Context) + "?type=file&file=circle.png"));
                writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                writer.AddAttribute(HtmlTextWriterAttribute.Width, "16");
                writer.AddAttribute(HtmlTextWriterAttribute.Height, "16");
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, "file icon");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
            }

            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.BeforeCheckBox)
            {
                this._tplhost.RenderControl(writer);
            }

            if (!this.Owner.ShowCheckBoxes)
            {
                // With checkboxes turned off, the input is still written inside a hidden span, so
                // its checked state still posts back.
                writer.AddStyleAttribute("display", "none");
                writer.AddAttribute("aria-hidden", "true");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);

                if (this.Owner._itemCheckStyle != null)
                {
                    // This is added after the span opens, so in both branches the check style
                    // lands on the checkbox input.
                    this.Owner._itemCheckStyle.AddAttributesToRender(writer);
                }
            }
            else
            {
                if (this.Owner._itemCheckStyle != null)
                {
                    this.Owner._itemCheckStyle.AddAttributesToRender(writer);
                }
            }
            this._itemCB.RenderControl(writer);

            if (!this.Owner.ShowCheckBoxes)
            {
                writer.RenderEndTag();
            }

            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.AfterCheckBox)
            {
                this._tplhost.RenderControl(writer);
            }

            writer.RenderEndTag();

            //text
            if (this.Owner._itemCellStyle != null)
            {
                this.Owner._itemCellStyle.AddAttributesToRender(writer);
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.BeforeText)
            {
                this._tplhost.RenderControl(writer);
            }

            if (this.Owner._itemLabelStyle != null)
            {
                this.Owner._itemLabelStyle.AddAttributesToRender(writer);
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.ReplaceText)
            {
                this._tplhost.RenderControl(writer);
            }
            else
            {
                // Non-custom items get CustomMarkText as {1}, and custom items get an empty
                // string.
                string display = String.Format(this.ItemTextFormat, HttpUtility.HtmlEncode(this.FileName), this._isCustom ? "" : this.CustomMarkText, UploadHelper.GetSizeString(this.FileSize), this.FileGuid);
                writer.Write(display);
            }
            writer.RenderEndTag(); //span

            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.AfterText)
            {
                this._tplhost.RenderControl(writer);
            }
            writer.RenderEndTag();


            //another cell
            if (this._tplhost != null && pos == AttachmentItemTemplatePosition.AnotherCell)
            {
                if (this.Owner._itemCellStyle != null)
                {
                    this.Owner._itemCellStyle.AddAttributesToRender(writer);
                }
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                this._tplhost.RenderControl(writer);
                writer.RenderEndTag();
            }

            if (this.Owner.ShowActionButtons)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                if (this.Page != null)
                {
                    // The href is a javascript postback link that returns "ACTION" to
                    // RaisePostBackEvent.
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, this.Page.GetPostBackClientHyperlink(this, "ACTION"));
                }
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "UploaderActionButton");

                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.Write(this.Owner.ActionButtonText);
                writer.RenderEndTag();
                writer.RenderEndTag();//td
            }

            if (this.Owner.ShowRemoveButtons)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                if (this.Page != null)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, this.Page.GetPostBackClientHyperlink(this, "REMOVE"));
                }
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "UploaderRemoveButton");

                writer.RenderBeginTag(HtmlTextWriterTag.A);
                if (this.Owner.ShowRemoveButtonsAsText)
                {
                    writer.Write(this.Owner.RemoveButtonText);
                }
                else
                {
                    // The image markup is written as raw HTML, and only the resolved URL is
                    // encoded.
                    writer.Write("<img border='0' alt='stop' src='" + HttpUtility.HtmlEncode(ResolveUrl(UploaderConfig.GetResourceHandler(this.Context) + "?type=file&file=stop.png")) + "' />");
                }
                writer.RenderEndTag();
                writer.RenderEndTag();//td
            }
        }

        /// <summary>
        /// Postbacks from this item's links arrive here.
        /// </summary>
        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            AttachmentItemEventArgs args = new AttachmentItemEventArgs(this);
            if (eventArgument == "REMOVE")
            {
                // The owner's configured behaviour is the default, and a handler of the click
                // event may change args.Behavior.
                args.Behavior = this.Owner.RemoveButtonBehavior;
                this.Owner.OnAttachmentRemoveClicked(args);
            }
            if (eventArgument == "ACTION")
            {
                args.Behavior = this.Owner.ActionButtonBehavior;
                this.Owner.OnAttachmentActionClicked(args);
            }
            // AutoRemove becomes a hide for a custom file and a real delete for an uploader file.
            if (args.Behavior == AttachmentItemBehavior.AutoRemove)
            {
                if (IsCustom) args.Behavior = AttachmentItemBehavior.HideAndUncheck;
                else args.Behavior = AttachmentItemBehavior.Delete;
            }
            if (args.Behavior == AttachmentItemBehavior.HideAndUncheck)
            {
                // The state is captured first, so the owner hears of a check change only when the
                // item was actually checked.
                bool wasChecked = this.Checked;
                this.HideAndUncheck();

                if (wasChecked)
                {
                    this.Owner.NotifyCheckChanged(args);
                }
                this.Owner.OnAttachmentHided(args);
            }
            // Runs after any hide handling, using the behaviour as resolved above.
            if (args.Behavior == AttachmentItemBehavior.Delete)
            {
                this.Delete();
            }
        }

    }
}
