/*
 * Holds the progress of one upload in public mutable fields; StreamingWorkerRequest adds each
 * read's byte count to UploadedLength.
 */
using System;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;

class UploadStatus
{
    public int ContentLength;
    public int UploadedLength;
    public bool Finish;
    public bool Disconnect;
    public bool Intercept;
    public string Error;
    /// <summary>
    /// Set when the object is created, so it marks when tracking began.
    /// </summary>
    public DateTime Start = DateTime.Now;
}
