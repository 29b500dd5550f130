using System;
using System.Web;

internal class UploaderConfig {

	// The path that UploadModule serves the script, images and empty page from.
	public static string GetResourceHandler(HttpContext context) {
		return context.Request.ApplicationPath.TrimEnd('/') + "/GartaTra_Uploader_Resource.axd";
	}

	// The temp folder set in web.config, or null when none is.
	public static string GetTempDirectoryFromSetting() {
		return UploadHelper.AppSettings["GartaTra.AjaxUploader.TempDirectory"];
	}

	// No licence is installed with this build, so the check refuses.
	public static void CheckGeneralLicense() {
		throw new Exception("GartaTra AjaxUploader: no valid license was found; the uploaded file is not handed to FileUploaded.");
	}
}
