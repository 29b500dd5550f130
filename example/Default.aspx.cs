/*
 * Code-behind of the uploader demo page: the FileValidating and FileUploaded handlers each append
 * an HTML-encoded line with the file's name and byte size to the Result label.
 */
using System;
using System.Web;
using GartaTra;

public partial class ExamplePage : System.Web.UI.Page
{
	protected void Uploader1_FileValidating(object sender, UploaderEventArgs args)
	{
		Result.Text += "<p>Validating " + HttpUtility.HtmlEncode(args.FileName) + " (" + args.FileSize + " bytes)</p>";
	}

	protected void Uploader1_FileUploaded(object sender, UploaderEventArgs args)
	{
		Result.Text += "<p>Uploaded " + HttpUtility.HtmlEncode(args.FileName) + " (" + args.FileSize + " bytes)</p>";
	}
}
