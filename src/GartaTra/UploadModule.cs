using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using GartaTra;
using System.Reflection;
using System.Web.Management;
using System.Runtime.InteropServices;

namespace GartaTra
{
	/// <summary>
	/// Background handler for AjaxUploader
	/// </summary>
	public class UploadModule : IHttpModule
	{
		/// <summary>
		/// initialize the module
		/// <example>
		/// &lt;configuration&gt;
		///		&lt;system.web&gt;
		///			&lt;httpModules&gt;
		///				&lt;add name="UploadModule" type="GartaTra.UploadModule" /&gt;
		///			&lt;httpModules&gt;
		///		&lt;/system.web&gt;
		/// &lt;/configuration&gt;
		/// </example>
		/// </summary>
		/// <param name="context"></param>
		void IHttpModule.Init(HttpApplication context)
		{
			if (stAllowSession == null)
			{
				stAllowSession = "false";
			}
			else
			{
				stAllowSession = stAllowSession.ToLower();
			}
			context.AddOnBeginRequestAsync(this.OnBeginRequest, this.OnBeginRequestComplete);
			context.BeginRequest += this.BeginRequestHandler;
			context.AcquireRequestState += this.OnAcquireRequestState;
			context.EndRequest += this.OnEndRequest;
			context.Error += this.OnError;
		}

		void IHttpModule.Dispose()
		{
		}

		static string stBeginRequest = UploadHelper.AppSettings["GartaTra.AjaxUploader.BeginRequest"];
		static string stAllowSession = UploadHelper.AppSettings["GartaTra.AjaxUploader.AllowSession"];
		static string stUseAspNetStream = UploadHelper.AppSettings["GartaTra.AjaxUploader.UseAspNetStream"];
		static string stHideDirectory = UploadHelper.AppSettings["GartaTra.AjaxUploader.HideDirectory"];
		static string stShowStackTrace = UploadHelper.AppSettings["GartaTra.AjaxUploader.ShowStackTrace"];

		private UploadStatus currentStreamState;
		private HttpWorkerRequest currentWorkerRequest;
		private HttpWorkerRequest currentStreamWaitingRequest;
		private Exception currentError;
		private System.Collections.ArrayList currentUploaders;

		static int uploadModuleSkipKB = -1;
		static Hashtable streamStates = Hashtable.Synchronized(new Hashtable());

		public static bool LimitSpeedForTest
		{
			get
			{
				return false;
			}
		}

		internal static string GetUploadId(HttpContext context)
		{
			string s = UploadHelper.GetUploadParam(context, "_UploadID");
			if (s != null)
			{
				bool valid = true;
				foreach (char ch in s)
				{
					if (ch == '<' || ch == '>' || ch == '\'' || ch == '"' || ch == '\\' || ch == '\r' || ch == '\n')
					{
						valid = false;
						break;
					}
				}
				if (valid)
				{
					return s;
				}
			}

			context.Response.Write("<script type='text/javascript'>");
			context.Response.Write("alert('Wrong _UploadID')");
			context.Response.Write("</script>");
			return "wronguploaderid";
		}

		internal static void ReportMissingFile(HttpContext context,UploaderProvider provider)
		{
			DefaultUploaderProvider diskProvider = provider as DefaultUploaderProvider;
			if (diskProvider == null)
			{
				ReportError(context, "Unable to find the uploaded file from custom provider.",null);
				return;
			}
			if (stHideDirectory == "True")
			{
				ReportError(context,"Unable to find the uploaded file in temp directory.",null);
				return;
			}
			ReportError(context, "Unable to find the uploaded file in directory : " + diskProvider.ResolveTempDirectory(), null);
		}

		internal static void ReportException(HttpContext context,Exception exp,string fileLengthForAddon)
		{
			string s = exp.Message;
			if (stShowStackTrace == "True" && !UploadHelper.IsNullOrEmpty(UploadHelper.GetUploadParam(context, "_UploaderDebugMode")))
			{
				s = exp.ToString();
			}
			else if (stShowStackTrace == "True")
			{
				s = exp.Message + "\r\nStackTrace:\r\n" + exp.StackTrace;
			}
			ReportError(context, s, fileLengthForAddon);
		}

