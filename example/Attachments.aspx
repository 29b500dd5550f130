<%@ Page Language="C#" CodeFile="Attachments.aspx.cs" Inherits="AttachmentsPage" %>
<%@ Register Assembly="GartaTra" Namespace="GartaTra" TagPrefix="gt" %>
<html>
<head><title>GartaTra attachments</title></head>
<body>
  <form id="form1" runat="server">
    <gt:UploadAttachments ID="Attachments1" runat="server" OnAttachmentAdded="Attachments1_AttachmentAdded"
      OnAttachmentRemoveClicked="Attachments1_AttachmentRemoveClicked" OnFileUploaded="Attachments1_FileUploaded" />
    <gt:UploadPersistedFile ID="Persisted1" runat="server" OnFileChanged="Persisted1_FileChanged" />
    <p>Add from the server: <asp:FileUpload ID="File1" runat="server" />
      <asp:Button ID="AddAttachment" runat="server" Text="Add attachment" OnClick="AddAttachment_Click" />
      <asp:Button ID="ChangeFile" runat="server" Text="Change persisted file" OnClick="ChangeFile_Click" />
      <asp:Button ID="PostBack" runat="server" Text="Post back" /></p>
    <asp:Literal ID="Result" runat="server" EnableViewState="false" />
  </form>
</body>
</html>
