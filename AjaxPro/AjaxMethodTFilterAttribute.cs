/*
 * Attribute whose IsValid accepts a type only when its short Name exactly and case-sensitively
 * matches one of the constructor strings; an empty list matches nothing.
 */
using System;

namespace AjaxPro
{
    public class AjaxMethodTFilterAttribute : Attribute, IAjaxMethodTFilter
    {
        private string[] Args;

        public AjaxMethodTFilterAttribute(params string[] args)
        {
            Args = args;
        }

        bool IAjaxMethodTFilter.IsValid(Type type)
        {
            foreach (string arg in Args)
            {
                if (type.Name == arg)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
