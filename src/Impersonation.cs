/*
 * Runs code under a Windows account named in the application settings, for the calling thread
 * only. Impersonate reads the username, password and domain, builds a handle that logs on,
 * duplicates the token and impersonates with it, then stores the manager in a per-thread slot.
 * Disposing the returned object undoes the impersonation, closes both token handles and empties
 * the slot. A thread that is already impersonating gets null instead of a nested impersonation,
 * and ClearCurrentState disposes whatever the thread still holds.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;

class Impersonation : IDisposable {

	/// <summary>
	/// Assigned before Impersonate is called on it; Dispose needs it to be non-null.
	/// </summary>
	private ImpersonationHandle impctx;
	/// <summary>
	/// Per-thread because Windows impersonation applies to the calling thread; a non-null value
	/// makes Impersonate return null.
	/// </summary>
	[ThreadStatic]
	private static Impersonation current;

	private class ImpersonationHandle : IDisposable {
		public virtual void Impersonate() {
		}
		public virtual void Dispose() {
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static ImpersonationHandle Create(string username,string password,string wdomain) {
			// Only stores the credentials here; the logon happens later, in Impersonate.
			return new WindowsImpersonationHandle(username,password,wdomain);
		}	
	}

	private class WindowsImpersonationHandle : ImpersonationHandle {
		//Logon using a Service Account in .NET Code 
		
		[DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, 
			int SECURITY_IMPERSONATION_LEVEL,  ref IntPtr DuplicateTokenHandle);

		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LogonUser(
			string lpszUsername, 
			string lpszDomain, 
			string lpszPassword,
			int dwLogonType, 
			int dwLogonProvider,
			ref IntPtr phToken
			);
		
		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_LOGON_BATCH = 2;
		private const int LOGON32_PROVIDER_DEFAULT = 0;

		private string username;
		private string password;
		private string wdomain;
		private WindowsImpersonationContext impctx;
		public WindowsImpersonationHandle(string username,string password,string wdomain) {
			this.username = username;
			this.password = password;
			this.wdomain = wdomain;
			
		}
		/// <summary>
		/// Both stay IntPtr.Zero until their respective call succeeds, and Dispose closes both.
		/// </summary>
		IntPtr tokenHandle = IntPtr.Zero;
		IntPtr dupeTokenHandle = IntPtr.Zero;

			

		public override void Impersonate() {

			// The value 2 is passed as the logon type. The Win32 error is read at once because
			// later calls could overwrite it.
			if( !LogonUser(
				username,
				wdomain,
				password,
				LOGON32_LOGON_BATCH,
				LOGON32_PROVIDER_DEFAULT,
				ref tokenHandle)
				) {
				int lastError = Marshal.GetLastWin32Error() ;
				throw new Exception("LogonUser failed ! error code : " + lastError);
			}
			
			// If duplication fails, the logon token is closed here before throwing, because
			// Dispose is never reached on this path.
			if( !DuplicateToken(tokenHandle,
				LOGON32_LOGON_BATCH,
				ref dupeTokenHandle) ) {
				CloseHandle(tokenHandle);
				throw new Exception("DuplicateToken failed.");
			}
			// The context is kept so that Dispose can revert the thread to its previous identity.
			impctx = WindowsIdentity.Impersonate(dupeTokenHandle);
		}

		/// <summary>
		/// Requires a prior successful Impersonate. It reverts the identity first, then closes the
		/// duplicate and the original token.
		/// </summary>
		public override void Dispose() {
			impctx.Undo();
			CloseHandle(dupeTokenHandle);
			CloseHandle(tokenHandle);
		}

	}

	public void Dispose() {
		// The slot is cleared before the handle is disposed, so it is empty even if undoing
		// throws.
		current = null;
		impctx.Dispose();
	}


	public static void ClearCurrentState() {
		if( current != null ) {
			try {
				// The finally block leaves the slot null even when Dispose throws.
				current.Dispose();
			} finally {
				current = null;
			}
		}
	}
	
	public static bool RequireImpersonation {
		get {
			// The domain is not checked, which matches the conditions under which Impersonate
			// actually impersonates.
			if( UploadHelper.IsNullOrEmpty( UploadHelper.AppSettings["GartaTra.AjaxUploader.WindowsUsername"]) ) return false;
			if( UploadHelper.IsNullOrEmpty( UploadHelper.AppSettings["GartaTra.AjaxUploader.WindowsPassword"]) ) return false;
			return true;
		}
	}

	public static IDisposable Impersonate() {
		string username = UploadHelper.AppSettings["GartaTra.AjaxUploader.WindowsUsername"];
		if( UploadHelper.IsNullOrEmpty(username) ) return null;
		string password = UploadHelper.AppSettings["GartaTra.AjaxUploader.WindowsPassword"];
		if( UploadHelper.IsNullOrEmpty(password) ) return null;
		// Callers must accept null; a using block does. If logon throws below, current stays null.
		if (current != null) return null;
			
		string domain = UploadHelper.AppSettings["GartaTra.AjaxUploader.WindowsDomain"];

		Impersonation mgr = new Impersonation();
		mgr.impctx = ImpersonationHandle.Create(username,password,domain);
		
		mgr.impctx.Impersonate();
		current = mgr;
		return mgr;
	}
}
