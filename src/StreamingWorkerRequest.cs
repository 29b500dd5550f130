/*
 * Wraps the server's worker request so that body reads are counted into an UploadStatus,
 * optionally throttled to a configured rate, and optionally replaced by a TempFileUploader that
 * has already written the body to disk. ChangeToStreamModeIfNeeded must run before anything else
 * reads the body. When TempFileUploader.LoadRequest succeeds, it has read the body through this
 * same wrapper, so those reads were counted and throttled; afterwards ReadEntityBody returns 0 and
 * GetPreloadedEntityBody returns null. WorkerRequestWrapper forwards every other member to the
 * inner request.
 */
using System;
using System.Threading;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;

class StreamingWorkerRequest : WorkerRequestWrapper
{                     
    /// <summary>
    /// Set only in the constructor, so the throttle averages over the whole time since the wrapper
    /// was created, not per read.
    /// </summary>
    DateTime _lastReadTime;

    UploadStatus _status;

    /// <summary>
    /// Speed limit in KB per second; it stays 0, meaning no throttling, when the setting is missing
    /// or not a number.
    /// </summary>
    int _readSpeedKB;
    TempFileUploader _streamRequest;

    /// <summary>
    /// Set on the first ReadEntityBody call, including the reads that TempFileUploader makes while
    /// loading.
    /// </summary>
    bool m_ReadEntityBodyCalled;

    
    /// <summary>
    /// Static initializer, so the setting is read once when the class is first used, not for each
    /// request.
    /// </summary>
    static string _uploadSpeedKB = UploadHelper.AppSettings["GartaTra.AjaxUploader.UploadSpeedKB"];

    
    public StreamingWorkerRequest(HttpWorkerRequest wr, UploadStatus status)
        : base(wr)
    {
        _lastReadTime = DateTime.Now;           
        _status = status;

        byte[] preloadedEntityBody = wr.GetPreloadedEntityBody();
        if (preloadedEntityBody != null)
        {
            // Preloaded bytes never pass through ReadEntityBody, so they are counted as uploaded
            // here.
            status.UploadedLength = preloadedEntityBody.Length;
        }

        if (!UploadHelper.IsNullOrEmpty(_uploadSpeedKB))//限速
        {
            try
            {
                // An invalid number is swallowed and leaves _readSpeedKB at 0.
                _readSpeedKB = int.Parse(_uploadSpeedKB);
            }
            catch
            { 
            }
        }            
    }

    public void ChangeToStreamModeIfNeeded(HttpContext context)
    {
        // Once any part of the body has been read, it cannot be handed to a temp file, so the
        // request stays in normal mode.
        if (this.IsReadEntityBodyCalled)
        {
            return;
        }

        // LoadRequest receives this wrapper, so its reads come back into ReadEntityBody below
        // while _streamRequest is still null and are therefore counted and throttled.
        TempFileUploader postedFile = new TempFileUploader(context);
        if (!postedFile.LoadRequest(this))
            return;

        // Stored under its own Type key so that later code in the same request can find the temp
        // file; setting _streamRequest switches this wrapper into stream mode.
        context.Items[typeof(TempFileUploader)] = postedFile;
        this._streamRequest = postedFile;
    }

    public bool IsStreamMode
    {
        get
        {
            return this._streamRequest != null;
        }
    }

    public override byte[] GetPreloadedEntityBody()
    {
        if (this._streamRequest != null)
        {
            // In stream mode this returns null, so callers find no preloaded bytes.
            return this._streamRequest.GetPreloadedEntityBody();
        }
        else
        {
            return base.GetPreloadedEntityBody();
        }

    }
    public override string ToString()
    {
        return "Wrapped,IsStreamMode:" + IsStreamMode;
    }

