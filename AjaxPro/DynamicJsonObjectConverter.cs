/*
 * Writes DynamicJsonObject values into AjaxPro JSON output by appending the object's own string
 * form, and registers that type, with subclasses allowed, for both serialization and
 * deserialization.
 */
using AjaxPro.JSONParser;
namespace AjaxPro
{
    using System;
    using System.Text;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.Script.Serialization;
    public class DynamicJsonObjectConverter : IJavaScriptConverter
    {
        private string clientType = "";

        public DynamicJsonObjectConverter()
        {
            this.m_AllowInheritance = true;
            this.m_serializableTypes = new Type[] { typeof(AjaxPro.JSONParser.DynamicJsonObject) };
            this.m_deserializableTypes = this.m_serializableTypes;
        }

        public override void Serialize(object o, StringBuilder sb)
        {
            // A value that is not a DynamicJsonObject becomes null here, so the ToString call
            // below throws.
            AjaxPro.JSONParser.DynamicJsonObject dynamicObject = o as AjaxPro.JSONParser.DynamicJsonObject;
            sb.Append(dynamicObject.ToString());
        }
    }
}
