/*
 * Upload control that owns its own browse button and a progress panel holding a label and a cancel
 * button, all created in the constructor. The page can point the control at its own elements
 * through InsertButtonID, ProgressCtrlID, ProgressTextID and CancelButtonID; when one of these is
 * empty, the built-in child is rendered and its fixed ID is written in its place. RenderChildren
 * is empty, so children appear only where Render or RenderDesignMode draws them. At runtime the
 * built-in parts are drawn only when the browser supports the upload script, while the design view
 * draws them unconditionally.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web;
using System.Security.Cryptography;

namespace GartaTra
{
    [Designer(typeof(GartaTra.Design.UploaderDesigner))]
    public class Uploader : UploaderBase, INamingContainer
    {
        /// <summary>
        /// Shared by the constructor and the DefaultValue attribute on InsertText, so the designer
        /// treats this text as the default.
        /// </summary>
        private const string DefaultInsertButtonText = "Upload a file";

        /// <summary>
        /// Created as field initializers, so the style and text properties work before the
        /// constructor body has run.
        /// </summary>
        NoValidationButton _insert = new NoValidationButton();
        NoValidationButton _cancel = new NoValidationButton();
        Panel _progressCtrl = new Panel();
        Label _tipText = new Label();
        public Uploader()
        {
            // These fixed IDs are what AddControlIDToAttribute writes when the matching ID
            // property is empty; as a naming container, this control adds its own ID in front of
            // them on the client.
            this._insert.ID = "_Insert";
            this._cancel.ID = "_Cancel";
            this._progressCtrl.ID = "_Progress";
            this._tipText.ID = "_ProgressText";
            this._insert.Text = DefaultInsertButtonText;
            this._cancel.Text = "Cancel";
            this._tipText.Text = "Uploading...";

            this._insert.CssClass = "uploaderbrowsebutton";
            this._cancel.CssClass = "uploadercancelbutton";

            // Only the button and the panel are direct children; the label and cancel button sit
            // inside the panel, so rendering the panel renders them too.
            this.Controls.Add(this._insert);
            this.Controls.Add(this._progressCtrl);

            this._progressCtrl.Controls.Add(this._tipText);
            this._progressCtrl.Controls.Add(this._cancel);
        }
        /// <summary>
        /// the button to invoke file browse dialog.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Button InsertButton
        {
            get
            {
                return this._insert;
            }
        }
        /// <summary>
        /// get the panel that shows up when user is submitting form.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Panel ProgressPanel
        {
            get
            {
                return this._progressCtrl;
            }
        }
        /// <summary>
        /// the label for showing uploading progress information.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Label ProgressLabel
        {
            get
            {
                return this._tipText;
            }
        }
        /// <summary>
        /// the cancel button to stop the uploading.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Button CancelButton
        {
            get
            {
                return this._cancel;
            }

        }
        /// <summary>
        /// get/set the text of the upload button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(DefaultInsertButtonText)]
        [Description("")]
        public override string InsertText
        {
            // The text is kept on the button itself, so setting InsertText changes what the button
            // shows.
            get
            {
                return this._insert.Text;
            }
            set
            {
                this._insert.Text = value;
            }
        }
        /// <summary>
        /// get/set the text of the cancel button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue("Cancel")]
        public String CancelText
        {
            get
            {
                return this._cancel.Text;
            }
            set
            {
                this._cancel.Text = value;
            }
        }
        /// <summary>
        /// get CSS style of the upload button
        /// </summary>
        [Category("Styles")]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [PersistenceModeAttribute(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style InsertButtonStyle
        {
            // Returns the child's live ControlStyle, so changes made through this property apply
            // directly to the button.
            get { return this._insert.ControlStyle; }
        }
        /// <summary>
        /// get CSS style of the upload tips (progress) panel
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Style ProgressPanelStyle
        {
            get { return this._progressCtrl.ControlStyle; }
        }
        /// <summary>
        /// get CSS style of the upload tips (progress) label
        /// </summary>
        [Category("Styles")]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [PersistenceModeAttribute(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style ProgressLabelStyle
        {
            get { return this._tipText.ControlStyle; }
        }
        /// <summary>
        /// get CSS style of the cancel button
        /// </summary>
        [Category("Styles")]
        [DefaultValue(null)]
        [NotifyParentProperty(true)]
        [PersistenceModeAttribute(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style CancelButtonStyle
        {
            get { return this._cancel.ControlStyle; }
        }
        protected override void AddControlIDToAttribute(HtmlTextWriter writer, String browseid, String buttonName)
        {
            // An empty ID is replaced by the matching built-in child's ID, e.g. an empty
            // InsertButtonID becomes "_Insert"; a buttonName not listed leaves the ID empty.
            if (UploadHelper.IsNullOrEmpty(browseid))
            {
                switch (buttonName)
                {
                    case "InsertButtonID":
                        browseid = this._insert.ID;
                        break;
                    case "ProgressCtrlID":
                        browseid = this._progressCtrl.ID;
                        break;
                    case "ProgressTextID":
                        browseid = this._tipText.ID;
                        break;
                    case "CancelButtonID":
                        browseid = this._cancel.ID;
                        break;
                }
            }
            base.AddControlIDToAttribute(writer, browseid, buttonName);
        }

        /// <summary>
        /// Unlike runtime rendering, this skips the browser check and does not hide the panel, so
        /// both built-in parts are visible in the designer.
        /// </summary>
        protected override void RenderDesignMode(HtmlTextWriter writer)
        {
            if (UploadHelper.IsNullOrEmpty(InsertButtonID))
            {
                this.InsertButton.RenderControl(writer);
            }
            if (UploadHelper.IsNullOrEmpty(ProgressCtrlID))
            {
                this.ProgressPanel.RenderControl(writer);
            }
        }

        /// <summary>
        /// Left empty on purpose so the base does not render the children automatically; Render and
        /// RenderDesignMode decide when each child appears.
        /// </summary>
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            //do not render
        }
        protected override void Render(HtmlTextWriter writer)
        {
            // The base renders first; at design time nothing more is added here, and at runtime
            // the built-in parts follow only when the browser supports the upload script.
            base.Render(writer);
            if (this.IsDesignMode) return;
            if (this.IsBrowserSupportUploadScript)
            {
                this.RenderInsertButton(writer);
                this.RenderProgressCtrl(writer);
            }

        }

        protected virtual void RenderProgressCtrl(HtmlTextWriter writer)
        {
            if (UploadHelper.IsNullOrEmpty(ProgressCtrlID))
            {
                // The style attribute applies to the next begin tag, the panel's own element, so
                // the panel starts hidden.
                writer.AddStyleAttribute("display", "none");
                // When the page supplies its own cancel button, the built-in one inside the panel
                // is hidden.
                if (!UploadHelper.IsNullOrEmpty(CancelButtonID)) this._cancel.Visible = false;
                this.ProgressPanel.RenderControl(writer);

            }
        }

        /// <summary>
        /// render my upload button if InsertButtonID is null or empty
        /// </summary>
        /// <param name="writer"></param>
        protected virtual void RenderInsertButton(HtmlTextWriter writer)
        {
            // When the page supplies its own button through InsertButtonID, nothing is drawn here.
            if (UploadHelper.IsNullOrEmpty(InsertButtonID))
            {
                this.InsertButton.RenderControl(writer);
            }
        }
        //must use Button for back compatible
        private class NoValidationButton : Button
        {
            public NoValidationButton()
            {
                this.ViewState["CausesValidation"] = false; //for render as <input type="button"/>, to prevent auto validation caused by asp.net.
                // A dedicated validation group keeps this button out of the page's other
                // validation groups.
                this.ViewState["ValidationGroup"] = "AjaxUploaderNoValidation";
            }
            /// <summary>
            /// Gives the enclosing class access to the button's protected ViewState.
            /// </summary>
            internal StateBag StateBag { get { return this.ViewState; } }
        }

    }
}
