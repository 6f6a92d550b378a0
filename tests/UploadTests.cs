/*
 * Sends a two-part multipart body through the factory. The type that implements IFileUpload must
 * get the form field and one file with exact bytes. A type with a matching Upload method but
 * without the interface must not be called.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using AjaxPro.Handler.FileUpload;
using Xunit;

namespace Backend.Tests
{
    public class Uploader : IFileUpload
    {
        /// <summary>
        /// Static so the test can read what the handler passed in after Call returns.
        /// </summary>
        public static List<HttpFile> Files;
        public static NameValueCollection Form;

        public void Upload(List<HttpFile> files, NameValueCollection form)
        {
            Files = files;
            Form = form;
        }
    }

    /// <summary>
    /// Has the same Upload signature but no IFileUpload, so it checks that the interface is
    /// required, not just the method.
    /// </summary>
    public class NotUploader
    {
        public static bool Called;

        public void Upload(List<HttpFile> files, NameValueCollection form)
        {
            Called = true;
        }
    }

    public class UploadTests
    {
        /// <summary>
        /// CRLF, a NUL byte and a "--bound" that is not the full delimiter must all survive parsing
        /// without splitting the part.
        /// </summary>
        const string Content = "line\r\nnul\0\r\n--bound\nend";
        const string Body = "--boundary\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nhello\r\n"
            + "--boundary\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n"
            + Content + "\r\n--boundary--\r\n";

        [Fact]
        public void MultipartPostReachesTheTypesUpload()
        {
            AjaxTests.Call("POST", "Backend.Tests.Uploader, Backend.Tests", null, Body, "Content-Type", "multipart/form-data; boundary=boundary");
            // Looking up "NOTE" for the field "note" only works if the form collection is
            // case-insensitive.
            Assert.Equal("hello", Uploader.Form["NOTE"]);
            HttpFile file = Assert.Single(Uploader.Files);
            Assert.Equal("file", file.Key);
            Assert.Equal("a.bin", file.Name);
            Assert.Equal("application/octet-stream", file.ContentType);
            string saved = Path.GetTempFileName();
            file.SaveAs(saved);
            // Compares raw bytes, so any trailing CRLF left before the closing delimiter would
            // fail the test.
            Assert.Equal(Encoding.UTF8.GetBytes(Content), File.ReadAllBytes(saved));

            AjaxTests.Call("POST", "Backend.Tests.NotUploader, Backend.Tests", null, Body, "Content-Type", "multipart/form-data; boundary=boundary");
            Assert.False(NotUploader.Called);
        }
    }
}
