<%@ Page Language="C#" %>
<%@ Register Assembly="GartaTra" Namespace="GartaTra" TagPrefix="gt" %>
<script runat="server">
	void Refuse(object sender, GartaTra.UploaderEventArgs args)
	{
		throw new Exception("FileValidating refused " + args.FileName);
	}
</script>
<form runat="server"><gt:Uploader ID="Uploader1" runat="server" OnFileValidating="Refuse" /></form>
