/*
 * Hosts an ASP.NET request without a web server. The constructor splits the URL, keeps the body
 * and headers, and sets Content-Length. Context wraps the request in an HttpContext. Output
 * flushes the response and returns the bytes that SendResponseFromMemory collected. Status and
 * headers are dropped, but HttpResponse still reports the status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace Backend.Tests
{
    /// <summary>
    /// A worker request with a verb, URL, headers and body, that keeps what the response sends.
    /// </summary>
    public class TestRequest : HttpWorkerRequest
    {
        private readonly string verb, path, query;
        private readonly byte[] body;
        /// <summary>
        /// Case-insensitive, so "Content-Type" and "content-type" find the same entry.
        /// </summary>
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly MemoryStream output = new MemoryStream();

        public TestRequest(string verb, string url, byte[] body, params string[] headers)
        {
            this.verb = verb;
            // "/ajax.ashx?type=X&method=Y" becomes the path "/ajax.ashx" and the query
            // "type=X&method=Y".
            int q = url.IndexOf('?');
            path = q < 0 ? url : url.Substring(0, q);
            query = q < 0 ? "" : url.Substring(q + 1);
            this.body = body ?? new byte[0];
            // Without a length, HttpRequest would treat the body as empty and the JSON or
            // multipart input would not be read.
            this.headers["Content-Length"] = this.body.Length.ToString();
            // Headers arrive as name, value pairs; an odd count throws IndexOutOfRangeException on
            // the last name.
            for (int i = 0; i < headers.Length; i += 2)
            {
                this.headers[headers[i]] = headers[i + 1];
            }
        }

        /// <summary>
        /// A context for the request.
        /// </summary>
        public static HttpContext Context(string verb, string url, string body, params string[] headers)
        {
            return new HttpContext(new TestRequest(verb, url, body == null ? null : Encoding.UTF8.GetBytes(body), headers));
        }

        /// <summary>
        /// Flushes the context's response and returns all it sent.
        /// </summary>
        public static string Output(HttpContext context)
        {
            context.Response.Flush();
            // HttpContext returns its worker request as a service, which gives back this instance
            // and its output buffer.
            TestRequest request = (TestRequest)((IServiceProvider)context).GetService(typeof(HttpWorkerRequest));
            return Encoding.UTF8.GetString(request.output.ToArray());
        }

        public override string GetUriPath() { return path; }
        public override string GetQueryString() { return query; }
        /// <summary>
        /// Rebuilds the URL with its query, which WriteScript uses as the base for "&amp;method=".
        /// </summary>
        public override string GetRawUrl() { return query.Length == 0 ? path : path + "?" + query; }
        public override string GetHttpVerbName() { return verb; }
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override int GetRemotePort() { return 50000; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 80; }
        public override string GetServerName() { return "localhost"; }
        /// <summary>
        /// Known headers such as Content-Type are looked up by name in the same dictionary as
        /// custom ones.
        /// </summary>
        public override string GetKnownRequestHeader(int index) { return GetUnknownRequestHeader(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { string value; return headers.TryGetValue(name, out value) ? value : null; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        /// <summary>
        /// The whole body is preloaded, so ASP.NET never needs to read more from this request.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        /// <summary>
        /// The only send that keeps data; the file-based sends are no-ops.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