    public bool IsReadEntityBodyCalled
    {
        get
        {
            return this.m_ReadEntityBodyCalled;
        }
    }
    //数据流处理
    public override int ReadEntityBody(byte[] buffer, int size)
    {
        // Marked before the branch so that reads during LoadRequest also count and block a later
        // switch to stream mode.
        this.m_ReadEntityBodyCalled = true;

        if (this._streamRequest != null)
        {                
            // In stream mode TempFileUploader.ReadEntityBody returns 0, which tells the caller the
            // body has ended.
            return _streamRequest.ReadEntityBody(buffer, size);
        }


         int readsize = InnerRequest.ReadEntityBody(buffer, size);                
         _status.UploadedLength += readsize;

         // The loop blocks this read until the average rate since creation falls to the limit.
         if (_readSpeedKB > 0)//限速
         {
             while (true)
             {
                 TimeSpan elapsed = DateTime.Now - _lastReadTime;

                 if (elapsed.TotalSeconds > 0)
                 {
                     // Average bytes per second compared with the limit times 1000; e.g. a limit
                     // of 100 allows 100000 B/s, so 300000 bytes after 2 s (150000 B/s) keeps
                     // sleeping in 10 ms steps until about 3 s have passed.
                     double readSpeed = (_status.UploadedLength) / elapsed.TotalSeconds;
                     double maxSpeed = _readSpeedKB * 1000;

                     if (readSpeed > maxSpeed)
                         Thread.Sleep(10);
                     else
                         break;
                 }
                 else
                 {
                     // When no time has elapsed, reads go on while the total is at most the limit
                     // times 1024 bytes; past that the loop sleeps a second and checks again.
                     if (_status.UploadedLength <= _readSpeedKB * 1024)
                         break;                        
                     
                     Thread.Sleep(1000);
                 }
             }

         }
         return readsize;


    }

}
    #region WorkerRequestWrapper
/// <summary>
/// Base wrapper that forwards each member to InnerRequest; subclasses override only what they need
/// to change.
/// </summary>
class WorkerRequestWrapper: HttpWorkerRequest
{
    /// <summary>
    /// Protected so subclasses can read from the inner request directly and bypass their own
    /// overrides.
    /// </summary>
    protected HttpWorkerRequest InnerRequest;

    public WorkerRequestWrapper(HttpWorkerRequest wr)
    {
        InnerRequest = wr;
    }
    public override int ReadEntityBody(byte[] buffer, int size)
    {
         return InnerRequest.ReadEntityBody(buffer, size);
    }

