/*
 * Code-behind of a demo page that holds a list of attachments and one persisted file. Button
 * clicks hand the posted file's length, name and stream to the two controls. The controls' events
 * each append a line to the Result label, and OnPreRender then lists what the controls still hold.
 */
using System;
using System.Web;
using GartaTra;

public partial class AttachmentsPage : System.Web.UI.Page
{
	void Write(string text)
	{
		// The text is HTML-encoded before it is wrapped in a paragraph, so a file name with markup
		// characters appears as plain text.
		Result.Text += "<p>" + HttpUtility.HtmlEncode(text) + "</p>";
	}

	protected void AddAttachment_Click(object sender, EventArgs e)
	{
		Attachments1.Items.Add(File1.PostedFile.ContentLength, File1.FileName, File1.PostedFile.InputStream);
	}

	protected void ChangeFile_Click(object sender, EventArgs e)
	{
		Persisted1.ChangeFile(File1.PostedFile.ContentLength, File1.FileName, File1.PostedFile.InputStream);
	}

	protected void Attachments1_FileUploaded(object sender, UploaderEventArgs args)
	{
		Write("Uploaded " + args.FileName + " (" + args.FileSize + " bytes)");
	}

	protected void Attachments1_AttachmentAdded(object sender, AttachmentItemEventArgs args)
	{
		Write("Added " + args.Item.FileName);
	}

	protected void Attachments1_AttachmentRemoveClicked(object sender, AttachmentItemEventArgs args)
	{
		Write("Removed " + args.Item.FileName);
	}

	protected void Persisted1_FileChanged(object sender, PersistedFileEventArgs args)
	{
		Write("File changed to " + args.File.FileName);
	}

	protected override void OnPreRender(EventArgs e)
	{
		base.OnPreRender(e);
		// PreRender follows the postback's click and control events, so this listing shows the
		// items after any add or remove made in the same request.
		foreach (AttachmentItem item in Attachments1.Items)
			Write("Attachment " + item.FileName + " (" + item.FileSize + " bytes)");
		// The File property is null until a file has been set, and then no line is written for it.
		if (Persisted1.File != null)
			Write("Persisted file " + Persisted1.File.FileName + " (" + Persisted1.File.FileSize + " bytes)");
	}
}
