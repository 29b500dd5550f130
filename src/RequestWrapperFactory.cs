/*
 * Static helpers for wrapping a worker request and asking about it; every method except New casts
 * its argument to StreamingWorkerRequest, so it needs a request that New returned.
 */
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;

#region RequestWrapperFactory
class RequestWrapperFactory
{
    public static HttpWorkerRequest New(HttpWorkerRequest wr, UploadStatus us)
    {
        // The given status receives the byte count of every body read made through the wrapper.
        return new StreamingWorkerRequest(wr, us);
    }

    public static void ChangeToStreamModeIfNeeded(HttpWorkerRequest wr, HttpContext context)
    {
        ((StreamingWorkerRequest)wr).ChangeToStreamModeIfNeeded(context);
    }


    public static bool IsStreamMode(HttpWorkerRequest wr)
    {
        return ((StreamingWorkerRequest)wr).IsStreamMode;
    }
    public static bool IsReadEntityBodyCalled(HttpWorkerRequest wr)
    {
        return ((StreamingWorkerRequest)wr).IsReadEntityBodyCalled;
    }

}
#endregion RequestWrapperFactory
