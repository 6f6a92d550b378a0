using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AjaxPro.Handler.FileUpload
{
	/// <summary>
	/// Marks a class that takes uploads; HttpFileUploadHandler calls its Upload(List&lt;HttpFile&gt;, NameValueCollection).
	/// </summary>
	public interface IFileUpload
	{
	}

	/// <summary>
	/// One part of a multipart/form-data body.
	/// </summary>
	public class HttpMultipartBoundary
	{
		public string Name { get; set; }
		public string Filename { get; set; }
		public string ContentType { get; set; }

		/// <summary>
		/// The part's content, byte for byte, at position 0.
		/// </summary>
		public Stream Value { get; set; }
	}

	/// <summary>
	/// Reads the parts of a multipart/form-data body.
	/// </summary>
	public class HttpMultipart
	{
		private Stream data;
		private byte[] delimiter;

		public HttpMultipart(Stream data, string boundary)
		{
			this.data = data;
			this.delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
		}

		/// <summary>
		/// Returns the parts up to the closing "--boundary--".
		/// </summary>
		public List<HttpMultipartBoundary> GetBoundaries()
		{
			// A leading CRLF lets the first delimiter be found like the others.
			MemoryStream ms = new MemoryStream();
			ms.Write(new byte[] { 13, 10 }, 0, 2);
			data.CopyTo(ms);
			byte[] body = ms.ToArray();

			List<HttpMultipartBoundary> parts = new List<HttpMultipartBoundary>();
			int pos = IndexOf(body, delimiter, 0);
			while (pos >= 0)
			{
				int start = pos + delimiter.Length;
				int next = IndexOf(body, delimiter, start);
				if (next < 0 || (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-'))
				{
					break;
				}
				// Headers end at the first empty line; the content runs up to the CRLF before the next delimiter.
				int headerEnd = IndexOf(body, new byte[] { 13, 10, 13, 10 }, start);
				if (headerEnd < 0 || headerEnd + 4 > next)
				{
					break;
				}
				string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
				HttpMultipartBoundary part = new HttpMultipartBoundary();
				part.Name = Header(headers, @"\bname=""(?<v>[^""]*)""");
				part.Filename = Header(headers, @"\bfilename=""(?<v>[^""]*)""");
				part.ContentType = Header(headers, @"^Content-Type:\s*(?<v>.*?)\s*$");
				part.Value = new MemoryStream(body, headerEnd + 4, next - headerEnd - 4, false);
				parts.Add(part);
				pos = next;
			}
			return parts;
		}

		private static string Header(string headers, string pattern)
		{
			Match m = Regex.Match(headers, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
			return m.Success ? m.Groups["v"].Value : null;
		}

		private static int IndexOf(byte[] buffer, byte[] value, int from)
		{
			for (int i = from; i <= buffer.Length - value.Length; i++)
			{
				int j = 0;
				while (j < value.Length && buffer[i + j] == value[j])
				{
					j++;
				}
				if (j == value.Length)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
