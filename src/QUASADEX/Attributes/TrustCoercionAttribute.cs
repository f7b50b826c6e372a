/*
 * Data-free class marker; only whether a class carries it has meaning.
 */
using System;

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
