<%@ WebHandler Language="C#" Class="FilesHandler" %>
using System;
using System.IO;
using GartaTra;

// Test endpoint: OnFileUploaded copies the file, reads it back and deletes it, so the persist that follows finds no file.
public class FilesHandler : MvcHandler
{
	public override UploaderValidateOption GetValidateOption()
	{
		return new UploaderValidateOption();
	}

	public override void OnUploaderInit(MvcUploader uploader)
	{
		uploader.EnableMimetypeChecking = false;
	}

	public override void OnFileUploaded(MvcUploadFile file)
	{
		file.CopyTo("~/" + file.FileGuid + ".copy");
		using (StreamReader reader = new StreamReader(file.OpenStream()))
			SetServerData(reader.ReadToEnd() + "|" + File.ReadAllText(Uploader.Context.Server.MapPath("~/" + file.FileGuid + ".copy")));
		file.Delete();
	}
}
