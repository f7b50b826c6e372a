/*
 * Class-only attribute that names the required access type as a Type; the type is stored as given
 * and is not checked.
 */
using System;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class)]
  public class PermissionRequirementAttribute: Attribute
  {
    public Type AccessType { get; private set; }

    public PermissionRequirementAttribute(Type accesstype)
      {
      AccessType=accesstype;
      }
  }
}