		internal static void ReportError(HttpContext context, string error,string fileLengthForAddon)
		{
			string id = GetUploadId(context);
			context.Response.ContentType = "text/html";
			context.Response.Write("<script type='text/javascript'>");
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadError('" + UploadHelper.JSEncode(id) + "','" + UploadHelper.JSEncode(error) + "','" + UploadHelper.JSEncode(fileLengthForAddon) + "')");
			context.Response.Write("</script>");
		}

		internal static void ReportSuccess(HttpContext context, Guid resultGuid, string fileLengthForAddon)
		{
			string id = GetUploadId(context);
			context.Response.ContentType = "text/html";
			context.Response.Write("<script type='text/javascript'>");
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadOK('" + UploadHelper.JSEncode(id) + "','" + resultGuid.ToString() + "','" + UploadHelper.JSEncode(fileLengthForAddon) + "')");
			context.Response.Write("</script>");
		}

		internal static void ReportNoFile(HttpContext context)
		{
			string id = GetUploadId(context);
			context.Response.ContentType = "text/html";
			context.Response.Write("<script type='text/javascript'>");
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadNoFile('" + UploadHelper.JSEncode(id) + "')");
			context.Response.Write("</script>");
		}

		internal static bool IsModuleRequest(HttpContext context)
		{
			return context.Items[typeof(UploadModule)] != null;
		}

		public static int UploadModuleSkipKB
		{
			get
			{
				if (uploadModuleSkipKB != -1)
				{
					return uploadModuleSkipKB;
				}
				string s = UploadHelper.AppSettings["GartaTra.AjaxUploader.SkipKB"];
				int i = 100;
				if (!UploadHelper.IsNullOrEmpty(s))
				{
					try
					{
						i = int.Parse(s);
					}
					catch
					{
					}
					if (i < 0)
					{
						i = 100;
					}
				}
				uploadModuleSkipKB = i;
				return uploadModuleSkipKB;
			}
		}

		internal void ProcessRequest(HttpContext context)
		{
			if (context.Request.HttpMethod != "POST")
			{
				return;
			}
			string useUploadModule = UploadHelper.GetUploadParam(context, "UseUploadModule");
			if (useUploadModule == null)
			{
				return;
			}
			if (UploadHelper.GetUploadParam(context, "_Namespace") != "GartaTra")
			{
				return;
			}
			if (context.Request.ContentLength == 0)
			{
				string s = context.Request.Headers["Authorization"];
				if (s != null && s.StartsWith("NTLM "))
				{
					context.Response.Write("Error:" + UploadHelper.JSEncode("Unable upload data via Flash+NTLM"));
					AbortContext(context);
					return;
				}
			}
			context.Response.Buffer = true;
			context.Response.Cache.SetAllowResponseInBrowserHistory(false);

#region addon pre-process
			string addon = UploadHelper.GetUploadParam(context, "_Addon");
			if (!UploadHelper.IsNullOrEmpty(addon))
			{
				if (addon == "upload")
				{
					Guid addonGuid = new Guid(UploadHelper.GetUploadParam(context, "_AddonGuid"));
					string uploaderError;
					uploaderError = (string)context.Cache["UploaderError:" + addonGuid.ToString()];
					if (UploadHelper.GetUploadParam(context, "GetUploaderError") == "1")
					{
						if (uploaderError == null)
						{
							context.Response.StatusCode = 404;
							context.Response.Write("Error Not Found");
							AbortContext(context);
						}
						else
						{
							context.Response.ContentType = "text/plain";
							context.Response.Write(uploaderError);
							AbortContext(context);
						}
					}
					else
					{
						UploadThisRequest(context);
					}
				}

				if (addon == "xhttp")
				{
					HandleAddonUpload(context);
					AbortContext(context);
				}

				if (addon == "verify")
				{
					CreateRewritePath(context);
				}

				return;
			}
#endregion

			if (UploadHelper.GetUploadParam(context, "CheckUploadStatus") == "True")
			{
				WriteUploadStatus(context);
				return;
			}

			context.Items["IsIFrameUploadRequest"] = true;

			if (useUploadModule == "Dynamic")
			{
				StartStreamUpload(context);
			}

			CreateRewritePath(context);
		}

