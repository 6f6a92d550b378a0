/*
 * Integration tests for the ajax handler. Call builds a fake request, lets AjaxHandlerFactory pick
 * the handler and returns the response text. The static Context keeps the last request for checks
 * of status or handler choice. Sample provides filtered, plain and throwing methods.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using AjaxPro;
using Xunit;

namespace Backend.Tests
{
    public class Sample
    {
        /// <summary>
        /// Its filter names only "Other", so for Sample it is neither listed nor callable.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.None)]
        [AjaxMethodTFilter("Other")]
        public int Hidden()
        {
            return 1;
        }

        [AjaxMethod(HttpSessionStateRequirement.None)]
        [AjaxMethodTFilter("Other", "Sample")]
        public int Shown()
        {
            return 2;
        }

        /// <summary>
        /// Its exception reaches AjaxHandler wrapped by Invoke, which is what produces the 500
        /// answer.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.None)]
        public int Fail(string message)
        {
            throw new InvalidOperationException(message);
        }
    }

    public class AjaxTests
    {
        public const string AddUser = "WebAjax.AddUser, Backend";
        public const string Sample = "Backend.Tests.Sample, Backend.Tests";
        /// <summary>
        /// Holds the most recent context so a test can read its status code or reuse its query
        /// after Call returns.
        /// </summary>
        public static HttpContext Context;

        /// <summary>
        /// Runs one request through the ajax handler factory and returns what it answered.
        /// </summary>
        public static string Call(string verb, string type, string method, string body, params string[] headers)
        {
            // The method parameter is added only when non-null, as script and upload requests have
            // none.
            HttpContext context = Context = TestRequest.Context(verb, "/ajax.ashx?type=" + Uri.EscapeDataString(type) + (method == null ? "" : "&method=" + method), body, headers);
            IHttpHandler handler = new AjaxHandlerFactory().GetHandler(context, verb, "/ajax.ashx", null);
            handler.ProcessRequest(context);
            return TestRequest.Output(context);
        }

        [Fact]
        public void AddCategoryClickAnswersFromTheArgumentLengths()
        {
            Assert.Equal("0", Call("POST", AddUser, "addCategory_click", "{\"cateName\":\"a\",\"empId\":\"b\"}"));
            Assert.InRange(int.Parse(Call("POST", AddUser, "addCategory_click", "{\"cateName\":\"abc\",\"empId\":\"defg\"}")), 1, 6);
            // An empty object leaves both arguments null, and the expected answer is the same "0"
            // as for one-character strings.
            Assert.Equal("0", Call("POST", AddUser, "addCategory_click", "{}"));
            // Context still has the last query naming addCategory_click, so the factory looks up
            // that method again and should pick the session handler.
            Assert.IsAssignableFrom<IRequiresSessionState>(new AjaxHandlerFactory().GetHandler(Context, "POST", "/ajax.ashx", null));
        }

        [Fact]
        public void TypeScriptIsRecordedWhileTheFlagFileExists()
        {
            string flag = Path.Combine(SerializeHelper.SerializeRootPath(), "T3AjaxRecordFlag.txt");
            string log = Path.Combine(SerializeHelper.SerializeRootPath(), "T3AjaxRecordInfo.log");
            File.Delete(log);
            // The first GET runs while the flag file exists; the second runs after it is gone, and
            // the log must then hold exactly one line.
            File.WriteAllText(flag, "");
            Assert.Contains("o.addCategory_click=function(cateName,empId,callback)", Call("GET", AddUser, null, null));
            File.Delete(flag);
            Call("GET", AddUser, null, null);
            string[] lines = File.ReadAllLines(log);
            Assert.Single(lines);
            Assert.Contains("|GET_TypeJavaScriptHandler|", lines[0]);
        }

        [Fact]
        public void FilteredMethodIsListedAndCallableOnlyForTheNamedTypes()
        {
            string script = Call("GET", Sample, null, null);
            Assert.Contains("o.Shown=", script);
            Assert.DoesNotContain("Hidden", script);
            Assert.Equal("2", Call("POST", Sample, "Shown", "{}"));
            // A filtered-out method is rejected by the factory before any handler runs, so the
            // exception escapes Call.
            Assert.Equal(404, Assert.Throws<HttpException>(() => Call("POST", Sample, "Hidden", "{}")).GetHttpCode());
        }

        [Fact]
        public void ExceptionFromAMethodIsLoggedAndAnsweredWith500()
        {
            // The Guid makes the message unique, so the log match cannot come from an earlier run
            // written to the same day's file.
            string message = "failed " + Guid.NewGuid();
            Assert.Equal("{\"error\":\"" + message + "\"}", Call("POST", Sample, "Fail", "{\"message\":\"" + message + "\"}"));
            Assert.Equal(500, Context.Response.StatusCode);
            Assert.Contains("Message:" + message, LibraryTests.TodaysLog());
        }
    }
}
