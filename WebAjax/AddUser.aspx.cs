/*
 * Exposes an AjaxPro-callable method that returns a random number based on the combined length of
 * two strings. The page type is registered on every load so client script can call it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace WebAjax
{
    public partial class AddUser : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            AjaxPro.Utility.RegisterTypeForAjax(typeof(AddUser));
            if (!IsPostBack)
            {
                
            }
        }

        [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
        public int addCategory_click(string cateName, string empId)
        {
            try
            {
                int count = cateName.Length + empId.Length;
                if (count == 2)
                {
                    return 0;
                }

                Random rand = new Random();
                // The upper bound is exclusive, so lengths 3 and 2 give a result from 1 to 4.
                count = rand.Next(1, count);
                return count;
            }
            catch
            {
                // Null input, or a total length of zero, throws; this catch returns 0 instead.
                return 0;
            }
        }

    }
}
