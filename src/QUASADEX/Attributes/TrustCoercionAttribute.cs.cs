using System;
using QUASADEX;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class)]
  public class TrustCoercionAttribute : Attribute
  {
    public TrustCoercionAttribute()
      {
      }
  }
}