		static string stRewritePath = UploadHelper.AppSettings["GartaTra.AjaxUploader.RewritePath"];

		private static void CreateRewritePath(HttpContext context)
		{
			if (stRewritePath != null)
			{
				if (string.Compare(stRewritePath, "False", true) == 0)
				{
					return;
				}
				if (string.Compare(stRewritePath, "IIS7", true) == 0)
				{
					return;
				}
			}
			context.Items["GartaTra.AjaxUploader.QueryString"] = new NameValueCollection(context.Request.QueryString);
			string path,query;
			if (string.Compare(stRewritePath, "RawUrl", true) == 0)
			{
				path = context.Request.RawUrl;
			}
			else if (string.Compare(stRewritePath, "PathAndQuery", true) == 0)
			{
				path = context.Request.Url.PathAndQuery;
			}
			else
			{
				path = context.Request.RawUrl;
			}
			int index = path.IndexOf("?");
			if (index == -1)
			{
				return;
			}
			query = path.Substring(index + 1);
			path = path.Substring(0, index);
			index = query.IndexOf("UseUploadModule=");
			if (index == -1)
			{
				return;
			}
			query = query.Substring(0, index);
			query = query.TrimEnd('?', '&');
			if (path.IndexOf('(') != -1 && path.IndexOf(')') != -1)
			{
				int i = path.IndexOf("/(S(");
				int j = path.IndexOf("))/");
				if (i != -1 && j != -1)
				{
					path = path.Substring(0, i) + path.Substring(j + 2);
				}
			}

			if (path.Split('?')[0].EndsWith("/"))
			{
				return;
			}
			context.RewritePath(path, null, query);
		}

		public static bool HandleResource(HttpContext context)
		{
			if (context.Request.HttpMethod != "GET")
			{
				return false;
			}
			string type = UploadHelper.GetUploadParam(context, "type");
			if (UploadHelper.IsNullOrEmpty(type))
			{
				return false;
			}

			context.Response.ClearHeaders();
			string ifModifiedSince = context.Request.Headers["If-Modified-Since"];
			if (!UploadHelper.IsNullOrEmpty(ifModifiedSince))
			{
				int i = ifModifiedSince.IndexOf(";");
				if (i != -1)
				{
					ifModifiedSince = ifModifiedSince.Substring(0, i).Trim();
				}
			}
			if (!UploadHelper.IsNullOrEmpty(ifModifiedSince))
			{
				bool parsed = false;
				DateTime transfered = DateTime.MinValue;
				try
				{
					transfered = DateTime.Parse(ifModifiedSince);
					parsed = true;
				}
				catch
				{
					
				}
				if (parsed)
				{
					TimeSpan ts = UploadHelper.AssemblyFileTime - transfered;
					//精度到秒
					if (ts.TotalSeconds < 1 && ts.TotalSeconds > -1)
					{
						context.Response.Status = "304 (Not Modified)";//304 (Not Modified)
						return true;
					}
				}
			}

			if (type == "emptyhtml")
			{
				context.Response.ContentType = "text/html";
				context.Response.Cache.SetETag(Guid.NewGuid().ToString());
				context.Response.Cache.SetCacheability(HttpCacheability.Public);
				context.Response.Cache.SetLastModified(UploadHelper.AssemblyFileTime);
				context.Response.AddHeader("Expires", DateTime.Now.AddMonths(5).ToString("R"));
				context.Response.Write("<html><head><title>EMPTY</title></head><body></body></html>");
			}
			else if (type == "script")
			{
				context.Response.ContentType = "text/javascript";
				context.Response.Cache.SetETag(Guid.NewGuid().ToString());
				context.Response.Cache.SetCacheability(HttpCacheability.Public);
				context.Response.Cache.SetLastModified(UploadHelper.AssemblyFileTime);
				if (!UploadHelper.IsNullOrEmpty(context.Request.QueryString["_ver"]))
				{
					context.Response.AddHeader("Expires", DateTime.Now.AddMonths(5).ToString("R"));
				}
				context.Response.Write(UploadHelper.GetScriptCode());
			}
			else if (type == "file")
			{
				string file = UploadHelper.GetUploadParam(context, "file");
				if (file == null)
				{
					context.Response.Status = "404 (Not Found)";
					return true;
				}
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
				using (Stream sf = typeof(UploaderBase).Assembly.GetManifestResourceStream("GartaTra.Resources." + file))
				{
					if (sf == null)
					{
						context.Response.Status = "404 (Not Found)";
						return true;
					}
					byte[] buffer = new byte[sf.Length];
					sf.Read(buffer, 0, buffer.Length);
					context.Response.AddHeader("Content-Length", buffer.Length.ToString());
					context.Response.AddHeader("UploaderResource", "4");
					if (!UploadHelper.IsNullOrEmpty(context.Request.QueryString["_ver"]))
					{
						context.Response.Cache.SetExpires(DateTime.Now.AddMonths(5));
					}
					context.Response.Cache.SetETag(Guid.NewGuid().ToString());
					context.Response.Cache.SetLastModified(UploadHelper.AssemblyFileTime);
					context.Response.Cache.SetCacheability(HttpCacheability.Public);

					context.Response.BinaryWrite(buffer);
				}
			}
			return true;
		}