    // The rest are simply passed through
    public override string GetAppPath() { return InnerRequest.GetAppPath(); }
    public override void CloseConnection() { InnerRequest.CloseConnection(); }
    public override string GetAppPathTranslated() { return InnerRequest.GetAppPathTranslated(); }
    public override string GetAppPoolID() { return InnerRequest.GetAppPoolID(); }
    public override long GetBytesRead() { return InnerRequest.GetBytesRead(); }
    public override byte[] GetClientCertificate() { return InnerRequest.GetClientCertificate(); }
    public override byte[] GetClientCertificateBinaryIssuer() { return InnerRequest.GetClientCertificateBinaryIssuer(); }
    public override int GetClientCertificateEncoding() { return InnerRequest.GetClientCertificateEncoding(); }
    public override byte[] GetClientCertificatePublicKey() { return InnerRequest.GetClientCertificatePublicKey(); }
    public override DateTime GetClientCertificateValidFrom() { return InnerRequest.GetClientCertificateValidFrom(); }
    public override DateTime GetClientCertificateValidUntil() { return InnerRequest.GetClientCertificateValidUntil(); }
    public override long GetConnectionID() { return InnerRequest.GetConnectionID(); }
    public override string GetFilePath() { return InnerRequest.GetFilePath(); }
    public override string GetFilePathTranslated() { return InnerRequest.GetFilePathTranslated(); }
    public override string GetKnownRequestHeader(int index) { return InnerRequest.GetKnownRequestHeader(index); }
    public override string GetPathInfo() { return InnerRequest.GetPathInfo(); }
    public override byte[] GetPreloadedEntityBody() { return InnerRequest.GetPreloadedEntityBody(); }
    public override string GetProtocol() { return InnerRequest.GetProtocol(); }
    public override byte[] GetQueryStringRawBytes() { return InnerRequest.GetQueryStringRawBytes(); }
    public override string GetRemoteName() { return InnerRequest.GetRemoteName(); }
    public override int GetRequestReason() { return InnerRequest.GetRequestReason(); }
    public override string GetServerName() { return InnerRequest.GetServerName(); }
    public override string GetServerVariable(string name) { return InnerRequest.GetServerVariable(name); }
    public override string GetUnknownRequestHeader(string name) { return InnerRequest.GetUnknownRequestHeader(name); }
    public override string[][] GetUnknownRequestHeaders() { return InnerRequest.GetUnknownRequestHeaders(); }
    public override long GetUrlContextID() { return InnerRequest.GetUrlContextID(); }
    public override IntPtr GetUserToken() { return InnerRequest.GetUserToken(); }
    public override IntPtr GetVirtualPathToken() { return InnerRequest.GetVirtualPathToken(); }
    public override bool HeadersSent() { return InnerRequest.HeadersSent(); }
    public override bool IsClientConnected() { return InnerRequest.IsClientConnected(); }
    public override bool IsEntireEntityBodyIsPreloaded() { return InnerRequest.IsEntireEntityBodyIsPreloaded(); }
    public override bool IsSecure() { return InnerRequest.IsSecure(); }
    public override string MachineConfigPath { get { return InnerRequest.MachineConfigPath; } }
    public override string MachineInstallDirectory { get { return InnerRequest.MachineInstallDirectory; } }
    public override string MapPath(string virtualPath) { return InnerRequest.MapPath(virtualPath); }
    public override void SendCalculatedContentLength(int contentLength) { InnerRequest.SendCalculatedContentLength(contentLength); }
    public override void SendResponseFromMemory(IntPtr data, int length) { InnerRequest.SendResponseFromMemory(data, length); }
    public override void SetEndOfSendNotification(HttpWorkerRequest.EndOfSendNotification callback, Object extraData) { InnerRequest.SetEndOfSendNotification(callback, extraData); }
    public override string GetUriPath() { return InnerRequest.GetUriPath(); }
    public override string GetQueryString() { return InnerRequest.GetQueryString(); }
    public override string GetRawUrl() { return InnerRequest.GetRawUrl(); }
    public override string GetHttpVerbName() { return InnerRequest.GetHttpVerbName(); }
    public override string GetHttpVersion() { return InnerRequest.GetHttpVersion(); }
    public override string GetRemoteAddress() { return InnerRequest.GetRemoteAddress(); }
    public override int GetRemotePort() { return InnerRequest.GetRemotePort(); }
    public override string GetLocalAddress() { return InnerRequest.GetLocalAddress(); }
    public override int GetLocalPort() { return InnerRequest.GetLocalPort(); }
    public override void SendStatus(int statusCode, string statusDescription) { InnerRequest.SendStatus(statusCode, statusDescription); }

    public override void SendKnownResponseHeader(int index, string value) { InnerRequest.SendKnownResponseHeader(index, value); }
    public override void SendUnknownResponseHeader(string name, string value) { InnerRequest.SendUnknownResponseHeader(name, value); }

    public override void SendResponseFromMemory(byte[] data, int length) { InnerRequest.SendResponseFromMemory(data, length); }
    public override void SendResponseFromFile(string filename, long offset, long length) { InnerRequest.SendResponseFromFile(filename, offset, length); }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length) { InnerRequest.SendResponseFromFile(handle, offset, length); }

    public override void FlushResponse(bool finalFlush) { InnerRequest.FlushResponse(finalFlush); }

    public override void EndOfRequest() { InnerRequest.EndOfRequest(); }
}

#endregion
