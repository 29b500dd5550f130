<%@ Page Language="C#" %>
<%@ Register Assembly="GartaTra" Namespace="GartaTra" TagPrefix="gt" %>
<script runat="server">
	void Refuse(object sender, GartaTra.UploaderEventArgs args)
	{
		throw new Exception("FileValidating refused " + args.FileName);
	}
</script>
<form runat="server"><gt:Uploader ID="Uploader1" runat="server" ValidateOption-AllowedFileExtensions="txt" OnFileValidating="Refuse" /></form>
<pre id="shown"></pre>
<script>
	// Hands the uploader's file input bad.exe, then a.txt, as a user's choice does, and writes what the page shows after each into #shown.
	function pick(name) {
		var input = document.querySelector("input[type=file]"), files = new DataTransfer();
		files.items.add(new File(["x"], name));
		input.files = files.files;
		input.dispatchEvent(new Event("change"));
		return document.body.innerText;
	}
	var shown = [], timer = setInterval(function () {
		if (!shown.length && document.querySelector("input[type=file]")) shown.push(pick("bad.exe"), pick("a.txt"));
		else if (shown.length && document.body.innerText.indexOf("refused") != -1) {
			clearInterval(timer);
			document.getElementById("shown").textContent = shown[0] + "\n----\n" + document.body.innerText;
		}
	}, 200);
</script>
