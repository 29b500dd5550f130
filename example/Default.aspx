<%@ Page Language="C#" CodeFile="Default.aspx.cs" Inherits="ExamplePage" %>
<%@ Register Assembly="GartaTra" Namespace="GartaTra" TagPrefix="gt" %>
<html>
<head><title>GartaTra example</title></head>
<body>
  <form id="form1" runat="server">
    <gt:Uploader ID="Uploader1" runat="server" ValidateOption-MaxSizeKB="1024" ValidateOption-AllowedFileExtensions="txt,jpg,png,gif"
      OnFileValidating="Uploader1_FileValidating" OnFileUploaded="Uploader1_FileUploaded" />
    <asp:Literal ID="Result" runat="server" />
  </form>
</body>
</html>
