using System;

namespace AjaxPro
{
    /// <summary>
    /// 方法执行时需要的Session状态
    /// </summary>
    public enum HttpSessionStateRequirement
    {
        None,
        ReadWrite
    }

    /// <summary>
    /// Marks a public instance method as callable through the ajax handler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AjaxMethodAttribute : Attribute
    {
        public HttpSessionStateRequirement Requirement { get; private set; }

        public AjaxMethodAttribute(HttpSessionStateRequirement requirement)
        {
            this.Requirement = requirement;
        }
    }
}
