/*
 * Calls UploadModule.HandleResource directly on hand-built HttpContext objects to check that it
 * serves the script, serves a known image and answers a missing image with 404.
 */
using System.IO;
using System.Web;
using Xunit;

namespace GartaTra.Tests
{
    public class ResourceHandlerTests
    {
        static HttpContext Request(string query, StringWriter output)
        {
            return new HttpContext(new HttpRequest("GartaTra_Uploader_Resource.axd", "http://127.0.0.1/GartaTra_Uploader_Resource.axd", query), new HttpResponse(output));
        }

        [Fact]
        public void ResourceHandlerServesScriptImageAndNotFound()
        {
            StringWriter script = new StringWriter();
            HttpContext context = Request("type=script", script);
            Assert.True(UploadModule.HandleResource(context));
            // Flush pushes the buffered script into the StringWriter before its text is checked.
            context.Response.Flush();
            Assert.Equal("text/javascript", context.Response.ContentType);
            Assert.Contains("GartaTra_AjaxUploader_Initialize", script.ToString());

            context = Request("type=file&file=continuous.gif", new StringWriter());
            Assert.True(UploadModule.HandleResource(context));
            Assert.Equal("image/gif", context.Response.ContentType);
            Assert.Equal(200, context.Response.StatusCode);

            // An unknown file name is still claimed by the handler (it returns true), but the
            // response has status 404.
            context = Request("type=file&file=missing.gif", new StringWriter());
            Assert.True(UploadModule.HandleResource(context));
            Assert.Equal(404, context.Response.StatusCode);
        }
    }
}
