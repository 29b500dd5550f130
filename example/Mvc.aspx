<%@ Page Language="C#" %>
<%@ Import Namespace="GartaTra" %>
<script runat="server">
	MvcUploader uploader;

	protected void Page_Load(object sender, EventArgs e)
	{
		uploader = new MvcUploader(Context);
		uploader.UploadUrl = ResolveUrl("~/Upload.ashx");
		uploader.ScriptSource = MvcUploaderScriptSource.LoadFromResourceHandler;
		if (!String.IsNullOrEmpty(Request.Form[uploader.Name]))
			foreach (string guid in Request.Form[uploader.Name].Split('/'))
			{
				MvcUploadFile file = uploader.GetUploadedFile(new Guid(guid));
				Response.Write("<p>Uploaded " + HttpUtility.HtmlEncode(file.FileName) + " (" + file.FileSize + " bytes)</p>");
			}
	}
</script>
<html>
<head><title>GartaTra MvcUploader</title></head>
<body>
  <form method="post" action="Mvc.aspx">
    <%= uploader.Render() %>
    <input type="submit" value="Submit" />
  </form>
</body>
</html>
