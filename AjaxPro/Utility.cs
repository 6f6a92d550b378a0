using System;
using System.Web;
using System.Web.UI;

namespace AjaxPro
{
    public class Utility
    {
        /// <summary>
        /// Adds to the current page, once, the script include that defines the type's ajax methods.
        /// </summary>
        public static void RegisterTypeForAjax(Type type)
        {
            Page page = (Page)HttpContext.Current.Handler;
            string url = VirtualPathUtility.ToAbsolute("~/ajax.ashx") + "?type=" + HttpUtility.UrlEncode(type.FullName + "," + type.Assembly.GetName().Name);
            page.ClientScript.RegisterClientScriptInclude(type, type.FullName, url);
        }
    }
}