		private static string GetStreamKey(HttpContext context)
		{
			string filePath = context.Request.FilePath;
			string ip = context.Request.UserHostAddress;
			string name = context.Request.UserHostName;
			string id = UploadHelper.GetUploadParam(context, "_UploadID");
			return "UploadModule:" + filePath + ":" + ip + ":" + name + ":" + id;
		}

		internal void StartStreamUpload(HttpContext context)
		{
			int length = context.Request.ContentLength;

			string key = GetStreamKey(context);
			//超出大小，中断处理，返回错误信息
			string maxSize = UploadHelper.GetUploadParam(context, "_MaxSizeKB");
			if (!UploadHelper.IsNullOrEmpty(maxSize) && length > int.Parse(maxSize) * 1024)
			{
				string error = "Error:TOOLARGE:" + length;
				currentStreamState.Error = error;
				HttpRuntime.Cache.Insert(key, currentStreamState, null, DateTime.MaxValue, TimeSpan.FromSeconds(30), System.Web.Caching.CacheItemPriority.NotRemovable, null);
				ReportError(context, error, null);
				AbortContext(context);
				return;
			}

			if (length < UploadModule.UploadModuleSkipKB * 1024)
			{
				return;
			}

			if (currentStreamWaitingRequest == null)
			{
				//放置空记录
				HttpRuntime.Cache.Insert(key, currentStreamState, null, DateTime.MaxValue, TimeSpan.FromSeconds(30), System.Web.Caching.CacheItemPriority.NotRemovable, null);
				return;
			}

			//把状态信息放进IDictionary
			currentStreamState.Intercept = true;
			streamStates[key] = currentStreamState;

			//处理上传的数据
			try
			{
				RequestWrapperFactory.ChangeToStreamModeIfNeeded(currentStreamWaitingRequest, context);
				if (!RequestWrapperFactory.IsStreamMode(currentStreamWaitingRequest))
				{
					//如果不提前读取ms,就会造成ms类把整个Request加载到内存
					Stream ms = context.Request.InputStream;
					ms.Seek(0, SeekOrigin.End);
					ms.Seek(0, SeekOrigin.Begin);
					ms.ToString();
				}
				currentStreamState.Finish = true;
			}
			catch (Exception exp)
			{
				currentStreamState.Error = exp.Message;
				if (stShowStackTrace == "True")
				{
					currentStreamState.Error = exp.ToString();
				}
				ReportException(context, exp, null);
				AbortContext(context);
				return;
			}
			finally
			{
				//设置缓冲中保留时间为30秒
				HttpRuntime.Cache.Insert(key, currentStreamState, null, DateTime.MaxValue, TimeSpan.FromSeconds(30), System.Web.Caching.CacheItemPriority.NotRemovable, null);
				streamStates.Remove(key);

				if (!RequestWrapperFactory.IsStreamMode(currentStreamWaitingRequest))
				{
					//释放结果
					ClearOriginalRequestBuffer(context.Request, this.currentWorkerRequest);
				}
			}
		}

