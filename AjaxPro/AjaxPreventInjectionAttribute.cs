using System;

namespace AjaxPro
{
    /// <summary>
    /// 指定是否需要防止ajax注入漏洞的检查
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AjaxPreventInjectionAttribute : Attribute
    {
        /// <summary>
        /// 启用防止ajax 注入漏洞检查
        /// </summary>
        public bool Enable { get; set; }
        
        /// <param name="enable">启用防止ajax 注入漏洞</param>
        public AjaxPreventInjectionAttribute(bool enable)
        {
            // The attribute only records the flag; whoever reads it decides whether false turns
            // the check off.
            this.Enable = enable;
        }
    }
}
