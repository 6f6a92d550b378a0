/*
 * Routes requests for ajax.ashx to a handler chosen by the request's type, verb and content type.
 * GetHandler resolves the assembly-qualified type from the query, then picks one of three
 * handlers. GET gets an AjaxHandler with no method, which writes a script of client stubs. A
 * multipart POST gets the upload handler. Any other POST gets a handler bound to one method, and
 * only that handler reads the JSON body, runs the method on a new instance of the type, and writes
 * the result or an error as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using AjaxPro.Handler.FileUpload;

namespace AjaxPro
{
    /// <summary>
    /// The ajax handler, ajax.ashx?type=Namespace.Class,Assembly: a GET answers the script of the type's
    /// ajax methods, a POST with method=NAME calls that method, a multipart/form-data POST is an upload.
    /// </summary>
    public class AjaxHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            // The second argument makes an unresolvable name throw here, so no handler is built
            // for an unknown type.
            Type type = Type.GetType(context.Request.QueryString["type"], true);
            if (requestType == "GET")
            {
                return new AjaxHandler(type, null);
            }
            // This check comes before the method lookup, so an upload POST needs no method in its
            // query.
            if (context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                return new HttpFileUploadHandler(type);
            }
            // Only methods that pass GetMethods count, so a method hidden by its filter gets the
            // same 404 as one that does not exist; among same-named overloads the first listed
            // wins.
            MethodInfo method = AjaxHandler.GetMethods(type).FirstOrDefault(m => m.Name == context.Request.QueryString["method"]);
            if (method == null)
            {
                throw new HttpException(404, "Unknown ajax method");
            }
            AjaxMethodAttribute attribute = (AjaxMethodAttribute)Attribute.GetCustomAttribute(method, typeof(AjaxMethodAttribute));
            // The session subclass only adds IRequiresSessionState, which makes ASP.NET load
            // session state for the request; other methods run without it.
            return attribute.Requirement == HttpSessionStateRequirement.ReadWrite ? new AjaxSessionHandler(type, method) : new AjaxHandler(type, method);
        }

        /// <summary>
        /// Handlers are not reusable and hold no pooled resources, so there is nothing to return.
        /// </summary>
        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }

    /// <summary>
    /// Answers the type's script (no method) or calls one ajax method with the posted JSON arguments.
    /// </summary>
    public class AjaxHandler : IHttpHandler
    {
        private Type type;
        /// <summary>
        /// Null means a script request; otherwise it is the single method this instance will
        /// invoke.
        /// </summary>
        private MethodInfo method;

        public AjaxHandler(Type type, MethodInfo method)
        {
            this.type = type;
            this.method = method;
        }

        public bool IsReusable
        {
            // Each request gets a fresh instance from GetHandler, so the per-request fields are
            // never shared.
            get { return false; }
        }

        /// <summary>
        /// Public instance methods marked [AjaxMethod] whose IAjaxMethodTFilter attributes all accept the type.
        /// </summary>
        internal static IEnumerable<MethodInfo> GetMethods(Type type)
        {
            // In the tests, Sample.Hidden, filtered to "Other", is left out for Sample, while
            // Shown, filtered to "Other" and "Sample", is kept.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(AjaxMethodAttribute), true)
                    && m.GetCustomAttributes(true).OfType<IAjaxMethodTFilter>().All(f => f.IsValid(type)));
        }

        public void ProcessRequest(HttpContext context)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            if (method == null)
            {
                WriteScript(context, serializer);
                return;
            }
            // Arguments come as one JSON object by parameter name; a missing one is null.
            Dictionary<string, object> args = serializer.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
            // Absent names become null, which Invoke turns into the default for value-type
            // parameters; conversion errors here are outside the try below and are not answered as
            // JSON.
            object[] values = method.GetParameters().Select(p => args.ContainsKey(p.Name) ? serializer.ConvertToType(args[p.Name], p.ParameterType) : null).ToArray();
            context.Response.ContentType = "application/json";
            try
            {
                // A new instance comes from the parameterless constructor on every call, so no
                // instance state survives between requests.
                context.Response.Write(serializer.Serialize(method.Invoke(Activator.CreateInstance(type), values)));
            }
            catch (TargetInvocationException err)
            {
                Log log = new Log();
                log.AddException(err.InnerException);
                log.AddEnd(type.FullName + "." + method.Name);
                context.Response.StatusCode = 500;
                // Only exceptions thrown inside the method arrive wrapped in
                // TargetInvocationException, so only those are logged and answered with status 500
                // and {"error": message}.
                context.Response.Write(serializer.Serialize(new Dictionary<string, string> { { "error", err.InnerException.Message } }));
            }
        }

        private void WriteScript(HttpContext context, JavaScriptSerializer serializer)
        {
            T3AjaxRequestHelper helper = new T3AjaxRequestHelper(context);
            StringBuilder sb = new StringBuilder();
            // The raw URL already carries ?type=..., so appending "&method=" lets the stub add the
            // method name directly.
            sb.AppendFormat("(function(){{var o=window,n={0}.split('.'),u={1};", serializer.Serialize(type.FullName), serializer.Serialize(context.Request.RawUrl + "&method="));
            // Walks or creates each namespace level on window, e.g. "Backend.Tests.Sample" makes
            // window.Backend.Tests.Sample and leaves o on it.
            sb.Append("for(var i=0;i<n.length;i++){o=o[n[i]]=o[n[i]]||{};}");
            // onload fires for any status, so the callback also gets the parsed {"error":...} of a
            // 500 answer.
            sb.Append("function call(m,a,c){var x=new XMLHttpRequest();x.open('POST',u+m);x.onload=function(){c(JSON.parse(x.responseText));};x.send(JSON.stringify(a));}");
            foreach (MethodInfo m in GetMethods(type))
            {
                string[] names = m.GetParameters().Select(p => p.Name).ToArray();
                // For addCategory_click(cateName, empId) this writes
                // o.addCategory_click=function(cateName,empId,callback){call('addCategory_click',{cateName:cateName,empId:empId},callback);};
                // the doubled braces are literal braces in the format string.
                sb.AppendFormat("o.{0}=function({1}){{call('{0}',{{{2}}},callback);}};", m.Name, string.Join(",", names.Concat(new[] { "callback" })), string.Join(",", names.Select(p => p + ":" + p)));
            }
            sb.Append("})();");
            string script = sb.ToString();
            context.Response.ContentType = "application/javascript";
            context.Response.Write(script);
            if (helper.T3AjaxInfo != null)
            {
                // The count is of UTF-8 bytes, not characters, so it matches what was written for
                // non-ASCII names.
                helper.T3AjaxInfo.RequestBytesOut = Encoding.UTF8.GetByteCount(script);
            }
            helper.Save();
        }
    }

    /// <summary>
    /// The handler for methods marked HttpSessionStateRequirement.ReadWrite.
    /// </summary>
    public class AjaxSessionHandler : AjaxHandler, IRequiresSessionState
    {
        public AjaxSessionHandler(Type type, MethodInfo method)
            : base(type, method)
        {
        }
    }
}
