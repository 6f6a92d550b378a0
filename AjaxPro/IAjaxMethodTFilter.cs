using System;

namespace AjaxPro
{
    /// <summary>
    /// An attribute on an ajax method that decides for which requested types the method is callable.
    /// </summary>
    public interface IAjaxMethodTFilter
    {
        bool IsValid(Type type);
    }
}
