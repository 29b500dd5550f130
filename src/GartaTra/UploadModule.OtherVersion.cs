/*
 * Hooks the ASP.NET pipeline so that uploader posts are handled before any page code runs.
 * BeginRequestHandlerInternal resets the per-request fields and serves resource requests. It then prepares
 * stream interception for large posts and hands the request to ProcessUploadRequest, either at
 * once or at AcquireRequestState when sessions are allowed. ProcessUploadRequest dispatches on the
 * uploader parameters to chunk handlers, progress reports, stream uploads or a URL rewrite.
 * Progress passes from the uploading request to polling requests through an UploadStatus keyed by
 * StateKey: it sits in the static RequestStates table while a read is under way and in
 * HttpRuntime.Cache otherwise. Chunk errors are cached under an "UploaderError:" key for a later
 * request to fetch, and EndRequest disposes the providers and loader recorded during the request.
 */
namespace GartaTra
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.IO;
	using System.Text;
	using System.Web;
	using System.Web.Caching;
	using System.Web.SessionState;

	/// <summary>
	/// Quick upload httpmodule.
	/// </summary>
	public class UploadModule : IHttpModule
	{
        //
        // Config
        //
        static string s_RewritePath = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.RewritePath"];
        /// <summary>
        /// Only the exact value "Delay" moves the start of request handling from the asynchronous
        /// begin handler to the ordinary BeginRequest event; any other value, including a missing
        /// setting, leaves it in OnBeginRequest.
        /// </summary>
        static string s_BeginRequestEvent = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.BeginRequest"];
        /// <summary>
        /// Lowercased in Init, and a missing setting becomes "false", so later tests against "true"
        /// ignore case; when it is "true", ordinary uploads wait for AcquireRequestState so the
        /// session is available to them.
        /// </summary>
        static string s_AllowSession = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.AllowSession"];
        /// <summary>
        /// Only the exact string "True" makes IsMimeMultipart decline stream interception, and only
        /// when no temp encryption key is set.
        /// </summary>
        static string s_UseAspNetStream = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.UseAspNetStream"];
        /// <summary>
        /// These switches are read once per AppDomain and compared against "True" exactly, so
        /// "true" leaves them off; HideDirectory keeps the temp path out of missing-file messages,
        /// and ShowStackTrace adds stack traces to error text that is sent or cached.
        /// </summary>
        static string s_HideDirectory = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.HideDirectory"];
        static string s_ShowStackTrace = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.ShowStackTrace"];

        /// <summary>
        /// Runs once for each HttpApplication instance ASP.NET creates, so the static normalization
        /// can repeat; repeating it gives the same value because a lowercased string lowercases to
        /// itself. Both BeginRequest handlers are registered, and s_BeginRequestEvent decides which
        /// one starts processing.
        /// </summary>
        void IHttpModule.Init(HttpApplication context)
        {
            if (s_AllowSession == null)
            {
                s_AllowSession = "false";
            }
            else
            {
                s_AllowSession = s_AllowSession.ToLower();
            }

            context.AddOnBeginRequestAsync(new BeginEventHandler(this.OnBeginRequest), new EndEventHandler(this.OnBeginRequestComplete));
            // Session-enabled uploads are processed here after the session module has run;
            // failures reach Context_Error and per-request disposal happens in
            // OnEndRequest.
            context.AcquireRequestState += new EventHandler(this.Context_AcquireRequestState);
            context.BeginRequest += new EventHandler(BeginRequestHandler);
            context.EndRequest += new EventHandler(this.OnEndRequest);
            context.Error += new EventHandler(this.Context_Error);
        }

        void IHttpModule.Dispose() { }

        public static bool LimitSpeedForTest
        {
            get
            {
                return false;
            }
        }

        //
        // Helper Method
        //

        internal static string ValidateUploadId(HttpContext context)
        {
            // The id is accepted only when it is present and holds none of the characters that
            // could break the quoted JavaScript or HTML it is echoed into. Otherwise an alert
            // script is written straight into the response and a fixed placeholder is returned, so
            // callers such as WriteUploadError still emit their own script after the alert.
            string id  = UploaderUtilities.GetUploadParam(context, "_UploadID");
            if (id != null && id.IndexOfAny(new char[] { '<', '>', '\'', '"', '\\', '\r', '\n' }) == -1)
            {
                return id;
            }

            context.Response.Write("<script type='text/javascript'>");
            context.Response.Write("alert('Wrong _UploadID')");
            context.Response.Write("</script>");

            return "wronguploaderid";
        }

        internal static void ReportMissingFile(HttpContext context, UploaderProvider provider)
        {
            // Only DefaultUploaderProvider can report a temp directory, so any other provider gets
            // a generic message; HideDirectory set to "True" hides the path even for the default
            // provider.
            var fileProvider = provider as DefaultUploaderProvider;

            if (fileProvider == null)
            {
                WriteUploadError(context, "Unable to find the uploaded file from custom provider.", null);
            }
            else if (s_HideDirectory == "True")
            {
                WriteUploadError(context, "Unable to find the uploaded file in temp directory.", null);
            }
            else
            {
                WriteUploadError(context, "Unable to find the uploaded file in directory : " + fileProvider.GetTempDirectoryPath(), null);
            }

        }

        internal static void ReportException(HttpContext context, Exception ex, string filename)
        {
            // Three levels of detail: the message alone by default, message plus stack trace when
            // ShowStackTrace is "True", and the full exception text with inner exceptions when a
            // non-empty _UploaderDebugMode parameter is also sent. Debug mode alone changes
            // nothing.
            string msg = ex.Message;
            if (s_ShowStackTrace == "True")
            {
                msg = ex.Message + "\r\nStackTrace:\r\n" + ex.StackTrace;
                if (!UploaderUtilities.IsNullOrEmpty(UploaderUtilities.GetUploadParam(context, "_UploaderDebugMode")))
                {
                    msg = ex.ToString();
                }
            }

            WriteUploadError(context, msg, filename);
        }

        private static string ErrorText(Exception ex)
        {
            // Used for the texts cached under "UploaderError:" keys and written after "Error:";
            // unlike ReportException it ignores _UploaderDebugMode.
            if (s_ShowStackTrace == "True")
            {
                return ex.ToString();
            }
            return ex.Message;
        }

        internal static void WriteUploadError(HttpContext context, string message, string filename)
        {
            // The reply is a script for a hidden frame that calls CurrentUpload.UploadError on the
            // parent window only if that object exists. Every argument is placed inside single
            // quotes, so each goes through JSEncode; a rejected id gives the alert from
            // ValidateUploadId followed by this call with the placeholder id.
            string id = UploadModule.ValidateUploadId(context);

            context.Response.ContentType = "text/html";
            context.Response.Write("<script type='text/javascript'>");
            context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadError('" + UploaderUtilities.JSEncode(id) + "','" + UploaderUtilities.JSEncode(message) + "','" + UploaderUtilities.JSEncode(filename) + "')");
            context.Response.Write("</script>");
        }

        internal static void WriteUploadOK(HttpContext context, Guid guid, string filename)
        {
            string id = UploadModule.ValidateUploadId(context);

            context.Response.ContentType = "text/html";
            context.Response.Write("<script type='text/javascript'>");
            // The Guid is written without encoding because its string form holds only hex digits
            // and hyphens.
            context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadOK('" + UploaderUtilities.JSEncode(id) + "','" + guid.ToString() + "','" + UploaderUtilities.JSEncode(filename) + "')");
            context.Response.Write("</script>");
        }

        internal static void WriteNoFile(HttpContext context)
        {
            // Same frame protocol as WriteUploadError, reporting that the post carried no file.
            string id = UploadModule.ValidateUploadId(context);

            context.Response.ContentType = "text/html";
            context.Response.Write("<script type='text/javascript'>");
            context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadNoFile('" + UploaderUtilities.JSEncode(id) + "')");
            context.Response.Write("</script>");
        }

        internal static bool IsModuleRequest(HttpContext context)
        {
            // True only after BeginRequestHandlerInternal has run for this request, since that is where the
            // module stores itself in Items under its own type.
            return context.Items[typeof(UploadModule)] != null;
        }

        private static int s_temple = -1;
        public static int UploadModuleSkipKB
        {
            get
            {
                // The setting is parsed on first use and kept in s_temple for the AppDomain; -1
                // means not read yet, and no stored value can be negative. Example: "256" gives
                // 256, so requests under 262144 bytes are left to ASP.NET; "abc" makes int.Parse
                // throw and the catch keeps 100; "-5" becomes 100.
                if (s_temple != -1) return s_temple;
                ///
                /// The adaptive size of the file that we use the upload module.
                ///

                string s = UploaderUtilities.AppSettings["GartaTra.AjaxUploader.SkipKB"];
                int sizekb = 100;
                if (!UploaderUtilities.IsNullOrEmpty(s))
                {
                    try
                    {
                        sizekb = int.Parse(s);
                    }
                    catch { }
                    if (sizekb < 0) sizekb = 100;
                }

                s_temple = sizekb;
                return s_temple;
            }
        }

        //
        // Save uploaded files from http stream.
        //
        internal void ProcessUploadRequest(HttpContext context)
        {
            // Sorts an uploader POST into a chunk or addon upload, a progress poll, or a normal
            // frame upload. Only POSTs that carry UseUploadModule and a _Namespace of "GartaTra"
            // are handled; every other request returns at once and carries on through the
            // pipeline.
            if (context.Request.HttpMethod != "POST")
            {
                return;
            }

            ///
            /// Support "Dynamic" and "PostAll" flag from Control's UseUploadModule
            /// property @see GartaTra.Uploader.UseUploadModule
            ///
            string use = UploaderUtilities.GetUploadParam(context, "UseUploadModule");

            if (use == null)
            {
                // false
                return;
            }

            if (UploaderUtilities.GetUploadParam(context, "_Namespace") != "GartaTra")
            {
                //not GartaTra.Uploader request. 
                return;
            }


            // A zero-length body only ends the request here when it carries an NTLM Authorization
            // header; other empty bodies continue into the dispatch below.
            if (context.Request.ContentLength == 0)
            {
                ///
                /// The shitlook upload component under Vista xp sp2,  when user not login, will got a empty request body. And returns 401 Unauthorized.
                /// Before AuthorizationModule event, Module's Begin_OnExecuteRequest event occured. this means it can pass the _UploadID and other parameters,
                /// but can't pass down the 401 Unauthoriztion.
                /// 
                /// When the request has ZERO-content-length body, clear the _UploadID. and the function UploaderProvider.GetUploaderProvider will 
                /// find the provider by directory config.Then the function UploaderProvider.SaveFile() will show a "File upload error message".
                ///

                string authstring = context.Request.Headers["Authorization"];
                if (authstring != null && authstring.StartsWith("NTLM "))
                {
                    ///
                    /// The flash uploader under clasic mode do NOT support NTLM windows authentication.
                    /// User must login before upload files.
                    ///
                    context.Response.Write("Error:"+ UploaderUtilities.JSEncode("Unable upload data via Flash+NTLM"));
                    ResponseFinish(context);
                    return;
                }
            }
            ///
            /// Now we can hand the request.
            ///
            context.Response.Buffer = true;

            // Buffering keeps the output on the server until the request finishes, so
            // Context_Error can still clear it; the response is also excluded from browser
            // history.
            context.Response.Cache.SetAllowResponseInBrowserHistory(false);

            string addon = UploaderUtilities.GetUploadParam(context, "_Addon");
            if (!UploaderUtilities.IsNullOrEmpty(addon))
            {
                // self dispatcher.
                if (addon == "upload")
                {
                    // new Guid throws when _AddonGuid is missing or is not a Guid string, and that
                    // exception leaves this method. With GetUploaderError=1 the request only reads
                    // back the text a failed chunk stored under "UploaderError:" plus the Guid,
                    // and it gets 404 when no such entry exists.
                    Guid guid = new Guid(UploaderUtilities.GetUploadParam(context, "_AddonGuid"));
                    string e = (string)context.Cache["UploaderError:" + guid.ToString()];
                    if (UploaderUtilities.GetUploadParam(context, "GetUploaderError") == "1")
                    {
                        
                        if (e == null)
                        {
                            context.Response.StatusCode = 404;
                            context.Response.Write("Error Not Found");
                            ResponseFinish(context);
                        }
                        else
                        {
                            context.Response.ContentType = "text/plain";
                            context.Response.Write(e);
                            ResponseFinish(context);
                        }
                    }
                    else
                    {
                        // An upload addon post is saved straight from the request, and that method
                        // finishes the response itself.
                        this.HandleAddonUploadDirect(context);
                    }
                }
                if (addon == "xhttp")
                {
                    // An xhttp post carries a base64 chunk; HandleAddonUpload routes it to
                    // HandleAddonUploadXHTTP, which replies with "OK" or "Error:" text.
                    HandleAddonUpload(context);
                    ResponseFinish(context);
                }
                
                if (addon == "verify")
                {
                    // A verify post only has its URL rewritten, so the page itself answers it.
                    this.RewriteToIndexPage(context);
                }
                // Any non-empty _Addon stops here, even an unknown value, so addon posts never
                // reach the frame upload path below.
                return;
            }

            // A progress poll is answered from the shared UploadStatus and its response is
            // finished, so the polled page never runs.
            if (UploaderUtilities.GetUploadParam(context, "CheckUploadStatus") == "True")
            {
                WriteUploadStatus(context);
                return;
            }


            //
            // Normal upload, as dynamic or postall
            //
            // no handler
            context.Items["IsIFrameUploadRequest"] = true;
            // The IsIFrameUploadRequest flag tells Context_Error to answer failures with the frame
            // error script. Only "Dynamic" reads the body in this module; other UseUploadModule
            // values, such as "PostAll", leave the body to ASP.NET and only get the rewrite.
            if (use == "Dynamic")
            {
                this.ProcessStreamUpload(context);
            }

            // The rewrite also runs after a stream upload succeeds, so the page sees its own query
            // string without the uploader parameters.
            this.RewriteToIndexPage(context);

        }

        private void RewriteToIndexPage(HttpContext context)
        {
            // Removes the uploader parameters, which start at UseUploadModule=, from the URL
            // before the page handler runs. A RewritePath setting of "False" or "IIS7", in any
            // letter case, turns the rewrite off; a missing setting or any other value lets it
            // run.
            if (s_RewritePath != null)
            {
                if (string.Compare(s_RewritePath, "False", true) == 0)
                {
                    return;
                }
                if (string.Compare(s_RewritePath, "IIS7", true) == 0)
                {
                    return;
                }

            }


            // save query string hash table,then new queyr string can be any string.
            context.Items["GartaTra.AjaxUploader.QueryString"] = new NameValueCollection(context.Request.QueryString);

            // "PathAndQuery" takes the Uri form of the URL and any other value takes the raw URL
            // as sent; the collection saved just above keeps the original parameters readable
            // after the rewrite drops them.
            string rawUrl;
            if (string.Compare(s_RewritePath, "RawUrl", true) == 0)
            {
                rawUrl = context.Request.RawUrl;
            }
            else if (string.Compare(s_RewritePath, "PathAndQuery", true) == 0)
            {
                rawUrl = context.Request.Url.PathAndQuery;
            }
            else
            {
                rawUrl = context.Request.RawUrl;
            }
            
                
            // Worked example: "/app/page.aspx?id=5&UseUploadModule=Dynamic&_UploadID=x" splits
            // into the path "/app/page.aspx" and the query
            // "id=5&UseUploadModule=Dynamic&_UploadID=x"; below, everything from UseUploadModule=
            // on is cut and the trailing "&" trimmed, leaving "id=5".
            int splitIndex = rawUrl.IndexOf("?");

            if (splitIndex == -1)
            {
                // no need to rewrite, because the request path have no query string.
                return;
            }

            string reqPath = rawUrl.Substring(0, splitIndex);
            string queryString = rawUrl.Substring(splitIndex + 1);

            // remove httpUploader parameters.
            // *UseUploadModule.
            // *_UploadID=c5ebac73-d264-4b97-871a-b6d535a39056
            // *_Host
            // *_HostName
            // *_EffectContentType=False
            // *_RequestVerificationToken
            splitIndex = queryString.IndexOf("UseUploadModule=");
            // When UseUploadModule is not in the query string the URL is left as it is.
            if (splitIndex == -1)
            {
                return;
            }

            // Everything after UseUploadModule= is dropped as well, so only page parameters placed
            // before it survive.
            queryString = queryString.Substring(0, splitIndex);
            queryString = queryString.TrimEnd('?', '&');


            //
            //
            // try to remove session state segment.
            // http://host:port/(S(uf5zxj5zii31qh2mnmpz4x2m))/index.aspx => http://host:port/index.aspx
            //
            if (reqPath.IndexOf('(') != -1 && reqPath.IndexOf(')') != -1)
            {
                // Example: in "/app/(S(abc))/page.aspx", pos1 is 4 and pos2 is 11; joining "/app"
                // with the tail from pos2 + 2, "/page.aspx", gives "/app/page.aspx".
                int pos1 = reqPath.IndexOf("/(S(");
                int pos2 = reqPath.IndexOf("))/");
                if (pos1 != -1 && pos2 != -1)
                {
                    reqPath = reqPath.Substring(0, pos1) + reqPath.Substring(pos2 + 2);
                }
            }

            ///
            /// We can't rewrite a url as "http://host:port/dir/?param=value",
            /// RewritePath will throw a exception."The specified URL is not supported: 'http://host:port/dir/'."
            ///
            if (reqPath.Split('?')[0].EndsWith("/"))
            {
                return;
            }

            // Path info is null and the query string is the trimmed one; the rewrite changes only
            // what later modules and the handler see, not the address in the browser.
            context.RewritePath(reqPath, null, queryString);

        }

        public static bool HandleResource(HttpContext context)
        {
            // A false result means this is not a resource request, and BeginRequestHandlerInternal carries
            // on with upload handling; true means the response is complete. Any non-empty type
            // returns true, so an unknown type gets an empty reply.
            if (context.Request.HttpMethod != "GET")
            {
                return false;
            }
            string type = UploaderUtilities.GetUploadParam(context, "type");
            if (UploaderUtilities.IsNullOrEmpty(type))
            {
                return false;
            }

            context.Response.ClearHeaders();
            string ifmodifedsince = context.Request.Headers["If-Modified-Since"];
            if (!UploaderUtilities.IsNullOrEmpty(ifmodifedsince))
            {
                // Some browsers append "; length=..." to this header, so only the date part before
                // the semicolon is parsed.
                int p = ifmodifedsince.IndexOf(";");
                if (p != -1)
                {
                    ifmodifedsince = ifmodifedsince.Substring(0, p).Trim();
                }
            }
            if (!UploaderUtilities.IsNullOrEmpty(ifmodifedsince))
            {
                bool f = false;
                DateTime dt = DateTime.MinValue;
                try
                {
                    dt = DateTime.Parse(ifmodifedsince);
                    f = true;
                }
                catch
                {
                }
                if (f)
                {
                    // The resources are built into the assembly, so the assembly file time serves
                    // as their modification time. HTTP dates carry whole seconds, so a difference
                    // under one second in either direction counts as a match and a 304 is sent
                    // with no body; a date that fails to parse just serves the resource.
                    TimeSpan t = UploaderUtilities.AssemblyFileTime - dt;
                    if (t.TotalSeconds < 1 && t.TotalSeconds > -1)
                    {
                        context.Response.Status = "304 (Not Modified)";
                        return true;
                    }
                }
            }
            
            // Error Empty html. Some browser return 304 status.
            if (type == "emptyhtml")
            {
                // The blank page always gets a five-month Expires, while script and file resources
                // get it only when a _ver parameter is present. Each reply gets a fresh random
                // ETag, so in this code only If-Modified-Since can produce a 304.
                context.Response.ContentType = "text/html";
                context.Response.Cache.SetETag(Guid.NewGuid().ToString());
                context.Response.Cache.SetCacheability(HttpCacheability.Public);
                context.Response.Cache.SetLastModified(UploaderUtilities.AssemblyFileTime);
                context.Response.AddHeader("Expires", DateTime.Now.AddMonths(5).ToString("R"));
                context.Response.Write("<html><head><title>EMPTY</title></head><body></body></html>");
                return true;
            }
            if (type == "script")
            {
                context.Response.ContentType = "text/javascript";
                context.Response.Cache.SetETag(Guid.NewGuid().ToString());
                context.Response.Cache.SetCacheability(HttpCacheability.Public);
                context.Response.Cache.SetLastModified(UploaderUtilities.AssemblyFileTime);
                if (!UploaderUtilities.IsNullOrEmpty(context.Request.QueryString["_ver"]))
                {
                    context.Response.AddHeader("Expires", DateTime.Now.AddMonths(5).ToString("R"));
                }
                context.Response.Write(UploaderUtilities.GetScriptCode());
                return true;
            }

            if (type == "file")
            {
                string file = UploaderUtilities.GetUploadParam(context, "file");
                if (file == null)
                {
                    context.Response.Status = "404 (Not Found)";
                    return true;
                }
                // The name is lowercased, so the manifest resource name after
                // "GartaTra.Resources." must be lowercase to be found; the extension only picks
                // the Content-Type, and unknown extensions are sent as octet-stream.
                file = file.ToLower();
                if (file.ToLower().EndsWith(".gif"))
                {
                    context.Response.ContentType = "image/gif";
                }
                else if (file.ToLower().EndsWith(".png"))
                {
                    context.Response.ContentType = "image/png";
                }
                else if (file.ToLower().EndsWith(".swf"))
                {
                    context.Response.ContentType = "application/x-shockwave-flash";
                }
                else
                {
                    context.Response.ContentType = "application/octet-stream";
                }
                using (Stream stm = typeof(UploaderBase).Assembly.GetManifestResourceStream("GartaTra.Resources." + file))
                {
                    if (stm == null)
                    {
                        context.Response.Status = "404 (Not Found)";
                        return true;
                    }
                    // The whole resource is copied into one buffer sized from the stream length,
                    // and Content-Length is taken from that buffer.
                    byte[] buffer = new byte[stm.Length];
                    stm.Read(buffer, 0, buffer.Length);

                    context.Response.AddHeader("Content-Length", buffer.Length.ToString());
                    context.Response.AddHeader("UploaderResource", "4");
                    if (!UploaderUtilities.IsNullOrEmpty(context.Request.QueryString["_ver"]))
                    {
                        context.Response.Cache.SetExpires(DateTime.Now.AddMonths(5));
                    }
                    context.Response.Cache.SetETag(Guid.NewGuid().ToString());
                    context.Response.Cache.SetLastModified(UploaderUtilities.AssemblyFileTime);
                    context.Response.Cache.SetCacheability(HttpCacheability.Public);

                    context.Response.BinaryWrite(buffer);
                    
                    return true;
                }
            }
            return true;

        }


        private static string StateKey(HttpContext context)
        {
            // Builds the key that ties an upload to its progress polls: a poll matches only when
            // it targets the same file path, from the same client address and host name, with the
            // same _UploadID. Example: path "/up.aspx" and id "abc" give "UploadModule:/up.aspx:",
            // then the address, the host name and "abc", joined by colons.
            string filePath = context.Request.FilePath;
            string host = context.Request.UserHostAddress;
            string hostname = context.Request.UserHostName;
            string uploadID = UploaderUtilities.GetUploadParam(context, "_UploadID");
            return "UploadModule:" + filePath + ":" + host + ":" + hostname + ":" + uploadID;
        }

        /// <summary>
        /// Holds the UploadStatus of uploads whose body is being read right now, shared by requests
        /// on all threads; Synchronized locks each single call. An entry lives only from its
        /// registration in ProcessStreamUpload until that method's finally block.
        /// </summary>
        static Hashtable RequestStates = Hashtable.Synchronized(new Hashtable());

        internal void ProcessStreamUpload(HttpContext context)
        {
            // Reads the body of a "Dynamic" upload early and publishes progress under StateKey. It
            // relies on BeginRequestHandlerInternal having set state, and request as well when interception
            // was possible, for this same request.
            int len = context.Request.ContentLength;

            string key = StateKey(context);

            //
            // Check maxfilesize.
            //
            string maxs = UploaderUtilities.GetUploadParam(context, "_MaxSizeKB");
            // Example: a _MaxSizeKB of "500" allows 512000 bytes, so a 600000-byte body yields
            // "Error:TOOLARGE:600000". The status is cached before the reply, so a progress poll
            // also sees the error, and the body is not read here.
            if (!UploaderUtilities.IsNullOrEmpty(maxs) && len > int.Parse(maxs) * 1024)
            {
                string err = "Error:TOOLARGE:"+len;
                state.Error = err;
                // Every cache insert uses a 30-second sliding expiration and NotRemovable
                // priority, so a status stays until polls stop for 30 seconds and is not evicted
                // under memory pressure.
                HttpRuntime.Cache.Insert(key, state, null,
                    DateTime.MaxValue,
                    TimeSpan.FromSeconds(30),
                    CacheItemPriority.NotRemovable,
                    null);
                
                WriteUploadError(context, err, null);
                ResponseFinish(context);
                return;
            }

            // do not intercept small requests.
            if (len < UploadModuleSkipKB * 1024)
            {
                return;
            }

            //
            // store request state object in cache, so other thread can return progress infomation.
            //

            if (request == null)
            {
                // use orgin aspnet stream,can't intercept it. 
                HttpRuntime.Cache.Insert(key, state, null,
                                         DateTime.MaxValue,
                                         TimeSpan.FromSeconds(30),
                                         CacheItemPriority.NotRemovable,
                                         null);
                // Without an intercepted worker request ASP.NET reads the body itself; the status
                // is still cached, with Intercept left false, so polls get a record.
                return;
            }

            // intercept a new request
            state.Intercept = true;
            // when this remoting thread finished,the state will cause a exception.
            RequestStates[key] = state; 

            //
            // !!! IMPORTANT.
            // Delay notify FILE-UPLOADED event, let other thread to get ContentLength and Progess info.
            // !!!
            //
            
            try
            {
                // intercept InputStream "_input" field,RequestStreamReader will read from _input.
                StreamModeHelper.ChangeToStreamModeIfNeeded(request, context); 


                // But for the RequestStreamReader class, it is constructed upon readentitybody call. :(
                // So tnis a precondition. 
                if (!StreamModeHelper.IsStreamMode(request))
                {
                    // for readEntityBody called. 
                    Stream inputStream = context.Request.InputStream;
                    // When stream mode was not switched on, seeking InputStream to the end and
                    // back makes ASP.NET read the whole entity body now, so the body is in when
                    // Finish is set; the ToString result is discarded.
                    inputStream.Seek(0, SeekOrigin.End);
                    inputStream.Seek(0, SeekOrigin.Begin);
                    inputStream.ToString();// compiler warning clear.
                }
                state.Finish = true;
            }
            catch (Exception ex)
            {
                // The error goes into state for polls and to the frame as a script. The return
                // still runs the finally block, so the failed status is cached as well.
                state.Error = ex.Message;
                if (s_ShowStackTrace == "True")
                {
                    state.Error = ex.ToString();
                }
                ReportException(context, ex, null);
                ResponseFinish(context);
                return;
            }
            finally
            {

                // The cache entry is written before the RequestStates entry is removed, so a poll
                // that runs in between still finds the status in one of the two places.
                HttpRuntime.Cache.Insert(key, state, null,
                                             DateTime.MaxValue,
                                             TimeSpan.FromSeconds(30),
                                             CacheItemPriority.NotRemovable,
                                             null);
                RequestStates.Remove(key);
                //
                // Resume to readprecontentdata after we changed to stream mode.
                // when a request goto here, it is readEntityBody called and ChangeToStreamModeIfNeeded helper function
                // is execute to change inputs stream read from _input.(maybe _input is empty on the first time)
                // But the RequestStreamReader have not been construct, so we need call readprecontent method again. 
                //
                // When we read all data from _input stream,it will read from the original socket AUTOMATICALLY.
                // the Httpmodule chain will excutes normally.
                //
                if (!StreamModeHelper.IsStreamMode(request)) ResumeTillReadBody(context.Request, requeststate);

                
            }

        }

        internal static void WriteUploadStatus(HttpContext context)
        {
            // Answers a progress poll. The live RequestStates entry wins over the cached copy
            // because it belongs to a read still under way; with neither present the reply is
            // "JSON:null".
            string key = StateKey(context);

            //
            // Find request state object from cache.
            // For thread safe,we put temporially reference it in a hash table this thread's .ResumeTillReadBody() is completed.
            //
            UploadStatus state = (UploadStatus)RequestStates[key];
                
            if (state == null)
            {
                //
                // if state is null, then find from cache as default.
                //
                state = (UploadStatus)HttpRuntime.Cache[key];
                if (state == null)
                {
                    context.Response.Write("JSON:null");
                    ResponseFinish(context);
                    return;
                }
            }
            
            //
            // convert request progress object to json string and render.
            //
            context.Response.Write("JSON:{");
            context.Response.Write("ContentLength:");
            context.Response.Write(state.ContentLength);
            context.Response.Write(",");
            context.Response.Write("UploadedLength:");
            context.Response.Write(state.UploadedLength);
            context.Response.Write(",");
            context.Response.Write("Finish:");
            context.Response.Write(state.Finish ? "true" : "false");
            context.Response.Write(",");
            context.Response.Write("Disconnect:");
            context.Response.Write(state.Disconnect ? "true" : "false");

            context.Response.Write(",");
            context.Response.Write("Intercept:");
            context.Response.Write(state.Intercept ? "true" : "false");

            context.Response.Write(",");
            context.Response.Write("Error:");
            context.Response.Write(state.Error == null ? "null" : "'" + UploaderUtilities.JSEncode(state.Error) + "'");

            context.Response.Write(",");

            // useless field in abstract class, to make it call a blind request. avalid web cache.
            context.Response.Write("$:0"); 
            context.Response.Write("}");
            ResponseFinish(context);
        }
        

        //
        // Handle
        //
        public static bool HandleAddonUpload(HttpContext context)
        {
            // Routes addon requests by _Addon: "upload" to multipart chunk saving, "xhttp" to
            // base64 chunk saving, and GetUploaderError=1 to reading back a cached error. It
            // returns false when _Addon is empty or unknown, and new Guid throws when _AddonGuid
            // is missing or malformed.
            string addon = UploaderUtilities.GetUploadParam(context, "_Addon");
            if (UploaderUtilities.IsNullOrEmpty(addon))
            {
                return false;
            }
            Guid guid = new Guid(UploaderUtilities.GetUploadParam(context, "_AddonGuid"));

            if (UploaderUtilities.GetUploadParam(context, "GetUploaderError") == "1")
            {
                // The chunk handlers store these texts through the plain Cache indexer, which sets
                // no expiration, so an entry stays until the cache evicts it.
                string error = (string)context.Cache["UploaderError:"+guid.ToString()];
                if (error == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Write("Error Not Found");
                    ResponseFinish(context);
                }
                else
                {
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(error);
                    ResponseFinish(context);
                }
                return true;
            }

            //
            // Do Addon
            //
            if (addon == "upload")
            {
                return HandleAddonUploadForward(context, guid);
            }

            if (addon == "xhttp")
            {
                return HandleAddonUploadXHTTP(context, guid);
            }

            return false;
        }

        private static bool HandleAddonUploadXHTTP(HttpContext context, Guid guid)
        {

            try
            {
                // The body must be base64 text, read as ASCII; the byte offset comes from
                // _PartialStart and the name from _PartialFileName, both in the query string.
                // Offset 0 starts a new stored file and needs an unknown Guid; any other offset
                // appends to an existing file that is not yet persisted.
                Stream inputStream = context.Request.InputStream;
                // Seeking to 0 rereads the body from its start even if something earlier already
                // read InputStream.
                inputStream.Seek(0, SeekOrigin.Begin);
                string inputString;
                using (StreamReader reader = new StreamReader(inputStream,Encoding.ASCII))
                {
                    inputString = reader.ReadToEnd();
                }

                // Convert.FromBase64String throws on malformed text and int.Parse on a missing or
                // non-numeric offset; both are caught below and sent back as an "Error:" reply.
                byte[] input = Convert.FromBase64String(inputString);

                int partialStart = int.Parse(context.Request.QueryString["_PartialStart"]);
                string filename = context.Request.QueryString["_PartialFileName"];

                using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null, true))
                {
                    string filename2;
                    int totalLength;
                    bool isPersisted;
                    bool result = provider.GetInfo(guid, out filename2, out totalLength, out isPersisted);
                    
                    if (partialStart == 0)
                    {
                        if (result)
                        {

                            throw new Exception("Guid already exists!");
                        }
                        provider.Save(guid, UploaderUtilities.GetFileName(filename), new MemoryStream(input));
                    }
                    else
                    {
                        if (!result)
                        {
                            //File not exists!
                            throw new Exception("File not exists!");
                        }
                        
                        if (isPersisted)
                        {

                            //File is persisted?
                            throw new Exception("File is persisted?");
                        }
                        // trim,maybe reuploaded.
                        provider.TrimToLength(guid, partialStart);
                        // Trimming to the offset first makes a resent chunk replace its earlier
                        // copy rather than duplicate it. Example: 300 bytes are stored and the
                        // client resends the chunk that starts at 200; the file is cut to 200
                        // bytes and the chunk appended after it.
                        provider.AppendData(guid, UploaderUtilities.GetFileName(filename), new MemoryStream(input));

                    }
                }

            }
            catch (Exception ex)
            {
                // Failures here come back as plain text starting with "Error:"; unlike the
                // multipart path, they are not cached for GetUploaderError and not JSEncoded.
                context.Response.ContentType = "text/plain";
                if (s_ShowStackTrace == "True")
                {
                    context.Response.Write("Error:" + ex.ToString());
                }
                else
                {
                    context.Response.Write("Error:" + ex.Message);
                }
                ResponseFinish(context);
                return true;
            }

            context.Response.ContentType = "text/plain";
            context.Response.Write("OK");
            ResponseFinish(context);

            return true;
        }

        private static bool HandleAddonUploadForward(HttpContext context, Guid guid)
        {

            // A _GetAddonInfo of "size" returns the number of bytes stored so far for the Guid, or
            // 0 when the Guid is unknown, so a client can learn how much of a file the server
            // holds.
            if (UploaderUtilities.GetUploadParam(context, "_GetAddonInfo") == "size")
            {
                using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null, true))
                {
                    string filename;
                    int totalLength;
                    bool isPersisted;
                    bool result = provider.GetInfo(guid, out filename, out totalLength, out isPersisted);
                    if (!result)
                    {
                        totalLength = 0;
                    }
                    context.Response.Write(totalLength.ToString());
                }
                return true;
            }

            try
            {
                // Only the first posted file is used, and with a partial upload a
                // GartaTra.AjaxUploader.PartialSize header, when sent, must equal that file's
                // length exactly.
                RequestFileGuard.CheckAllowRequestFiles();
                HttpFileCollection files = context.Request.Files;

                if (files.Count == 0)
                {
                    throw new Exception("No Request Files! Content-Length:" + context.Request.ContentLength);
                }

                // The Partial header picks the step: none for a whole file and "Start" for a first
                // chunk, both needing a new Guid; "Part" and "Last" append to a stored file that
                // is not yet persisted and are handled the same here; any other value is an error.
                string partial = context.Request.Headers["GartaTra.AjaxUploader.Partial"];
                HttpPostedFile partialFile = files[0];
                if (!UploaderUtilities.IsNullOrEmpty(partial))
                {

                    string psize = context.Request.Headers["GartaTra.AjaxUploader.PartialSize"];
                    if (!UploaderUtilities.IsNullOrEmpty(psize))
                    {
                        int partsize = int.Parse(psize);

                        // EqualsLength

                        if (partialFile.ContentLength != partsize)
                        {
                            throw new Exception("Invalid partial size");
                        }
                    }
                }
                using (Stream stm = partialFile.InputStream)
                {
                    using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null, true))
                    {
                        string filename2;
                        int totalLength;
                        bool isPersisted;
                        bool result = provider.GetInfo(guid, out filename2, out totalLength, out isPersisted);

                        if (UploaderUtilities.IsNullOrEmpty(partial))
                        {
                            if (result)
                            {
                                // null means the guid is not exists, and this is a new Guid.
                                throw new Exception("X1 Guid Error!");
                            }
                            provider.Save(guid, UploaderUtilities.GetFileName(partialFile.FileName), stm);
                        }
                        else if (partial == "Start")
                        {
                            if (result)
                            {
                                // null means the guid is not exists, and this is a new Guid.
                                throw new Exception("Guid already exists!");
                            }
                            provider.Save(guid, UploaderUtilities.GetFileName(partialFile.FileName), stm);

                        }
                        else if (partial == "Part" || partial == "Last")
                        {
                            if (!result)
                            {
                                //File not exists!
                                throw new Exception("File not exists!");
                            }
                            if (isPersisted)
                            {
                                //File is persisted?
                                throw new Exception("File is persisted?");
                            }

                            provider.AppendData(guid, UploaderUtilities.GetFileName(partialFile.FileName), stm);

                        }
                        else
                        {
                            throw new Exception("Invalid _AddonPartial:" + partial);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // The error text is cached for a later GetUploaderError=1 request. Silverlight
                // clients, marked by their header, get the raw text and others get it JSEncoded;
                // this method does not finish the response, and HandleAddonUploadDirect does that
                // after it returns.
                context.Cache["UploaderError:" + guid.ToString()] = ErrorText(ex);
                if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
                {
                    context.Response.Write("Error:" + ErrorText(ex));
                }
                else
                {
                    context.Response.Write("Error:" + UploaderUtilities.JSEncode(ErrorText(ex)));
                }
                return true;
            }

            context.Response.Write("OK");
            return true;
        }

        private void HandleAddonUploadDirect(HttpContext context)
        {
            // Saves a single-shot upload addon post. Posts that IsMimeMultipart declines, such as
            // small bodies or partial chunks when no temp key is set, go through the ordinary
            // chunk path instead.
            if (!IsMimeMultipart(context))
            {
                HandleAddonUpload(context);
                ResponseFinish(context);
                return;
            }

            Guid guid = new Guid(UploaderUtilities.GetUploadParam(context, "_AddonGuid"));
            bool saved = false;
            try
            {
                using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null, true))
                {
                    string filename;
                    int totalLength;
                    bool isPersisted;
                    // A known Guid is refused, so a direct upload never overwrites a stored file.
                    if (provider.GetInfo(guid, out filename, out totalLength, out isPersisted))
                    {
                        throw new Exception("X2 Guid Error!");
                    }

                    // read the file straight from the intercepted request when the body is still unread.
                    if (request != null && !StreamModeHelper.IsReadEntityBodyCalled(request))
                    {
                        // When BeginRequestHandlerInternal intercepted the request and the body has not
                        // been read yet, RequestFileLoader reads it from the worker request and
                        // the provider saves from its temp file path; if LoadRequest returns
                        // false, saved stays false.
                        using (RequestFileLoader loader = new RequestFileLoader(context))
                        {
                            if (loader.LoadRequest(request))
                            {
                                provider.Save(guid, loader.FileName, loader.TempFilePath);
                                saved = true;
                            }
                        }
                    }

                    // Fallback for when interception was not available or the body was already
                    // read: ASP.NET parses the body and the first posted file is saved.
                    if (!saved)
                    {
                        RequestFileGuard.CheckAllowRequestFiles();
                        if (context.Request.Files.Count == 0)
                        {
                            throw new Exception("Error when read request data.");
                        }
                        HttpPostedFile postedFile = context.Request.Files[0];
                        using (Stream stm = postedFile.InputStream)
                        {
                            provider.Save(guid, UploaderUtilities.GetFileName(postedFile.FileName), stm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                context.Cache["UploaderError:" + guid.ToString()] = ErrorText(ex);
                // Setting ContentType throws once headers have been sent, so the attempt is
                // wrapped and the error text is written either way.
                try
                {
                    context.Response.ContentType = "text/plain";
                }
                catch
                {
                }
                if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
                {
                    context.Response.Write("Error:" + ErrorText(ex));
                }
                else
                {
                    context.Response.Write("Error:" + UploaderUtilities.JSEncode(ErrorText(ex)));
                }
                ResponseFinish(context);
                return;
            }

            context.Response.ContentType = "text/plain";
            context.Response.Write("OK");
            ResponseFinish(context);
        }

        // dispatcher for Begin_OnExecuteRequest event
        private void BeginRequestHandler(object source, EventArgs ea)
        {
            // The ordinary BeginRequest handler starts processing only when the BeginRequest
            // setting is "Delay", the reverse of the test in OnBeginRequest, so just one of
            // the two handlers starts each request.
            HttpContext context = ((HttpApplication)source).Context;
            if (s_BeginRequestEvent == "Delay")
            {
                this.BeginRequestHandlerInternal(context);
            }
        }

        private void BeginRequestHandlerInternal(HttpContext context)
        {
            //
            // Clear previous state and cache field.
            //
            ImpersonationScope.ClearCurrentState();

            // A module instance belongs to one HttpApplication, which ASP.NET reuses for later
            // requests, so each per-request field is reset here before use.
            this.requeststate = null;
            this.request = null;
            this.currentError = null;
            this.PartialFileStreams = null;
            this.state = new UploadStatus();

            // Storing the module in Items lets static helpers such as IsModuleRequest and
            // RegisterProvider find this instance for the current request.
            context.Items[typeof(UploadModule)] = this;

            bool isResource = false;
            // A resource request is finished here; when HandleResource declines, for example for a
            // POST or a missing type, the request falls through to upload handling.
            if (context.Request.FilePath.ToLower().EndsWith("GartaTra_Uploader_Resource.axd".ToLower()) && HandleResource(context))
            {
                ResponseFinish(context);
                isResource = true;
            }

            if (!isResource)
            {

                string use = UploaderUtilities.GetUploadParam(context, "UseUploadModule");
                string checkstatus = UploaderUtilities.GetUploadParam(context, "CheckUploadStatus");
                // Interception is set up only for uploads that are not status polls and that
                // IsMimeMultipart accepts; that decision rests on size, settings and parameters
                // rather than on the Content-Type.
                if (use != null && checkstatus != "True" && IsMimeMultipart(context))
                {
                    try
                    {
                        // state starts with the declared Content-Length and zero uploaded bytes,
                        // so a poll that arrives before any data is read reports 0 of the full
                        // size.
                        this.state.ContentLength = context.Request.ContentLength;
                        this.state.UploadedLength = 0;

                        IServiceProvider service = context; 
                        // The worker request is obtained through HttpContext as an
                        // IServiceProvider and passed, with state, to StreamModeHelper.New; the
                        // result stays in request for ProcessStreamUpload and
                        // HandleAddonUploadDirect.
                        this.requeststate =
                            (HttpWorkerRequest)service.GetService(typeof(HttpWorkerRequest)); //need non-private access

                        this.request = StreamModeHelper.New(requeststate, state);
                        
                        // The ToString results are discarded; only the access to Headers and
                        // ServerVariables counts, and it happens before ResumeTillReadBody.
                        string _ = context.Request.Headers.ToString();
                        _ = context.Request.ServerVariables.ToString();
                        ResumeTillReadBody(context.Request, request); 
                    }
                    catch (Exception ex)
                    {
                        // Any failure turns interception off for this request: request goes back
                        // to null, so later steps use the body as ASP.NET reads it, and the
                        // exception is kept in currentError.
                        this.request = null;
                        this.currentError = ex;
                    }

                }

                // Status polls are always processed here, before the session is acquired, and
                // other uploads run here unless AllowSession is "true", in which case
                // Context_AcquireRequestState runs them. The two conditions exclude each other, so
                // ProcessUploadRequest runs at most once per request.
                if (s_AllowSession != "true" || checkstatus == "True")
                {
                    // check upload status need access session object!
                    this.ProcessUploadRequest(context);
                }
            }
        }


        private void Context_AcquireRequestState(object source, EventArgs ea)
        {
            // Runs only when AllowSession is "true", after the session module, for every request
            // except status polls; ProcessUploadRequest itself returns early for requests that are
            // not uploader posts.
            if (s_AllowSession == "true")
            {
                HttpContext context = ((HttpApplication)source).Context;
                if (UploaderUtilities.GetUploadParam(context, "CheckUploadStatus") != "True")
                {
                    // check upload status need access session object!
                    this.ProcessUploadRequest(context);
                }
            }
        }

        static void ResumeTillReadBody(HttpRequest request, HttpWorkerRequest requeststate)
        {

            // !!!
            // Can't invoke the Request.SaveAs method. The SaveAs method use BinaryRead.
            // readEntityBody do not caused a simple Inputstream read.
            // It cause a _InputSteam PrepareReader invoke.
            // FILE-UPLOADED event will be throw by the Asp.NET framework, when this HttModule's BeginRequest(IIS Pipeline event) processed.
            // !!!

            // The ASP.NET ASP.NET RequestRouting module EXEcute a readEntityBody invoked in the IIS7 pipe line EVENT -> AllExceptHandle.
            // and when we trying to read the Content-Type from the HttpRequest object, it will invoked another readEntityBody again.
        }

        //
        // Response End. Try to sending the current response to client without raise EndResponse.
        //
        private static void ResponseFinish(HttpContext context)
        {
            
            try
            {
                // CompleteRequest skips the remaining pipeline events and goes on to EndRequest,
                // so the page handler does not run and no ThreadAbortException is raised;
                // Response.End, which does raise one, is only the fallback.
                context.ApplicationInstance.CompleteRequest();
            }
            catch (Exception)
            {
                // ASP.NET exception.
                context.Response.End();
            }
            
            
        }

        private void Context_Error(object source, EventArgs ea)
        {
            HttpContext context = ((HttpApplication)source).Context;


            Exception ex = context.Error;
            // Unwraps nested HttpExceptions down to the first inner exception that is not an
            // HttpException, and keeps an HttpException that has no inner one. Example: an
            // HttpException wrapping an HttpException wrapping an IOException gives the
            // IOException.
            for (; ex is HttpException; ex = ex.InnerException)
            {
                if (ex.InnerException == null)
                {
                    break;
                }
            }
            // Frame uploads flagged in ProcessUploadRequest get the error as a parent-window
            // script instead of an error page; Clear and Flush are each wrapped because they throw
            // once the response can no longer be changed or sent.
            if (true.Equals(context.Items["IsIFrameUploadRequest"]))
            {
                try
                {
                    context.Response.Clear();
                }
                catch { 
                }
                //
                // It's Cute Uploader form data.
                //
                ReportException(context, ex, null);

                try
                {
                    context.Response.Flush();
                }
                catch
                {
                }
                
                context.ApplicationInstance.CompleteRequest();
                context.Response.End();
            }
            else {
                // A Silverlight client, marked by its header, gets status 200 with plain "Error:"
                // text in place of the error page, and the text is also cached under the addon
                // Guid for GetUploaderError.
                if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
                {
                    Guid guid = new Guid(UploaderUtilities.GetUploadParam(context, "_AddonGuid"));
                    context.Cache["UploaderError:" + guid.ToString()] = ErrorText(ex);

                    try
                    {
                        context.Response.Clear();
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "text/plain";
                    }
                    catch (Exception ex2)
                    {
                        ex2.ToString();
                    }
                    context.Response.Write("Error:"+ErrorText(ex));

                    try
                    {
                        context.Response.Flush();
                    }
                    catch
                    {
                    }
                    
                    context.ApplicationInstance.CompleteRequest();
                    context.Response.End();
                }            
            }

            // The RequestFileLoader stored in Items for this request is disposed on the error path
            // too.
            RequestFileLoader loader = (RequestFileLoader)context.Items[typeof(RequestFileLoader)];
            if (loader != null)
            {
                loader.Dispose();
            }
        }

        private bool IsMimeMultipart(HttpContext context)
        {
            // Decides whether a post is read through stream interception; it does not check
            // whether the Content-Type is multipart. With no temp encryption key, bodies under
            // 204800 bytes, UseAspNetStream "True", enabled tracing and partial chunks all return
            // false, while a key skips these checks. Size-info, verify and xhttp requests always
            // return false. Example: a 150 KB post with no key returns false.
            if (!RequestFileGuard.HasTempEncryptKey)
            {
                if (context.Request.ContentLength < 200 * 1024)
                {
                    ///
                    /// The normal image/pdf file(for a restricted small upload control) is lesser then 200k bytes
                    /// So use the ASP.NET uploader Memory model is better.
                    /// When we can also handle the MIME SPLIT at the server stream mode.
                    /// 
                    return false;
                }

                if (s_UseAspNetStream == "True")
                {
                    ///
                    /// Use ASP.NET builtin stream.
                    ///
                    return false;
                }
                if (context.Trace.IsEnabled)
                {
                    ///
                    /// Use ASP.NET builtin stream.
                    ///
                    return false;
                }

                if (!UploaderUtilities.IsNullOrEmpty(context.Request.Headers["GartaTra.AjaxUploader.Partial"]))
                {
                    return false;
                }
            }

            if (UploaderUtilities.GetUploadParam(context, "_GetAddonInfo") == "size")
            {
                ///
                /// 2. Vista sp1 IE7 FLASH UPLOADER can't get the file length.
                /// 
                return false;
            }

            string _addon = UploaderUtilities.GetUploadParam(context, "_Addon");
            if (_addon == "verify" || _addon == "xhttp")
            {
                return false;
            }

            return true;
        }

        // dispatcher for Begin_OnExecuteRequest  event
        private IAsyncResult OnBeginRequest(object source, EventArgs args, AsyncCallback callback, object data)
        {
            // An asynchronous BeginRequest handler that completes synchronously: the work runs
            // inline, and a completed result is passed to the callback before it is returned. It
            // starts processing unless the BeginRequest setting is "Delay".
            IAsyncResult ret;

            if (s_BeginRequestEvent != "Delay")
            {
                HttpContext context = ((HttpApplication)source).Context;
                this.BeginRequestHandlerInternal(context);
            }

            ret = new CompletedAsyncResult(data);

            if (callback != null)
            {
                callback(ret);
            }

            return ret;
        }

        /// <summary>
        /// AddOnBeginRequestAsync requires an end handler; no work is pending here because the
        /// begin handler always completes synchronously.
        /// </summary>
        private void OnBeginRequestComplete(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Per-request fields, reset in BeginRequestHandlerInternal. currentError keeps the error that
        /// turned interception off, and state is the UploadStatus shared with progress polls.
        /// requeststate is the request's HttpWorkerRequest, and request is the value from
        /// StreamModeHelper.New, or null when there is no interception.
        /// </summary>
        Exception currentError;
        UploadStatus state;
        HttpWorkerRequest requeststate;
        HttpWorkerRequest request;

        internal static void RegisterProvider(HttpContext context, UploaderProvider  fs)
        {
            // Records a provider with the module serving the current request, so
            // OnEndRequest disposes it; when the module is not in Items nothing is
            // recorded.
            UploadModule um =  (UploadModule) context.Items[typeof (UploadModule)];
            if (um != null)
            {
                if (um.PartialFileStreams == null)
                {
                    um.PartialFileStreams = new ArrayList();
                }
                um.PartialFileStreams.Add(fs);
            }
        }
        /// <summary>
        /// Created on first use by RegisterProvider; null means no provider was registered.
        /// </summary>
        private ArrayList PartialFileStreams;
        private void OnEndRequest(object sender, EventArgs e)
        {
            // Disposes each registered provider that is not already disposed, then the request's
            // RequestFileLoader. The finally block calls ImpersonationScope.ClearCurrentState even
            // if a disposal throws, matching the call at the start of BeginRequestHandlerInternal.
            try
            {
                HttpContext context = ((HttpApplication) sender).Context;
                if (this.PartialFileStreams != null)
                {
                    foreach (UploaderProvider stm in this.PartialFileStreams)
                    {
                        if (!stm.IsDisposed)
                        {
                            stm.Dispose();
                        }
                    }
                }

                RequestFileLoader myreq = (RequestFileLoader) context.Items[typeof(RequestFileLoader)];
                if (myreq != null)
                {
                    myreq.Dispose();
                }
            }
            finally
            {
                ImpersonationScope.ClearCurrentState();
            }
        }
    }

   
}


/// <summary>
/// Progress record for one upload: the request that reads the body writes it, and polls read it
/// through RequestStates or HttpRuntime.Cache; WriteUploadStatus renders every field except Start.
/// </summary>
internal class UploadStatus
{
    public int ContentLength;
    public int UploadedLength;
    public bool Finish = false;
    public bool Disconnect;
    public bool Intercept;
    public string Error;
    /// <summary>
    /// Set when the record is created, which BeginRequestHandlerInternal does at the start of each request.
    /// </summary>
    public System.DateTime Start = System.DateTime.Now;
}
