using System;
using System.IO;

internal class RequestGuard {

	// No temp encryption key is configured: temp files are written as plain files,
	// and small posts stay with ASP.NET's own request reading.
	public static bool HasTempEncryptKey {
		get { return false; }
	}

	// Request.Files is read as ASP.NET parsed it; nothing is held back without a key.
	public static void CheckAllowRequestFiles() {
	}

	// Without a key the temp file stream is used as it is, so the file is read back by path.
	public static Stream WrapStream(Stream stream) {
		return stream;
	}
}
