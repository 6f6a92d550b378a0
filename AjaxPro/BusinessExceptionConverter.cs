/*
 * Turns a BusinessException into a JSON object for the client. Serialize writes Message, Type and
 * ErrorCode, and adds Stack, TargetSite and Source when the settings enable debugging. The Message
 * text comes from the global resources: ConvertResource derives a resource class name from the
 * error code, fetches the entry keyed by the full code through GetMultiLanguageText, then fills
 * its placeholders from the exception. If anything in that chain throws, the caught exception's
 * message is used as the Message instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ufida.T.EAP.ErrorInfo;
using System.Web;
using System.Text.RegularExpressions;

namespace AjaxPro
{
    public class BusinessExceptionConverter : IJavaScriptConverter
    {
        public BusinessExceptionConverter()
            : base()
        {
            this.m_AllowInheritance = true;
            this.m_serializableTypes = new Type[]{ typeof(Ufida.T.EAP.ErrorInfo.BusinessException)};
        }

        public override string Serialize(object o)
        {
            StringBuilder sb = new StringBuilder();
            this.Serialize(o, sb);
            return sb.ToString();
        }

        private string ConvertResource(BusinessException exc)
        {
            try
            {
                ResourceInfo resInfo = new ResourceInfo();
                string errorCode = exc.ErrorCode;

                // A code such as "AB_123" yields subsystem "AB"; a code with no underscore, or one
                // that starts with it, falls through to the regex.
                if (errorCode.IndexOf("_") > 0)
                {
                    int index = errorCode.IndexOf("_");
                    resInfo.SubsystemCode = errorCode.Substring(0, index);
                }
                else
                {
                    // \D* matches the leading run of non-digits, so "GL1024" gives "GL"; a code
                    // that starts with a digit gives an empty string, which makes
                    // GetMultiLanguageText throw and the catch return that message.
                    Regex leadingNonDigits = new Regex(@"\D*");
                    resInfo.SubsystemCode = leadingNonDigits.Match(errorCode).Value;
                }

                string textInfo = GetMultiLanguageText(resInfo.SubsystemCode, exc.ErrorCode);

                // {0} takes OperatingValue, and Variables fill {1}, {2} and so on in list order,
                // so Variables[0] replaces {1}.
                if (textInfo.Contains("{0}"))
                {
                    textInfo = textInfo.Replace("{0}", exc.OperatingValue);
                }
                if(exc.Variables!=null)
                {
                    for (int i = 0; i < exc.Variables.Count; i++)
                    {
                        textInfo = textInfo.Replace("{" + (i + 1) + "}", exc.Variables[i]);
                    }
                }
                return textInfo;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }


        public object GetGlobalResourceObject(string module, string resourceKey)
        {
            return System.Web.HttpContext.GetGlobalResourceObject(module, resourceKey);
        }


        public string GetMultiLanguageText(string module, string name)
        {
            if (string.IsNullOrEmpty(module) || string.IsNullOrEmpty(name))
            {
                // A null or empty module or name throws here; inside ConvertResource that
                // exception is caught and its message becomes the text.
                throw new ArgumentNullException();
            }

            object obj = HttpContext.GetGlobalResourceObject(module, name);
            if (obj == null)
            {
                throw new Exception("资源文件" + module + "的名为" + name + "的词条没有找到");
            }

            return obj.ToString();
        }

        public override void Serialize(object o,StringBuilder sb)
        {
            BusinessException exc = (BusinessException)o;
            sb.Append("{\"Message\":");
            JavaScriptUtil.QuoteString(this.ConvertResource(exc), sb);
            sb.Append(",\"Type\":");
            JavaScriptUtil.QuoteString(o.GetType().FullName, sb);
            sb.Append(",\"ErrorCode\":");
            JavaScriptUtil.QuoteString(exc.ErrorCode, sb);
            // Debug fields are appended only when debugging is enabled in the settings, and
            // TargetSite is left out when it is null.
            if (Utility.Settings.DebugEnabled)
            {
                sb.Append(",\"Stack\":");
                JavaScriptUtil.QuoteString(exc.StackTrace, sb);
                if (exc.TargetSite != null)
                {
                    sb.Append(",\"TargetSite\":");
                    JavaScriptUtil.QuoteString(exc.TargetSite.ToString(), sb);
                }
                sb.Append(",\"Source\":");
                JavaScriptUtil.QuoteString(exc.Source, sb);

            }
            sb.Append("}");
        }

        public override bool TrySerializeValue(object o, Type t, StringBuilder sb)
        {
            // Only BusinessException instances, including subclasses, are written by this
            // converter; any other value goes to the base implementation.
            BusinessException exc = o as BusinessException;
            if (exc != null)
            {
                Serialize(exc, sb);
                return true;
            }
            return base.TrySerializeValue(o, t, sb);
        }
    }
}
