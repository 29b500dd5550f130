/*
 * Takes a form post's file part straight from the worker request and writes it to a temporary file
 * on disk instead of keeping it in memory. LoadRequest first checks whether to take over at all,
 * then picks the temp directory (from the secure token, then the app setting, then
 * ~/UploaderTemp), creates a uniquely named file and passes it to ParseFile. ParseFile buffers
 * enough of the body to find the file part's headers, writes everything after them to the file,
 * then cuts the file at the boundary line found near its end. Dispose, or the finalizer, deletes
 * the temp file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Resources;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;

partial class TempFileUploader:IDisposable
{
    HttpContext context;
    /// <summary>
    /// Set in LoadRequest before the file is created, so Dispose also removes a half-written file
    /// after a failure.
    /// </summary>
    public string TempFilePath;
    public bool HasFile;

    public string FileName;
    public string FileType;
    public int FileLength;

    public TempFileUploader(HttpContext context) 
    {
        this.context = context;
    }

    /// <summary>
    /// Returning true leaves the request to normal in-memory handling. The checks run in order:
    /// body already fully preloaded, then tracing or a small body, then no boundary.
    /// </summary>
    bool NotUpload(HttpWorkerRequest wr)
    {
        if (wr.IsEntireEntityBodyIsPreloaded())//数据太少..
        {                
            return true;               
        }

        // The trace and size checks apply only without a temp encryption key; with a key, even
        // small bodies go to disk.
        if (!RequestGuard.HasTempEncryptKey)
        {
            if (context.Trace.IsEnabled)
            {
                //Trace时..考虑到Trace容易造成IO错误
                return true;
            }
            else
            {
                // 204800 bytes is 200 KB; e.g. a 150000-byte post stays in memory.
                if(context.Request.ContentLength<204800)//小于200KB,也使用内存..
                    return true;
            }

        }

        if (UploadHelper.FindBoundary(context) == null)//说明不是表单..
        {
            return true;               
        }

        return false;
    }
    public bool LoadRequest(HttpWorkerRequest wr)
    {
        if (NotUpload(wr))
            return false;
        Stream stream = null;

        try
        {

            string tempdir=null;
            bool isSystemTempDir=false;
            
           //获取用户定义的临时文件目录..
            string context_value = UploadHelper.GetUploadParam(context, "ContextValue");
            // A directory carried in the request's secure token wins over the configured one.
            if (!UploadHelper.IsNullOrEmpty(context_value))
            {
                UploadStateToken token = UploadStateToken.ParseSecureToken(context_value);
              
                if (!UploadHelper.IsNullOrEmpty(token.TempDirectory))
                {
                    tempdir = token.TempDirectory;
                }
            }

            //获取系统定义的临时文件目录..
            if (UploadHelper.IsNullOrEmpty(tempdir))
            {
                tempdir = UploaderConfig.GetTempDirectoryFromSetting();
                if (UploadHelper.IsNullOrEmpty(tempdir))
                {
                    // Only a directory from the app setting is created automatically; the token's
                    // directory and ~/UploaderTemp must already exist, or the FileStream below
                    // throws and LoadRequest returns false.
                    tempdir = "~/UploaderTemp";
                }
                else
                {
                    isSystemTempDir=true;
                }
            }

            //转换成物理路径..
            if (!UploadHelper.IsPhysicalPath(tempdir))                   
                tempdir=context.Server.MapPath(tempdir);                      
                
                //系统定义的目录如果不存在..就自动创建
            if (isSystemTempDir && !Directory.Exists(tempdir))
                Directory.CreateDirectory(tempdir);

            // The name is built from a new Guid with dashes replaced by underscores; CreateNew
            // below throws rather than overwrite an existing file.
            TempFilePath = Path.Combine(tempdir, "_aspnet1xtemp_" + Guid.NewGuid().ToString().Replace('-', '_') + ".resx");
            
               
            //创建临时文件流..
            stream=new FileStream(TempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

        }
        catch(Exception)            
        {
            // Any failure while choosing the directory or creating the file falls back to normal
            // handling instead of failing the request.
            return false;
        }


        // ParseFile writes through whatever RequestGuard.WrapStream returns, and FileLength is
        // read from that same stream.
        stream = RequestGuard.WrapStream(stream);//检查TempEncrypt..

        try
        {
            ParseFile(context, wr, stream, out FileName, out FileType);               
        }
        catch
        {
            // On a parse failure the stream is closed and the temp file deleted before the
            // exception reaches the caller.
            stream.Close();
            Dispose();
            throw;
        }
       
        // Read after ParseFile has trimmed the trailing boundary, so this is the file's own
        // length, cast to int.
        FileLength = (int)stream.Length;
        stream.Close();
        HasFile=true;
        return true;
    }

    public byte[] GetPreloadedEntityBody()
    {
        // The body was already consumed into the temp file, so no preloaded bytes are offered
        // again.
        return null;
    }

    public int ContentLength { get { return this.FileLength;} }

    // The whole entity body went to the temp file in LoadRequest; nothing is left to read.
    public int ReadEntityBody(byte[] buffer, int size)
    {
        return 0;
    }

    /// <summary>
    /// Opens for reading with read sharing; LoadRequest has already closed the write stream.
    /// </summary>
    public Stream OpenFileStream()
    {
        return new FileStream(TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing once the file is gone.
        if (TempFilePath != null)
        {
            if (File.Exists(TempFilePath))
            {
                File.Delete(TempFilePath);
            }
        }
    }
    ~TempFileUploader()
    {
        try
        {
            // Exceptions are swallowed because an exception escaping a finalizer ends the process.
            this.Dispose();
        }
        catch
        {
        }
    }

    ///分析上传的文件数据...         
    static public void ParseFile(HttpContext context, HttpWorkerRequest wr, Stream filestream,out string filename, out string filetype)
    {            
        // Both outputs start null; an exception leaves filename null, and filetype stays null when
        // the part has no Content-Type line.
        filename = null;
        filetype = null;


        string boundary = UploadHelper.FindBoundary(context);
        if (boundary == null)
        {
            throw new Exception("no boundary");
        }
        
        // Byte form of the boundary, used by the tail scan at the end.
        byte[] boundary_buffer = Encoding.ASCII.GetBytes(boundary.ToCharArray());
        int uploaded_size = 0;
        
        
        // uploaded_size counts every body byte taken from the request, preloaded ones included,
        // and the loops stop when it reaches ContentLength.
        int total_size = context.Request.ContentLength;

        byte[] read_buffer;
        int read_total = 0;


        byte[] preloaded_entity_body = wr.GetPreloadedEntityBody();

        if (preloaded_entity_body != null && preloaded_entity_body.Length > 0)
        {
            // The header buffer holds at least 64 KB, or the whole preloaded body if that is
            // larger, with the preloaded bytes at its start.
            read_buffer = new byte[Math.Max(preloaded_entity_body.Length, 65536)];
            Buffer.BlockCopy(preloaded_entity_body, 0, read_buffer, 0, preloaded_entity_body.Length);
            read_total = preloaded_entity_body.Length;
            uploaded_size = preloaded_entity_body.Length;
        }
        else
        {
            read_buffer = new byte[65536];
        }

        byte[] temp_buffer = new byte[4096];

        //读到足够多数据,以便于分析头..
        DateTime lastReadTime = DateTime.Now;

        //最大读取等待时长
        TimeSpan maxWaitTime = TimeSpan.FromSeconds(12);


        // Fills the buffer in chunks of at most 4096 bytes, each limited to the space left, until
        // the buffer is full or the whole body has been read.
        while (read_buffer.Length > read_total && total_size > uploaded_size)
        {
            int size = wr.ReadEntityBody(temp_buffer, Math.Min(temp_buffer.Length, read_buffer.Length - read_total));
            if (size == 0)
            {
                // A zero-byte read is retried every 100 ms; after 12 s without new data the method
                // throws with the counts in the message.
                if (DateTime.Now - lastReadTime < maxWaitTime)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    throw new Exception("Error:Failed on ReadEntityBody, unexpected data ending (1) " +
                    (read_buffer.Length - read_total) + "/" + uploaded_size + "/" + total_size);
                }
            }
            else
            {
                lastReadTime = DateTime.Now;
                Buffer.BlockCopy(temp_buffer, 0, read_buffer, read_total, size);
                read_total += size;
                uploaded_size += size;
            }
        }

        Encoding encoding = context.Request.ContentEncoding;
        // A non-empty app setting overrides the request's encoding for decoding the header lines,
        // such as non-ASCII file names.
        string customEncodingName = UploadHelper.AppSettings["GartaTra.AjaxUploader.RequestEncoding"];
        
        if(customEncodingName!=null&&customEncodingName!="")
            encoding = Encoding.GetEncoding(customEncodingName);


        int cur_pos = 0;
        bool boundary_match = false;

        while (true)
        {
            // Splits the buffer on LF bytes; a line containing the boundary arms boundary_match
            // for the next line only.
            int next_pos = Array.IndexOf(read_buffer, (byte)0xA, cur_pos, read_total - cur_pos);               
            // The file part's headers must lie within the first buffer; running out of lines here
            // throws.
            if (next_pos == -1)
                throw new Exception("file not found!");
            // Trim removes the CR before the LF, so a blank header line becomes "".
            string nextline = encoding.GetString(read_buffer, cur_pos, next_pos - cur_pos + 1).Trim();
            cur_pos = next_pos + 1;

            if (nextline.IndexOf(boundary) > -1)
            {
                boundary_match = true;
                continue;
            }

            if (boundary_match)
            {
                boundary_match = false;
                // Only a Content-Disposition line that carries filename= and comes right after a
                // boundary starts a file; a plain text field's part is skipped, e.g. name="title"
                // without filename.
                if (nextline.StartsWith("Content-Disposition:") && nextline.ToLower().IndexOf("filename=") != -1)
                {
                    if (UploadHelper.ParseFileName(nextline, ref filename))                        
                        continue;                        
                }
            }

            if (filename != null)
            {
                // 13 is the length of "Content-Type:", so the rest of the line is the MIME type.
                if (nextline.StartsWith("Content-Type:"))                    
                    filetype = nextline.Substring(13).Trim();                    
                
                // The blank line ends the headers, leaving cur_pos at the first byte of file
                // content.
                if (nextline == "")
                    break;
            }
        }

       
        if (filename == null)
            throw new Exception("file not found!");
        
        filename = UploadHelper.GetFileName(filename);           

        //写入第一次读取中尚未写入到Postfile的数据..
        if (cur_pos < read_total)
            filestream.Write(read_buffer, cur_pos, read_total - cur_pos);
        
        //继续上传
        lastReadTime = DateTime.Now;           
        // The header buffer is reused for the remaining reads now that its contents are written.
        byte[] tmp_buffer = read_buffer;

        // Copies all remaining body bytes, including the closing boundary and any later parts,
        // which the tail scan below cuts off.
        while (total_size > uploaded_size)
        {
            int size = wr.ReadEntityBody(tmp_buffer, tmp_buffer.Length);
            if (size == 0)
            {
                if (DateTime.Now - lastReadTime < maxWaitTime)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    throw new Exception("Error:Failed on ReadEntityBody, unexpected data ending (2) " +
                        uploaded_size + "/" + total_size);
                }
            }
            else
            {
                lastReadTime = DateTime.Now;

                uploaded_size += size;                 
                filestream.Write(tmp_buffer, 0, size);                   

            }
        }


        filestream.Flush();
       
        //查找文件尾,去掉空行

        //将文件最后32KB数据读取出来查找分隔符
  
        int read_size = 32768;

        // A _FCCSIZE query value widens the tail window by that many bytes; a non-numeric value
        // makes int.Parse throw.
        string _FCCSIZE=context.Request.QueryString["_FCCSIZE"];

        if(!UploadHelper.IsNullOrEmpty(_FCCSIZE)) //将UploadBuffer..也读取出来..防止边界..
            read_size+=int.Parse(_FCCSIZE);
        
        // Example: a 100000-byte file with a 32768-byte window is read from offset 67232; files
        // shorter than the window are read from 0.
        long seek_pos = Math.Max(0, filestream.Length - read_size);

        filestream.Seek(seek_pos, SeekOrigin.Begin); 
        
        // The 4096-byte buffer is replaced when the window is larger, as it always is here.
        if(read_size > temp_buffer.Length)
            temp_buffer = new byte[read_size];//比读取数组要大

        // A single Read call; read_count can be less than read_size.
        int read_count = filestream.Read(temp_buffer, 0, read_size);
            
        int matched_count = 0;

        // matched_count is 0 at a line start, counts boundary bytes matched so far, and becomes -1
        // after a mismatch until the next LF, so only a line that begins with the boundary
        // matches; the first such line in the window ends the scan.
        for (int i = 0; i < read_count; i++)
        {
            byte b = temp_buffer[i];

            if (b == 0xA)//行尾符号..回绕查找
            {
                matched_count = 0;                    
            }
            else if (matched_count != -1)
            {
                if (boundary_buffer[matched_count] != b)
                {
                    matched_count = -1;
                }
                else
                {
                    matched_count++;
                    if (matched_count == boundary_buffer.Length)
                    {
                        //找到第一个回车位置..
                        long pos = seek_pos + i - matched_count - 1;
                         
                        // The cut point is two bytes before the boundary line, dropping the CR LF
                        // in front of it; e.g. a boundary line starting at offset 1000 gives
                        // SetLength(998).
                        filestream.Seek(0, SeekOrigin.Begin);
                        filestream.SetLength(pos);                            
                        return;
                    }
                }
            }

        }
        // No boundary line in the window means the body is incomplete; LoadRequest then deletes
        // the temp file and rethrows.
        throw new Exception("Invalid form data,last boundary not found!");
    }

}
