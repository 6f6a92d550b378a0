/*
 * Checks Msg.ashx's answer for each action and Referer: the link back must be HTML-encoded, a
 * javascript: referrer gives an empty href, and "modify" answers nothing.
 */
using AjaxPro;
using Xunit;

namespace Backend.Tests
{
    public class MsgTests
    {
        [Theory]
        [InlineData("add", "http://127.0.0.1/list?a=1&b=2", "添加成功！<a href=\"http://127.0.0.1/list?a=1&amp;b=2\">继续添加</a>&nbsp;<a href=\"#\">返回列表</a>")]
        [InlineData("add", "javascript:alert(1)", "添加成功！<a href=\"\">继续添加</a>&nbsp;<a href=\"#\">返回列表</a>")]
        [InlineData("modify", "http://127.0.0.1/list", "")]
        public void AnswersTheActionWithALinkBackToAnHttpReferrer(string action, string referrer, string expected)
        {
            // The Referer arrives as a name/value pair in the headers list.
            var context = TestRequest.Context("GET", "/Msg.ashx?action=" + action, null, "Referer", referrer);
            new Msg().ProcessRequest(context);
            Assert.Equal(expected, TestRequest.Output(context));
        }
    }
}
