<%@ WebHandler Language="C#" Class="ExampleUploadHandler" %>
using System;
using GartaTra;

// The upload endpoint of Mvc.aspx: it takes txt, jpg, png and gif files up to 1 MB, and refuses gif files in OnFileUploaded.
public class ExampleUploadHandler : MvcHandler
{
	public override UploaderValidateOption GetValidateOption()
	{
		UploaderValidateOption option = new UploaderValidateOption();
		option.MaxSizeKB = 1024;
		option.AllowedFileExtensions = "txt,jpg,png,gif";
		return option;
	}

	public override void OnUploaderInit(MvcUploader uploader)
	{
		uploader.EnableMimetypeChecking = false;
	}

	public override void OnFileUploaded(MvcUploadFile file)
	{
		if (file.FileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
			throw new Exception("GIF files are not taken here: " + file.FileName);
		SetServerData(file.FileName + " (" + file.FileSize + " bytes)");
	}
}