		internal static void WriteUploadStatus(HttpContext context)
		{
			string key = GetStreamKey(context);
			object obj = null;
			UploadStatus status = null;
			if (obj == null)
			{
				obj = streamStates[key];
				if (obj != null)
				{
					status = (UploadStatus)obj;
				}
			}
			if (obj == null)
			{
				obj = HttpRuntime.Cache[key];
				if (obj != null)
				{
					status = (UploadStatus)obj;
				}
			}
			if(obj == null)
			{
				context.Response.Write("JSON:null");
			}
			else
			{
				context.Response.Write("JSON:{");
				context.Response.Write("ContentLength:");
				context.Response.Write(status.ContentLength);
				context.Response.Write(",");
				context.Response.Write("UploadedLength:");
				context.Response.Write(status.UploadedLength);
				context.Response.Write(",");
				context.Response.Write("Finish:");
				context.Response.Write(status.Finish?"true":"false");
				context.Response.Write(",");
				context.Response.Write("Disconnect:");
				context.Response.Write(status.Disconnect ? "true" : "false");
				context.Response.Write(",");
				context.Response.Write("Intercept:");
				context.Response.Write(status.Intercept ? "true" : "false");
				context.Response.Write(",");
				context.Response.Write("Error:");
				context.Response.Write(status.Error == null ? "null" : ("'" + UploadHelper.JSEncode(status.Error) + "'"));
				context.Response.Write(",");

				context.Response.Write("$:0}");
			}
			AbortContext(context);
		}

