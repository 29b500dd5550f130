/*
 * Gives an Uploader-derived control a lazily created item label style and two view-state-backed
 * text settings: a dirty marker and an item text template. The style's state is saved together
 * with the base state in a Pair and read back in the same layout, so SaveViewState and
 * LoadViewState must stay in step. The style starts tracking view state either when it is created
 * while tracking is active or when tracking begins.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web;

namespace GartaTra
{
	/// <summary>
	/// Represents the base of UploadAttachment and UploadPhoto
	/// </summary>
	public abstract class UploadFileBase : Uploader
	{
		protected internal Style _itemLabelStyle;

		[Category("Styles"), DefaultValue(null), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), PersistenceMode(PersistenceMode.InnerProperty), NotifyParentProperty(true)]
		public Style ItemLabelStyle
		{
			get
			{
				if (this._itemLabelStyle == null)
				{
					this._itemLabelStyle = new Style();
					// If tracking already began, the new style must track too, or changes made to
					// it during this request would not be saved.
					if (base.IsTrackingViewState)
					{
						((IStateManager)this._itemLabelStyle).TrackViewState();
					}
				}
				return this._itemLabelStyle;
			}
		}
		protected override void LoadViewState(object savedState)
		{
			// Expects the Pair built by SaveViewState: First holds the base state, and Second
			// holds the style state only if a style existed when the state was saved.
			Pair pair = (Pair)savedState;
			base.LoadViewState(pair.First);
			// Going through ItemLabelStyle creates the style when needed, so its saved state has
			// somewhere to load.
			if (pair.Second != null)
			{
				((IStateManager)ItemLabelStyle).LoadViewState(pair.Second);
			}
		}
		protected override object SaveViewState()
		{
			Pair pair = new Pair();
			pair.First = base.SaveViewState();
			// A style that was never read is skipped, which leaves Second null.
			if (this._itemLabelStyle != null)
			{
				pair.Second = ((IStateManager)this._itemLabelStyle).SaveViewState();
			}
			return pair;
		}
		protected override void TrackViewState()
		{
			base.TrackViewState();
			if (this._itemLabelStyle != null)
			{
				((IStateManager)this._itemLabelStyle).TrackViewState();
			}
		}

		/// <summary>
		/// Use for property ItemTextTemplate. If an item is not created by AddCustomAttachment, the DirtyText will apply to ItemTextTemplate as {1}
		/// </summary>
		[DefaultValue(" "), Description("Use for property ItemTextTemplate. If an item is not created by AddCustomAttachment, the DirtyText will apply to ItemTextTemplate as {1}")]
		public string DirtyText
		{
			get
			{
				object o = ViewState["DirtyText"];
				if (o != null)
				{
					return (string)o;
				}
				else
				{
					// Matches the DefaultValue attribute, so an unset value is returned without
					// being stored.
					return " ";
				}
			}
			set
			{
				ViewState["DirtyText"] = value;
			}
		}

		/// <summary>
		/// make the item text be a link to blank page. {0}=filename,{1}=DirtyText ,{2}=size,{3}=file-guid 
		/// for example &lt;a target=_blank href='DownloadAttachment.Ashx?Guid={3}'&gt;{0} {1} ({2})&lt;/a&gt;
		/// </summary>
		[DefaultValue("{0} {1} ({2})"), Description("make the item text be a link to blank page. {0}=filename,{1}=DirtyText ,{2}=size,{3}=file-guid \r\n for example <a target=_blank href='DownloadAttachment.Ashx?Guid={3}'>{0} {1} ({2})</a>")]
		public string ItemTextTemplate
		{
			get
			{
				object o = ViewState["ItemTextTemplate"];
				if (o != null)
				{
					return (string)o;
				}
				else
				{
					// Matches the DefaultValue attribute, so an unset template is not written to
					// view state.
					return "{0} {1} ({2})";
				}
			}
			set
			{
				ViewState["ItemTextTemplate"] = value;
			}
		}
	}
}
