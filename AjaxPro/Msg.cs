/*
 * Answers HTTP requests by their "action" query value, and only "add" writes output: an HTML
 * confirmation with a link back to the referring page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace AjaxPro
{
    public class Msg : IHttpHandler
    {

        /// <summary>
        /// Reuse across requests works because the handler holds no fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            string action = context.Request.QueryString["action"];
            switch (action)
            {
                case "add":
                    Uri referrer = context.Request.UrlReferrer;
                    // A missing referrer or a non-http(s) scheme gives an empty href.
                    string back = (referrer != null && (referrer.Scheme == Uri.UriSchemeHttp || referrer.Scheme == Uri.UriSchemeHttps)) ? referrer.AbsoluteUri : "";
                    context.Response.Write("添加成功！<a href=\""+HttpUtility.HtmlAttributeEncode(back)+"\">继续添加</a>&nbsp;<a href=\"#\">返回列表</a>");
                    break;
                case "modify":

                    break;
                // A missing action (null) lands here and writes nothing.
                default:
                    break;
            }

        }
    }
}
