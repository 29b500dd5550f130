using System;
using System.Threading;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;


#region CompletedAsyncResult
// This IAsyncResult immediately (without any async job) indicates the caller to BeginX that
// it's the time to do the actual work. That Completed Synchronously. (In BeginX)
class CompletedAsyncResult : IAsyncResult
{
    public object _state;
    ManualResetEvent _manualResetEvent;

    public CompletedAsyncResult(object state)
    {
        this._state = state;
    }

    public object AsyncState
    {
        get
        {
            return this._state;
        }
    }

    public bool CompletedSynchronously
    {
        get
        {
            return true;
        }
    }

    public bool IsCompleted
    {
        get
        {
            return true;
        }
    }

    public WaitHandle AsyncWaitHandle 
    {
        get
        {
            lock (this)
            {
                if (this._manualResetEvent == null)
                {
                    this._manualResetEvent = new ManualResetEvent(true);
                }
                return this._manualResetEvent;
            }
        }
    }
}
#endregion CompletedAsyncResult