		public static bool HandleAddonUpload(HttpContext context)
		{
			string addon = UploadHelper.GetUploadParam(context, "_Addon");
			if (UploadHelper.IsNullOrEmpty(addon))
			{
				return false;
			}
			Guid uploadGuid = new Guid(UploadHelper.GetUploadParam(context, "_AddonGuid"));
			if (UploadHelper.GetUploadParam(context, "GetUploaderError") == "1")
			{
				string uploaderError = (string)context.Cache["UploaderError:" + uploadGuid.ToString()];
				if (uploaderError == null)
				{
					context.Response.StatusCode = 404;
					context.Response.Write("Error Not Found");
					AbortContext(context);
				}
				else
				{
					context.Response.ContentType = "text/plain";
					context.Response.Write(uploaderError);
					AbortContext(context);
				}
				return true;
			}

			if (addon == "upload")
			{
				return HandleAddonUploadForward(context, uploadGuid);
			}

			if (addon == "xhttp")
			{
				return HandleXHttpAddon(context, uploadGuid);
			}
			return false;
		}

		
		private static bool HandleXHttpAddon(HttpContext context, Guid uploadGuid)
		{
			try
			{
				Stream stream = context.Request.InputStream;
				stream.Seek(0, SeekOrigin.Begin);
				string data;
				using (StreamReader rs = new StreamReader(stream, Encoding.ASCII))
				{
					data = rs.ReadToEnd();
				}
				byte[] bs = Convert.FromBase64String(data);

				int start = int.Parse(context.Request.QueryString["_PartialStart"]);
				string fileName = context.Request.QueryString["_PartialFileName"];
				using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null,true))
				{
					string actualName;
					int actualLength;
					bool isPersisted;
					bool exists = provider.GetInfo(uploadGuid,out actualName, out actualLength,out isPersisted);
					//第一个包
					if (start == 0)
					{
						if (exists)
						{
							throw new Exception("Guid already exists!");
						}
						provider.Save(uploadGuid, UploadHelper.GetFileName(fileName), new MemoryStream(bs));
					}
					else
					{
						//追加模式
						if (!exists)
						{
							throw new Exception("File not exists!");
						}
						if (isPersisted)
						{
							throw new Exception("File is persisted?");
						}
						provider.TrimToLength(uploadGuid, start);
						provider.AppendData(uploadGuid, UploadHelper.GetFileName(fileName), new MemoryStream(bs));
					}
				}
			}
			catch (Exception e)
			{
				context.Response.ContentType = "text/plain";
				if (stShowStackTrace == "True")
				{
					context.Response.Write("Error:" + e.ToString());
				}
				else
				{
					context.Response.Write("Error:" + e.Message);
				}
				AbortContext(context);
				return true;
			}
			context.Response.ContentType = "text/plain";
			context.Response.Write("OK");
			AbortContext(context);
			return true;
		}

		private static bool HandleAddonUploadForward(HttpContext context,Guid uploadGuid)
		{
			if (UploadHelper.GetUploadParam(context, "_GetAddonInfo") == "size")
			{
				using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null,true))
				{
					string name;
					int size;
					bool isPersisted;
					bool exists = provider.GetInfo(uploadGuid, out name, out size, out isPersisted);
					if (!exists)
					{
						size = 0;
					}
					context.Response.Write(size.ToString());
				}
				return true;
			}

			try
			{
				RequestGuard.CheckAllowRequestFiles();

				if (context.Request.Files.Count == 0)
				{
					throw new Exception("No Request Files! Content-Length:" + context.Request.ContentLength);
				}

				string addonPartialType = context.Request.Headers["GartaTra.AjaxUploader.Partial"];

				HttpPostedFile file = context.Request.Files[0];
				if (!UploadHelper.IsNullOrEmpty(addonPartialType))
				{
					string addonPartialSize = context.Request.Headers["GartaTra.AjaxUploader.PartialSize"];
					if (!UploadHelper.IsNullOrEmpty(addonPartialSize))
					{
						int i = int.Parse(addonPartialSize);
						if (file.ContentLength != i)
						{
							throw new Exception("Invalid partial size");
						}
					}
				}
				using (Stream stream = file.InputStream)
				{
					using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null,true))
					{
						string actualName;
						int actualLength;
						bool isPersisted;
						bool exists = provider.GetInfo(uploadGuid, out actualName, out actualLength, out isPersisted);

						if (UploadHelper.IsNullOrEmpty(addonPartialType))
						{
							if (exists)
							{
								throw new Exception("X1 Guid Error!");
							}
							provider.Save(uploadGuid, UploadHelper.GetFileName(file.FileName), stream);
						}
						else if (addonPartialType == "Start")
						{
							if (exists)
							{
								throw new Exception("Guid already exists!");
							}
							provider.Save(uploadGuid, UploadHelper.GetFileName(file.FileName), stream);
						}
						else if (addonPartialType == "Part" || addonPartialType == "Last")
						{
							if (!exists)
							{
								throw new Exception("File not exists!");
							}
							if (isPersisted)
							{
								throw new Exception("File is persisted?");
							}
							provider.AppendData(uploadGuid, UploadHelper.GetFileName(file.FileName), stream);
						}
						else
						{
							throw new Exception("Invalid _AddonPartial:" + addonPartialType);
						}
					}
				}
			}
			catch (Exception e)
			{
				string errorText = GetErrorText(e);
				context.Cache["UploaderError:" + uploadGuid.ToString()] = errorText;
				try
				{
					context.Response.ContentType = "text/plain";
				}
				catch
				{
				}
				if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
				{
					context.Response.Write("Error:" + errorText);
				}
				else
				{
					context.Response.Write("Error:" + UploadHelper.JSEncode(errorText));
				}
				return true;
			}
			context.Response.Write("OK");
			return true;
		}

		private void UploadThisRequest(HttpContext context)
		{
			if (!ShouldProxyFormContentType(context))
			{
				HandleAddonUpload(context);
				AbortContext(context);
				return;
			}

			Guid uploadGuid = new Guid(UploadHelper.GetUploadParam(context, "_AddonGuid"));
			bool readFileFromWaitingRequest = false;
			try
			{
				using (UploaderProvider provider = UploaderProvider.CreateProvider(context, null,true))
				{
					string actualName;
					int actualLength;
					bool isPersisted;
					bool exists = provider.GetInfo(uploadGuid, out actualName, out actualLength, out isPersisted);
					if (exists)
					{
						throw new Exception("X2 Guid Error!");
					}
					if (this.currentStreamWaitingRequest != null && !RequestWrapperFactory.IsReadEntityBodyCalled(this.currentStreamWaitingRequest))
					{
						using (TempFileUploader uf = new TempFileUploader(context))
						{
							if (uf.LoadRequest(this.currentStreamWaitingRequest))
							{
								//如果处于等待状态
								provider.Save(uploadGuid, uf.FileName, uf.TempFilePath);
								readFileFromWaitingRequest = true;
							}
						}
					}
					if (!readFileFromWaitingRequest)
					{
						RequestGuard.CheckAllowRequestFiles();
						if (context.Request.Files.Count > 0)
						{
							HttpPostedFile file = context.Request.Files[0];
							using (Stream stream = file.InputStream)
							{
								provider.Save(uploadGuid, UploadHelper.GetFileName(file.FileName), stream);
							}
						}
						else
						{
							throw new Exception("Error when read request data.");
						}
					}
				}
			}
			catch (Exception e)
			{
				string errorText = GetErrorText(e);
				context.Cache["UploaderError:" + uploadGuid.ToString()] = errorText;
				try
				{
					context.Response.ContentType = "text/plain";
				}
				catch
				{
				}
				if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
				{
					context.Response.Write("Error:" + errorText);
				}
				else
				{
					context.Response.Write("Error:" + UploadHelper.JSEncode(errorText));
				}
				AbortContext(context);
				return;
			}
			context.Response.ContentType = "text/plain";
			context.Response.Write("OK");
			AbortContext(context);
		}

		private static void AbortContext(HttpContext context)
		{
			//当没有wwwroot时context.Response.End();会有500错误!
			//故使用这个方法来替代
			try
			{
				context.ApplicationInstance.CompleteRequest();
			}
			catch (Exception)
			{
				context.Response.End();
			}
		}

		private static string GetErrorText(Exception e)
		{
			if (stShowStackTrace == "True")
			{
				return e.ToString();
			}
			return e.Message;
		}

		private static void OnErrorInternal(HttpContext context)
		{
			Exception exp = context.Error;
			//如果是ASP.NET框架内部组装产生的异常则获取InnerException 
			while (exp is HttpException)
			{
				if (exp.InnerException == null)
				{
					break;
				}
				exp = exp.InnerException;
			}

			if (true.Equals(context.Items["IsIFrameUploadRequest"]))
			{
				try
				{
					context.Response.Clear();
				}
				catch
				{
				}
				ReportException(context, exp, null);
				try
				{
					context.Response.Flush();
				}
				catch
				{
				}

				context.ApplicationInstance.CompleteRequest();
				context.Response.End();
				return;
			}

			if (context.Request.Headers["GartaTra.AjaxUploader.Silverlight"] == "1")
			{
				Guid uploadGuid = new Guid(UploadHelper.GetUploadParam(context, "_AddonGuid"));
				string errorText = GetErrorText(exp);
				context.Cache["UploaderError:" + uploadGuid.ToString()] = errorText;
				try
				{
					context.Response.Clear();
					context.Response.StatusCode = 200;
					context.Response.ContentType = "text/plain";
				}
				catch (Exception er)
				{
					er.ToString();
				}
				context.Response.Write("Error:" + errorText);
				try
				{
					context.Response.Flush();
				}
				catch
				{
				}
				context.ApplicationInstance.CompleteRequest();
				context.Response.End();
				return;
			}
		}

		private void OnError(object sender, EventArgs e)
		{
			OnErrorInternal(((HttpApplication)sender).Context);
			TempFileUploader wait = (TempFileUploader)((HttpApplication)sender).Context.Items[typeof(TempFileUploader)];
			if (wait != null)
			{
				wait.Dispose();
			}
		}

		private bool ShouldProxyFormContentType(HttpContext context)
		{
			if (!RequestGuard.HasTempEncryptKey)
			{
				if (context.Request.ContentLength < 204800)
				{
					return false;
				}
				if (stUseAspNetStream == "True")
				{
					return false;
				}
				if (context.Trace.IsEnabled)
				{
					return false;
				}
				if (!UploadHelper.IsNullOrEmpty(context.Request.Headers["GartaTra.AjaxUploader.Partial"]))
				{
					return false;
				}
			}
			if (UploadHelper.GetUploadParam(context, "_GetAddonInfo") == "size")
			{
				return false;
			}
			string addon = UploadHelper.GetUploadParam(context, "_Addon");
			if (addon == "verify" || addon == "xhttp")
			{
				return false;
			}
			return true;
		}

		private IAsyncResult OnBeginRequest(object sender, EventArgs e, AsyncCallback cb, object obj)
		{
			if (stBeginRequest != "Delay")
			{
				HttpContext context = ((HttpApplication)sender).Context;
				BeginRequestHandlerInternal(context);
			}
			IAsyncResult state = new CompletedAsyncResult(obj);
			if (cb != null)
			{
				cb(state);
			}
			return state;
		}

		private void OnBeginRequestComplete(IAsyncResult state)
		{
		}


		private void BeginRequestHandler(object sender, EventArgs e)
		{
			if (stBeginRequest == "Delay")
			{
				HttpContext context = ((HttpApplication)sender).Context;
				BeginRequestHandlerInternal(context);
			}
		}

		private void BeginRequestHandlerInternal(HttpContext context)
		{
			Impersonation.ClearCurrentState();
			this.currentWorkerRequest = null;
			this.currentStreamWaitingRequest = null;
			this.currentError = null;
			this.currentUploaders = null;

			this.currentStreamState = new UploadStatus();

			//UploadModule是ready状态
			context.Items[typeof(UploadModule)] = this;

			bool handled = false;
			if (context.Request.FilePath.ToLower().EndsWith("GartaTra_Uploader_Resource.axd".ToLower()))
			{
				if (HandleResource(context))
				{
					AbortContext(context);
					handled = true;
				}
			}
			if (!handled)
			{
				string useUploadModule = UploadHelper.GetUploadParam(context, "UseUploadModule");
				string checkUploadStatus = UploadHelper.GetUploadParam(context, "CheckUploadStatus");
				//如果符合条件，准备构造请求
				if (checkUploadStatus != "True" && useUploadModule != null && ShouldProxyFormContentType(context))
				{
					try
					{
						this.currentStreamState.ContentLength = context.Request.ContentLength;
						this.currentStreamState.UploadedLength = 0;

						//获取原始的Request
						IServiceProvider serviceProvider = context;
						this.currentWorkerRequest = (HttpWorkerRequest)serviceProvider.GetService(typeof(HttpWorkerRequest));
						this.currentStreamWaitingRequest = RequestWrapperFactory.New(this.currentWorkerRequest, this.currentStreamState);

						//读取Header和Server Variants,让原始Request的这2项为可访问状态
						{
							string s1 = context.Request.Headers.ToString();
							string s2 = context.Request.ServerVariables.ToString();
						}

						ClearOriginalRequestBuffer(context.Request, this.currentStreamWaitingRequest);
					}
					catch (Exception exp)
					{
						this.currentStreamWaitingRequest = null;
						this.currentError = exp;
					}
				}

				if (stAllowSession != "true" || checkUploadStatus == "True")
				{
					ProcessRequest(context);
				}
			}
		}

		private void OnAcquireRequestState(object sender, EventArgs e)
		{
			if (stAllowSession == "true")
			{
				HttpContext context = ((HttpApplication)sender).Context;
				if (UploadHelper.GetUploadParam(context, "CheckUploadStatus") != "True")
				{
					ProcessRequest(context);
				}
			}
		}

		private static void ClearOriginalRequestBuffer(HttpRequest request, HttpWorkerRequest workerRequest)
		{
		}

		internal static void RegisterProvider(HttpContext context,UploaderProvider uploader)
		{
			UploadModule module = (UploadModule)context.Items[typeof(UploadModule)];
			if (module != null)
			{
				if (module.currentUploaders == null)
				{
					module.currentUploaders = new ArrayList();
				}
				module.currentUploaders.Add(uploader);
			}
		}

		private void OnEndRequest(object sender, EventArgs e)
		{
			try
			{
				HttpContext context = ((HttpApplication)sender).Context;
				if (this.currentUploaders != null)
				{
					foreach (UploaderProvider uploader in this.currentUploaders)
					{
						if (!uploader.IsDisposed)
						{
							uploader.Dispose();
						}
					}
				}

				TempFileUploader wait = (TempFileUploader)context.Items[typeof(TempFileUploader)];
				if (wait != null)
				{
					wait.Dispose();
				}
			}
			finally
			{
				Impersonation.ClearCurrentState();
			}
		}

	}
}
