/*
 * Data-free marker for fields or properties; only its presence on a member carries meaning.
 */
using System;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property)]
  public class SerializationExcludeAttribute : Attribute
  {
    public SerializationExcludeAttribute()
      {
      }
  }
}
