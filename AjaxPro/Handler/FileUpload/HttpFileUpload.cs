using System;
using System.Collections.Generic;
using System.Web;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;


namespace AjaxPro.Handler.FileUpload
{
	/// <summary>
	/// Default Multipart class to store an uploaded file.
	/// </summary>
	public class HttpFile
	{
		/// <summary>
		/// Creates a new instance of the HttpFile class.
		/// </summary>
		/// <param name="boundary">The HttpMultipartBoundary object handling the file.</param>
		public HttpFile(HttpMultipartBoundary boundary)
			: this(boundary.ContentType, boundary.Filename, boundary.Value, boundary.Name)
		{

		}

		/// <summary>
		/// Creates a new instance of the HttpFile class.
		/// </summary>
		public HttpFile(string contentType, string name, Stream value, string key)
		{
			this.ContentType = contentType;
			this.Name = name;
			this.Value = value;
			this.Key = key;
		}

		/// <summary>
		/// Gets the content type of the uploaded file.
		/// </summary>
		public string ContentType { get; private set; }

		/// <summary>
		/// Gets the original filename of the uploaded file.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets the key of the uploaded file.
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Gets the stream of the uploaded file.
		/// </summary>
		public Stream Value { get; private set; }

		/// <summary>
		/// Saves the uploaded file.
		/// </summary>
		/// <param name="filename">Where the file is saved to.</param>
		public void SaveAs(string filename)
		{
			// FileMode.Create overwrites an existing file, and copying starts at the stream's
			// current position.
			FileStream fs = new FileStream(filename, FileMode.Create);
			try
			{
				Value.CopyTo(fs);
				fs.Flush();
			}
			finally
			{
				fs.Close();
			}
		}
	}


	/// <summary>
	/// Base HttpHandler class for handling the requests.
	/// </summary>
	public class HttpFileUploadHandler : IHttpHandler
	{
		/// <summary>
		/// Gets the type of the requested class.
		/// </summary>
		public Type T { get; private set; }

		/// <summary>
		/// Creates an instance of the HttpFileUploadHandler class.
		/// </summary>
		public HttpFileUploadHandler(Type t)
		{
			this.T = t;
		}

		/// <summary>
		/// Gets whether the handler can be reused.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}

		/// <summary>
		/// Processes the request.
		/// </summary>
		/// <param name="context"></param>
		public void ProcessRequest(HttpContext context)
		{
			// T needs a public parameterless constructor.
			object o = Activator.CreateInstance(this.T);

			if (o is IFileUpload)
			{
				List<HttpFile> fl = new List<HttpFile>();

				// The boundary token may start with a quote and runs up to a newline, ';', quote
				// or space. Without a boundary parameter an empty string is passed on.
				string boundary = Regex.Match(context.Request.ContentType, "boundary=\"?(?<token>[^\\n\\;\\\" ]*)").Groups["token"].Value;

				HttpMultipart multipart = new HttpMultipart(context.Request.InputStream, boundary);

				// Field names are matched case-insensitively.
				NameValueCollection collection = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
				foreach (HttpMultipartBoundary b in multipart.GetBoundaries())
				{
					// Parts without a filename are form fields read as text; all others become
					// files.
					if (string.IsNullOrEmpty(b.Filename))
					{
						StreamReader sr = new StreamReader(b.Value);
						collection.Add(b.Name, sr.ReadToEnd());
					}
					else
					{
						fl.Add(new HttpFile(b));
					}
				}
				// Rewinds the request body so code that reads it later sees all of it.
				context.Request.InputStream.Position = 0;


				// Upload is looked up by name and called with the file list and the form fields. A
				// type that is not IFileUpload gets no call at all.
				MethodInfo method = this.T.GetMethod("Upload");
				if (method != null)
				{
					method.Invoke(o, new object[] { fl, collection });
				}
			}
		}
	}
}
