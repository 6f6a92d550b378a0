namespace WebAjax
{
    public partial class AddUser
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
