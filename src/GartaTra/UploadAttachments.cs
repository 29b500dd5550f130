/*
 * Lists uploaded files as rows of a table, as an ASP.NET server control built on UploadFileBase.
 * When an upload arrives, OnFileUploaded checks with the uploader provider that the file exists,
 * creates an AttachmentItem, adds it to the inner AttachmentTable and stores the row count in view
 * state. On a later request CreateChildControls reads that count, recreates the same number of
 * blank items and names them Item0, Item1 and so on by position. AttachmentTable renders a header
 * row and then one tr per visible item, pushing the uploader's text format and dirty text into
 * each item just before it renders. Three optional styles are created only when first read, and
 * they are saved as extra slots of a four-slot view state array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTra
{
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Reflection;

    /// <summary>
    /// The templated multi-files uploader.
    /// </summary>
    [
        DefaultEvent("AttachmentAdded"),
        Designer(typeof(Design.UploadAttachmentsDesigner))
    ]
    public class UploadAttachments : UploadFileBase
    {
        /// <summary>
        /// Calls EnsureChildControls first, so the rows recreated from the stored count are in the
        /// table before it is handed out.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Web.UI.WebControls.WebControl GetItemsTable()
        {
            this.EnsureChildControls();
            return this.ItemsGrid;
        }

        /// <summary>
        /// Calls EnsureChildControls before returning, so recreated rows exist when a caller
        /// enumerates them; the collection object itself is the one built in the constructor.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AttachmentItemCollection Items
        {
            get
            {
                this.EnsureChildControls();
                return this.items;
            }
        }

        /// <summary>
        /// Table control that holds the rows: every child is treated as an AttachmentItem. It
        /// renders as a table tag and keeps its style in its own view state as a TableStyle.
        /// </summary>
        internal class AttachmentTable : WebControl
        {
            /// <summary>
            /// Hides Control.Parent with a typed reference to the owning uploader, set in the
            /// constructor; rendering reads all of its settings through this field.
            /// </summary>
            private new UploadAttachments Parent;

            public AttachmentTable(UploadAttachments parent)
                : base(HtmlTextWriterTag.Table)
            {
                Parent = parent;
                this.ID = "_Table";
            }

            /// <summary>
            /// Makes ControlStyle a TableStyle backed by this control's ViewState. The uploader's
            /// constructor and its TableStyle property cast ControlStyle to TableStyle, and that
            /// cast needs this override.
            /// </summary>
            protected override Style CreateControlStyle()
            {
                return new TableStyle(this.ViewState);
            }

            /// <summary>
            /// Valid indexes run from 0 to Controls.Count - 1, and anything else throws
            /// ArgumentOutOfRangeException. Unlike GetItems, this indexer does not call
            /// EnsureChildControls, so callers in this file call it themselves first.
            /// </summary>
            public AttachmentItem this[int index]
            {
                get
                {
                    if (index < 0)
                        throw new ArgumentOutOfRangeException("index", index, "Index must large or equals to zero");
                    if (index >= this.Controls.Count)
                        throw new ArgumentOutOfRangeException("index", index, "Index out of range");

                    return (AttachmentItem)this.Controls[index];
                }
            }
            /// <summary>
            /// Returns a new array copied from the child list, so rows added or removed later do
            /// not change an array already returned.
            /// </summary>
            public AttachmentItem[] GetItems()
            {
                this.Parent.EnsureChildControls();
                AttachmentItem[] array = new AttachmentItem[this.Controls.Count];
                this.Controls.CopyTo(array, 0);
                return array;
            }

            /// <summary>
            /// The AttachmentTableStyle string is HTML-attribute-encoded here and then written with
            /// encoding turned off, so it is not encoded twice. The min-width comes from the
            /// progress panel width; a width of 300 gives min-width:300px. The default class names
            /// are added only when CssClass is empty, and the constructor normally sets CssClass.
            /// </summary>
            protected override void AddAttributesToRender(HtmlTextWriter writer)
            {
                base.AddAttributesToRender(writer);
                if (!String.IsNullOrEmpty(this.Parent.AttachmentTableStyle))
                    writer.AddAttribute(HtmlTextWriterAttribute.Style, HttpUtility.HtmlAttributeEncode(this.Parent.AttachmentTableStyle).Replace("\"","&quot;"), false);
                writer.AddStyleAttribute("min-width", Parent.ProgressPanelWidth + "px");
                if (UploadHelper.IsNullOrEmpty(this.CssClass))
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "uploadergrid uploaderattachments");
            }

            /// <summary>
            /// The header row is written only when ShowTableHeader is true. After the
            /// TableHeaderTemplate cells, extra th cells follow in this order: template column,
            /// action column, remove column. Each one appears only when its feature is on. Item
            /// rows follow, one tr per visible child.
            /// </summary>
            protected override void RenderContents(HtmlTextWriter writer)
            {

                if (this.Parent.ShowTableHeader)
                {
                    // The header row style is applied only if HeaderRowStyle was ever read,
                    // because its getter is what creates the object.
                    if (this.Parent._headerRowStyle != null)
                    {
                        this.Parent._headerRowStyle.AddAttributesToRender(writer);
                    }

                    if (!String.IsNullOrEmpty(this.Parent.AttachmentTRStyle))
                        writer.AddAttribute(HtmlTextWriterAttribute.Style, HttpUtility.HtmlAttributeEncode(this.Parent.AttachmentTRStyle).Replace("\"", "&quot;"), false);

                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    // The template is raw HTML and is written as is, with no encoding.
                    writer.Write(this.Parent.TableHeaderTemplate);
                    // A separate template column exists only when an ItemTemplate is set and its
                    // position is AnotherCell.
                    if (Parent.ItemTemplate != null && Parent.ItemTemplatePosition == AttachmentItemTemplatePosition.AnotherCell)
                        writer.Write("<th nowrap='nowrap'>" + Parent.TemplateHeaderText + "</th>");
                    if (Parent.ShowActionButtons)
                    {
                        writer.Write("<th nowrap='nowrap'>" + Parent.ActionHeaderText + "</th>");
                    }
                    if (Parent.ShowRemoveButtons)
                        writer.Write("<th nowrap='nowrap'>" + Parent.RemoveHeaderText + "</th>");
                    writer.RenderEndTag();
                }

                // Both values are read once here and given to every row inside the loop.
                string template = this.Parent.ItemTextTemplate;
                string dirty = this.Parent.DirtyText;

                foreach (AttachmentItem child in this.Controls)
                {
                    // A hidden item writes no tr at all, not even an empty one.
                    if (!child.Visible) continue;

                    if (!String.IsNullOrEmpty(Parent.AttachmentTRStyle))
                        writer.AddAttribute(HtmlTextWriterAttribute.Style, HttpUtility.HtmlAttributeEncode(Parent.AttachmentTRStyle).Replace("\"", "&quot;"), false);

                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    // These are set again on every render, so a change to ItemTextTemplate or
                    // DirtyText reaches every row without any rebinding. The item writes its own
                    // cells inside the tr opened above.
                    child.ItemTextFormat = template;
                    child.CustomMarkText = dirty;
                    child.RenderControl(writer);
                    writer.RenderEndTag();
                }
            }
        }

        /// <summary>
        /// The one container for attachment rows. It is created and added as a child in the
        /// constructor, and every item is added to or removed from its Controls.
        /// </summary>
        internal AttachmentTable ItemsGrid;
        AttachmentItemCollection items;
        /// <summary>
        /// Two header cells: a narrow empty one and one titled Files.
        /// </summary>
        const string default_tableheader = "<th nowrap='nowrap' style='width:1px'></th><th>Files</th>";
        /// <summary>
        /// Holds the header texts and ActionButtonText. It is a plain StateBag field that
        /// SaveViewState and LoadViewState leave out, so its values last only as long as this
        /// control instance.
        /// </summary>
        StateBag _tableheader_vs = new StateBag();
        /// <summary>
        /// The three styles stay null until their property getters are first read. SaveViewState
        /// stores null for any style that was never created.
        /// </summary>
        protected internal TableItemStyle _headerRowStyle;
        protected internal Style _itemCheckStyle;
        protected internal TableItemStyle _itemCellStyle;

        /// <summary>
        /// The item template is a plain field, not view state; CreateAttachmentItem applies it to
        /// each item it builds.
        /// </summary>
        ITemplate itemTemplatePropValue;
        /// <summary>
        /// These are the backing delegates for the custom add/remove event accessors declared
        /// further down.
        /// </summary>
        AttachmentItemEventHandler attachmentCheckChangedEvent;
        AttachmentItemEventHandler attachmentHidedEvent;
        AttachmentItemEventHandler attachmentActionClickedEvent;
        AttachmentItemEventHandler attachmentRemoveClickedEvent;
        AttachmentItemEventHandler attachmentCreatedEvent;
        AttachmentItemEventHandler attachmentDataBoundEvent;
        AttachmentItemEventHandler attachmentAddedEvent;

        const string default_remove_text = "Remove";

        /// <summary>
        /// The table is created and added as a child here, before CreateChildControls runs, so
        /// ItemsGrid is never null. The cast to TableStyle works because AttachmentTable overrides
        /// CreateControlStyle.
        /// </summary>
        public UploadAttachments()
        {
            this.InsertText = "Upload multiple files";

            this.ItemsGrid = new AttachmentTable(this);
            TableStyle tablestyle = (TableStyle)this.ItemsGrid.ControlStyle;
            tablestyle.CellPadding = 0;
            tablestyle.CellSpacing = 0; //firefox is default 2px
            tablestyle.CssClass = "uploadergrid uploaderattachments";
            this.Controls.Add(this.ItemsGrid);

            this.items = new AttachmentItemCollection(this);
        }

        /// <summary>
        /// Allow user to choose mutiple files.
        /// </summary>
        [DefaultValue(true)]
        public override bool MultipleFilesUpload
        {
            // A missing view state entry means true, so multiple selection is on unless it is
            // turned off.
            get
            {
                object v = this.ViewState["MultipleFilesUpload"];
                return (v == null) || (bool)v;
            }
            set
            {
                this.ViewState["MultipleFilesUpload"] = value;
            }
        }

        /// <summary>
        /// Counts only visible items. For example, three rows with one hidden give 2.
        /// </summary>
        protected override int GetUploadedFileCount()
        {
            int c = 0;
            foreach(AttachmentItem item in this.Items)
            {
                if (item.Visible)
                    c++;
            }
            return c;
        }

        /// <summary>
        /// Only forwards to the base property; the override exists so the DefaultValue attribute
        /// matches the text the constructor sets.
        /// </summary>
        [DefaultValue("Upload multiple files")]
        public override string InsertText
        {
            get
            {
                return base.InsertText;
            }
            set
            {
                base.InsertText = value;
            }
        }


        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Category("Styles")]
        public TableStyle TableStyle
        {
            // Returns the table's own ControlStyle, so these settings are kept in the table's view
            // state and not in this control's.
            get { return (TableStyle)ItemsGrid.ControlStyle; }
        }

        /// <summary>
        /// ItemRemoveImage Attributes template.
        /// </summary>
        [Category("Styles")]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style ItemCheckStyle
        {
            // The style is created when first read. If view state tracking has already started,
            // tracking is switched on for the new object too, so changes made from now on are
            // saved.
            get
            {
                if (_itemCheckStyle == null)
                {
                    _itemCheckStyle = new Style();
                    if (IsTrackingViewState)
                        ((IStateManager)_itemCheckStyle).TrackViewState();
                }
                return _itemCheckStyle;
            }
        }

        /// <summary>
        /// File data cell Attributes template.
        /// </summary>
        [Category("Styles")]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TableItemStyle ItemCellStyle
        {
            // Same lazy creation and tracking as ItemCheckStyle.
            get
            {
                if (_itemCellStyle == null)
                {
                    _itemCellStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)_itemCellStyle).TrackViewState();
                }
                return _itemCellStyle;
            }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("Styles")]
        public TableItemStyle HeaderRowStyle
        {
            // Same lazy creation and tracking as ItemCheckStyle. RenderContents reads only the
            // field, so a header row style that was never read is never applied.
            get
            {
                if (_headerRowStyle == null)
                {
                    _headerRowStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)_headerRowStyle).TrackViewState();
                }
                return _headerRowStyle;
            }
        }

        /// <summary>
        /// Expects the four-slot array that SaveViewState builds: slot 0 is base state, then the
        /// check style, cell style and header row style. The order must match SaveViewState. A
        /// non-null slot creates its style through the getter before loading into it.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            object[] myState = (object[])savedState;

            base.LoadViewState(myState[0]);

            if (myState[1] != null)
                ((IStateManager)this.ItemCheckStyle).LoadViewState(myState[1]);

            if (myState[2] != null)
                ((IStateManager)this.ItemCellStyle).LoadViewState(myState[2]);

            if (myState[3] != null)
                ((IStateManager)this.HeaderRowStyle).LoadViewState(myState[3]);
        }

        /// <summary>
        /// Always returns a four-slot array, even when no style was ever created, so LoadViewState
        /// can index every slot.
        /// </summary>
        protected override object SaveViewState()
        {

            object[] allStates = new object[4];
            allStates[0] = base.SaveViewState();

            if (this._itemCheckStyle != null)
                allStates[1] = ((IStateManager)this._itemCheckStyle).SaveViewState();

            if (this._itemCellStyle != null)
                allStates[2] = ((IStateManager)this._itemCellStyle).SaveViewState();

            if (this._headerRowStyle != null)
                allStates[3] = ((IStateManager)this._headerRowStyle).SaveViewState();

            return allStates;
        }

        /// <summary>
        /// Styles created before tracking began are told to start tracking here. Styles created
        /// later start tracking in their getters.
        /// </summary>
        protected override void TrackViewState()
        {
            base.TrackViewState();

            if (this._itemCheckStyle != null)
                ((IStateManager)this._itemCheckStyle).TrackViewState();

            if (this._itemCellStyle != null)
                ((IStateManager)this._itemCellStyle).TrackViewState();

            if (this._headerRowStyle != null)
                ((IStateManager)_headerRowStyle).TrackViewState();
        }

        /// <summary>
        /// Template for ordinary item.
        /// </summary>
        [DefaultValue(false)]
        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(AttachmentItem))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public ITemplate ItemTemplate
        {
            // The template is not saved in view state, so it has to be assigned on each request
            // before items are created.
            get { return this.itemTemplatePropValue; }
            set { this.itemTemplatePropValue = value; }
        }

        [DefaultValue(AttachmentItemTemplatePosition.AnotherCell)]
        public AttachmentItemTemplatePosition ItemTemplatePosition
        {
            // The value is stored as an int and cast back to the enum on read.
            get
            {
                object v = ViewState["ITP"];
                if (v != null)
                    return (AttachmentItemTemplatePosition)(int)v;
                return AttachmentItemTemplatePosition.AnotherCell;
            }
            set
            {
                ViewState["ITP"] = (int)value;
            }
        }

        /// <summary>
        /// Default value is "&lt;th nowrap='nowrap' style='width:1px'&gt;&lt;/th&gt;&lt;th&gt;Files&lt;/th&gt;".
        /// </summary>
		[DefaultValue(default_tableheader)]
		public string TableHeaderTemplate
		{
			// The value is raw header-cell HTML. Both table rendering and the design-time preview
			// write it without encoding.
			get
			{
				object v = this._tableheader_vs["TableHeaderTemplate"];
				if (v != null)
					return ((string)v);
				return default_tableheader;
			}
			set
			{
				this._tableheader_vs["TableHeaderTemplate"] = value;
			}
		}

		[DefaultValue("")]
		public string TemplateHeaderText
		{
			// This text is placed inside a th with no encoding. The cell appears only for the
			// template column.
			get
			{
				object v = this._tableheader_vs["TemplateHeaderText"];
				if (v != null)
					return ((string)v);
				return "";
			}
			set
			{
				this._tableheader_vs["TemplateHeaderText"] = value;
			}
		}

		[DefaultValue("")]
		public string RemoveHeaderText
		{
			// Text for the remove column header; it is written only when ShowRemoveButtons is
			// true.
			get
			{
				object v = this._tableheader_vs["RemoveHeaderText"];
				if (v != null)
					return ((string)v);
				return "";
			}
			set
			{
				this._tableheader_vs["RemoveHeaderText"] = value;
			}
		}
		[DefaultValue("")]
		public string ActionHeaderText
		{
			// Text for the action column header; it is written only when ShowActionButtons is
			// true.
			get
			{
				object v = this._tableheader_vs["ActionHeaderText"];
				if (v != null)
					return ((string)v);
				return "";
			}
			set
			{
				this._tableheader_vs["ActionHeaderText"] = value;
			}
		}

        /// <summary>
        /// Show table header or not.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowTableHeader
        {
            // Defaults to true. When true, a header row is rendered, and together with
            // HideNoItemTable set to false the table is shown even when it has no rows.
            get
            {
                object v = this.ViewState["ShowTableHeader"];
                return v == null || (bool)v;
            }
            set
            {
                this.ViewState["ShowTableHeader"] = value;
            }
        }

        /// <summary>
        /// Hide item list table if nothings were uploaded.
        /// </summary>
        [DefaultValue(true)]
        public bool HideNoItemTable
        {
            // Defaults to true. Render then skips the table unless at least one item is visible.
            get
            {
                object v = this.ViewState["HideNoItemTable"];
                return v == null || (bool)v;
            }
            set
            {
                this.ViewState["HideNoItemTable"] = value;
            }
        }
        /// <summary>
        /// Show file type icon or not.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowFileIcons
        {
            get
            {
                object v = this.ViewState["ShowFileIcons"];
                return v == null || (bool)v;
            }
            set
            {
                this.ViewState["ShowFileIcons"] = value;
            }
        }

        /// <summary>
        /// Show chechbox at the left of each files.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowCheckBoxes
        {
            get
            {
                // Defaults to false, so a missing entry counts as off.
                object v = this.ViewState["ShowCheckBoxes"];
                return v != null && (bool)v;
            }
            set
            {
                this.ViewState["ShowCheckBoxes"] = value;
            }
        }

        /// <summary>
        /// Show have a remove button.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowRemoveButtons
        {
            get
            {
                // Defaults to true. When true, a remove column is added to the header row.
                object v = this.ViewState["ShowRemoveButtons"];
                return v == null || (bool)v;
            }
            set
            {
                this.ViewState["ShowRemoveButtons"] = value;
            }
        }

        /// <summary>
        /// True means using hyperlink not button.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowRemoveButtonsAsText
        {
            get
            {
                object v = this.ViewState["ShowRemoveButtonsAsText"];
                return v != null && (bool)v;
            }
            set
            {
                this.ViewState["ShowRemoveButtonsAsText"] = value;
            }
        }

        /// <summary>
        /// Text of remove button.
        /// </summary>
        [DefaultValue(default_remove_text)]
        public string RemoveButtonText
        {
            // A stored value, including an empty string, replaces the default text "Remove".
            get
            {
                object v = this.ViewState["RemoveButtonText"];
                if (v != null)
                    return (string)v;
                return default_remove_text;
            }
            set
            {
                this.ViewState["RemoveButtonText"] = value;
            }
        }

        /// <summary>
        /// AutoRemove, AjaxRemove, JavaScriptRemove.
        /// </summary>
        [DefaultValue(AttachmentItemBehavior.AutoRemove)]
        public AttachmentItemBehavior RemoveButtonBehavior
        {
            // The enum is stored boxed as itself, unlike ItemTemplatePosition, which is stored as
            // an int.
            get
            {
                object v = this.ViewState["RemoveButtonBehavior"];
                if (v != null)
                    return (AttachmentItemBehavior)v;
                return AttachmentItemBehavior.AutoRemove;
            }
            set
            {
                this.ViewState["RemoveButtonBehavior"] = value;
            }
        }

        [DefaultValue(false)]
        public bool ShowActionButtons
        {
            get
            {
                // Defaults to false. When true, an action column is added to the header row.
                object v = this.ViewState["ShowActionButtons"];
                return v != null && (bool)v;
            }
            set
            {
                this.ViewState["ShowActionButtons"] = value;
            }
        }

        const string default_action_button_main_text = "Action";

        [DefaultValue(default_action_button_main_text)]
        public string ActionButtonText
        {
            // Stored in the separate header StateBag, not in ViewState.
            get
            {
                object v = this._tableheader_vs["ActionButtonText"];
                if (v != null)
                    return (string)v;
                return default_action_button_main_text;
            }
            set
            {
                this._tableheader_vs["ActionButtonText"] = value;
            }
        }

        /// <summary>
        /// Default value is None.
        /// </summary>
        [DefaultValue(AttachmentItemBehavior.None)]
        public AttachmentItemBehavior ActionButtonBehavior
        {
            // Defaults to AttachmentItemBehavior.None when nothing is stored.
            get
            {
                object v = this.ViewState["ActionButtonBehavior"];
                if (v != null)
                    return (AttachmentItemBehavior)v;
                return AttachmentItemBehavior.None;
            }
            set
            {
                this.ViewState["ActionButtonBehavior"] = value;
            }
        }

        /// <summary>
        /// Table style attribute.
        /// </summary>
        [DefaultValue("")]
		[Category("Appearance")]
        public string AttachmentTableStyle
        {
            // A CSS string for the table's style attribute; AddAttributesToRender encodes it.
            get
            {
                object v = this.ViewState["AttachmentTableStyle"];
                if (v != null)
                    return (string)v;
                return "";
            }
            set
            {
                this.ViewState["AttachmentTableStyle"] = value;
            }
        }

        /// <summary>
        /// Tr style attribute in uploader.
        /// </summary>
        [DefaultValue("")]
		[Category("Appearance")]
        public string AttachmentTRStyle
        {
            // Applied to the header row and to every item row.
            get
            {
                object v = this.ViewState["AttachmentTRStyle"];
                if (v != null)
                    return (string)v;
                return "";
            }
            set
            {
                ViewState["AttachmentTRStyle"] = value;
            }
        }

        /// <summary>
        /// Draws a preview for the designer: the insert button and the progress panel appear only
        /// when no external control IDs are set, followed by a bordered table with three sample
        /// rows.
        /// </summary>
        protected override void RenderDesignMode(HtmlTextWriter writer)
        {
            writer.Write("<br />"); //for cssclassname nowrap

            if (UploadHelper.IsNullOrEmpty(this.InsertButtonID))
                this.InsertButton.RenderControl(writer);
            if (UploadHelper.IsNullOrEmpty(this.ProgressCtrlID))
                ProgressPanel.RenderControl(writer);

            this.TableStyle.AddAttributesToRender(writer);
            writer.AddStyleAttribute("border-collapse", "collapse"); //border1
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "1"); //firefox

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.Write(this.TableHeaderTemplate);
            for (int i = 0; i < 3; i++)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                // The Td begin tag is written before the style attributes are added. Those
                // attributes therefore land on the checkbox input, and the label style below lands
                // on the span.
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                this.ItemCheckStyle.AddAttributesToRender(writer);
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "checkbox");
                writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                this.ItemLabelStyle.AddAttributesToRender(writer);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);

                // ItemTextTemplate gets four arguments: file name, dirty text, size string and a
                // new guid. A template that refers to an index above 3 makes string.Format throw.
                // For i = 0 the sample is File1.rar with size (0+3)*12345 = 37035 bytes; for i = 2
                // it is File3.rar with 61725 bytes.
                string text = string.Format(this.ItemTextTemplate, "File" + (i + 1) + ".rar", DirtyText, UploadHelper.GetSizeString((i + 3) * 12345), Guid.NewGuid().ToString());

                writer.Write(text);
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        

        /// <summary>
        /// The base output is written first. In design mode nothing more is written here.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            
            if (IsDesignMode)
                return;

            if (this.ItemsGrid.Visible)
            {
                // The table is always written when empty tables are not hidden and a header row
                // will show. Otherwise it is written only if at least one item is visible: with
                // HideNoItemTable true and every row hidden, no table appears.
                if (!this.HideNoItemTable && this.ShowTableHeader)
                {
                    this.ItemsGrid.RenderControl(writer);
                }
                else
                {
                    foreach (AttachmentItem item in this.Items)
                    {
                        if (item.Visible)
                        {
                            // The break makes sure the table is written once, however many items
                            // are visible.
                            this.ItemsGrid.RenderControl(writer);
                            break;
                        }
                    }
                }
            }
        }

        public event AttachmentItemEventHandler AttachmentCheckChanged
        {
            add { this.attachmentCheckChangedEvent += value; }
            remove { this.attachmentCheckChangedEvent -= value; }
        }
        /// <summary>
        /// These are internal entry points for items to reach the protected On methods, which raise
        /// the events.
        /// </summary>
        internal void NotifyCheckChanged(AttachmentItemEventArgs e)
        {
            this.OnAttachmentCheckChanged(e);
        }

        internal void NotifyDataBound(AttachmentItemEventArgs e)
        {
            this.OnAttachmentDataBound(e);
        }

        /// <summary>
        /// Does nothing when no handler is attached; the same pattern is used by every On method
        /// below.
        /// </summary>
        protected virtual void OnAttachmentCheckChanged(AttachmentItemEventArgs args)
        {
            if (this.attachmentCheckChangedEvent != null)
            {
                this.attachmentCheckChangedEvent(this, args);
            }
        }

        public event AttachmentItemEventHandler AttachmentHided
        {
            add { this.attachmentHidedEvent += value; }
            remove { this.attachmentHidedEvent -= value; }
        }
        /// <summary>
        /// This method and the next two are protected internal, so items can call them directly.
        /// </summary>
        protected internal virtual void OnAttachmentHided(AttachmentItemEventArgs args)
        {
            if (this.attachmentHidedEvent != null)
            {
                this.attachmentHidedEvent(this, args);
            }
        }

        public event AttachmentItemEventHandler AttachmentActionClicked
        {
            add { this.attachmentActionClickedEvent += value; }
            remove { this.attachmentActionClickedEvent -= value; }
        }
        protected internal virtual void OnAttachmentActionClicked(AttachmentItemEventArgs args)
        {
            if (this.attachmentActionClickedEvent != null)
            {
                this.attachmentActionClickedEvent(this, args);
            }
        }

        public event AttachmentItemEventHandler AttachmentRemoveClicked
        {
            add { this.attachmentRemoveClickedEvent += value; }
            remove { this.attachmentRemoveClickedEvent -= value; }
        }
        protected internal virtual void OnAttachmentRemoveClicked(AttachmentItemEventArgs args)
        {
            if (this.attachmentRemoveClickedEvent != null)
            {
                this.attachmentRemoveClickedEvent(this, args);
            }
        }
        public event AttachmentItemEventHandler AttachmentCreated
        {
            add { this.attachmentCreatedEvent += value; }
            remove { this.attachmentCreatedEvent -= value; }
        }
        /// <summary>
        /// CreateAttachmentItem raises this for every item it builds, both rebuilt and newly
        /// uploaded ones, after any template has been applied.
        /// </summary>
        protected virtual void OnAttachmentCreated(AttachmentItemEventArgs args)
        {
            if (this.attachmentCreatedEvent != null)
            {
                this.attachmentCreatedEvent(this, args);
            }
        }

        /// <summary>
        /// Occurs when pulled an item down from server, and each of control properties were inlaid. 
        /// </summary>
        public event AttachmentItemEventHandler AttachmentDataBound
        {
            add { this.attachmentDataBoundEvent += value; }
            remove { this.attachmentDataBoundEvent -= value; }
        }
        protected virtual void OnAttachmentDataBound(AttachmentItemEventArgs args)
        {
            if (this.attachmentDataBoundEvent != null)
            {
                this.attachmentDataBoundEvent(this, args);
            }
        }

        /// <summary>
        /// Occurs when a new attachment item has been inserted.
        /// </summary>
        public event AttachmentItemEventHandler AttachmentAdded
        {
            add { this.attachmentAddedEvent += value; }
            remove { this.attachmentAddedEvent -= value; }
        }
        protected virtual void OnAttachmentAdded(AttachmentItemEventArgs args)
        {
            if (this.attachmentAddedEvent != null)
            {
                this.attachmentAddedEvent(this, args);
            }
        }

        /// <summary>
        /// Adds one uploaded file as an item. The base call has to run first, because it creates
        /// the uploader provider that GetInfo reads next. An item is kept only if the provider
        /// still has the file and SetFile accepts the guid; in any other case the
        /// upload adds no row.
        /// </summary>
        protected override void OnFileUploaded(UploaderEventArgs args)
        {
            // Rebuilds the existing rows from the stored count first, so the new item goes after
            // them and the count saved below includes every row.
            this.EnsureChildControls();

            //so the IUploaderProvider will be created:
            base.OnFileUploaded(args);

            string filename;
            int filesize;
            bool persisted;
            bool exists = this.GetUploaderProvider().GetInfo(args.FileGuid, out filename, out filesize, out persisted);

            if (!exists)
                return;

            AttachmentItem item = this.CreateAttachmentItem();
            if (!item.SetFile(args.FileGuid, false))
                return;

            // The item is added to the table before UpdateItemCount runs, so the new count
            // includes it and renaming gives it the last ID, Item{count-1}.
            this.ItemsGrid.Controls.Add(item);
            item.ClientData = args.ClientData;

            this.UpdateItemCount();

            AttachmentItemEventArgs e = new AttachmentItemEventArgs(item);

            try
            {
                this.OnAttachmentAdded(e);
            }
            finally
            {
                // Asks the provider again after the AttachmentAdded handlers have run, because a
                // handler may have moved or discarded the file. If the provider no longer has
                // the file, the item is taken back out and the count is stored
                // again. This runs in finally, so it also happens when a handler throws; the
                // exception still goes on to the caller after the cleanup.
                exists = this.GetUploaderProvider().GetInfo(e.Item.FileGuid, out filename, out filesize, out persisted);

                if (!exists)
                {
                    this.ItemsGrid.Controls.Remove(item);
                    this.UpdateItemCount();
                }
            }

            // Only an item whose file is still with the provider after the handlers run is
            // data-bound.
            if (exists)
                item.DataBind();
        }

        /// <summary>
        /// Overridable method that can be used to create child controls. (E.g: Create my special presentation.)
        /// </summary>
        protected virtual AttachmentItem CreateAttachmentItem()
        {
            // The template is applied before AttachmentCreated is raised, so handlers get an item
            // that already has its template. A subclass can override this method to return its own
            // item type.
            AttachmentItem item = new AttachmentItem(this);
            if (this.itemTemplatePropValue != null)
                item.SetTemplate(this.itemTemplatePropValue);

            this.OnAttachmentCreated(new AttachmentItemEventArgs(item));
            return item;
        }

        /// <summary>
        /// Recreates one blank item per count from GetAttachmentCount. SetFile is not called here,
        /// and the items are then named Item0 to Item{n-1}. On a first request the count is 0 and
        /// no items are made.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            int itemcnt = GetAttachmentCount();
            if (itemcnt > 0)
            {
                for (int i = 0; i < itemcnt; i++)
                {
                    AttachmentItem item = this.CreateAttachmentItem();
                    this.ItemsGrid.Controls.Add(item);
                }
                this.RenameControls();
            }
        }

        /// <summary>
        /// The provider set by page code. AddCustomAttachment requires it to be set.
        /// </summary>
        protected internal IAttachmentProvider _customProvider;

        [Browsable(false)]
        [TypeConverter(typeof(System.ComponentModel.ReferenceConverter))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public IAttachmentProvider CustomProvider
        {
            get { return _customProvider; }
            set { _customProvider = value; }
        }

        /// <summary>
        /// Throws a plain Exception when no provider is set.
        /// </summary>
        internal void ValidateCustomProvider()
        {
            if (this._customProvider == null)
                throw new Exception("Missing CustomProvider");
        }

        /// <summary>
        /// Requires CustomProvider to be set. Unlike OnFileUploaded, this adds the item whatever
        /// SetFile returns, checks nothing with the uploader provider, and does not raise
        /// AttachmentAdded.
        /// </summary>
        public void AddCustomAttachment(Guid fileguid)
        {
            this.EnsureChildControls();
            this.ValidateCustomProvider();
            AttachmentItem item = this.CreateAttachmentItem();
            
            item.SetFile(fileguid, true);
            this.ItemsGrid.Controls.Add(item);
            this.UpdateItemCount();
            item.DataBind();
        }

        /// <summary>
        /// Stores the live row count under "!ItemCount". CreateChildControls uses that number on
        /// the next request to rebuild the rows, and the IDs are then renumbered to match.
        /// </summary>
        protected internal void UpdateItemCount()
        {
            this.ViewState["!ItemCount"] = this.ItemsGrid.Controls.Count;
            this.RenameControls();
        }

        /// <summary>
        /// IDs depend only on position. For example, if the middle row of three is removed, the old
        /// Item2 becomes Item1.
        /// </summary>
        protected internal void RenameControls()
        {
            for (int i = 0; i < this.ItemsGrid.Controls.Count; i++)
            {
                this.ItemsGrid.Controls[i].ID = "Item" + i;
            }
        }

        /// <summary>
        /// Once child controls exist, this returns the live row count. Before that, it returns the
        /// count stored in view state, or 0 when nothing was stored.
        /// </summary>
        public int GetAttachmentCount()
        {
            if (ChildControlsCreated)
                return this.ItemsGrid.Controls.Count;
            object v = this.ViewState["!ItemCount"];
            if (v != null)
                return ((int)v);
            return 0;
        }

        /// <summary>
        /// The table indexer checks the index and throws ArgumentOutOfRangeException for a bad
        /// value. This method does not call UpdateItemCount itself.
        /// </summary>
        public void DeleteAttachment(int index)
        {
            this.EnsureChildControls();
            this.ItemsGrid[index].DeleteFile();
        }

        public void DeleteUncheckedAttachments()
        {
            this.EnsureChildControls();
            // Walks from the last index down, so if DeleteFile takes a row out of the table, the
            // indexes still to be visited do not shift.
            for (int i = GetAttachmentCount() - 1; i >= 0; i-- )
            {
                if(!this.ItemsGrid[i].Checked)
                this.ItemsGrid[i].DeleteFile();
            }
            // Saves the new count and renumbers the IDs once, after all deletions.
            this.UpdateItemCount();
        }

        public void DeleteAllAttachments()
        {
            this.EnsureChildControls();
            // Goes in reverse for the same reason as DeleteUncheckedAttachments, then saves the
            // count once at the end.
            for (int i = GetAttachmentCount() - 1; i >= 0; i--)
            {
                this.ItemsGrid[i].DeleteFile();
            }
            this.UpdateItemCount();
        }
    }
}
