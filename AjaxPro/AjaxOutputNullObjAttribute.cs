/*
 * Declares two marker attributes with no members, each allowed once on a class, field or property;
 * they carry no data or behaviour of their own.
 */
using System;

namespace AjaxPro
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public  class AjaxOutputNullObjAttribute:Attribute
    {
      public AjaxOutputNullObjAttribute()
      {
      }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class AjaxEmptyStringAttribute : Attribute
    {
        public AjaxEmptyStringAttribute()
        {
        }
    }
}
