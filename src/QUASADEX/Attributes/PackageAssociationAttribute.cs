/*
 * Associates its target with a package identifier string kept in a read-only field; it declares no
 * usage restriction.
 */
using System;

namespace QUASADEX.Attributes
{
  public class PackageAssociationAttribute : Attribute
  {
    public readonly string Identifier;

    public PackageAssociationAttribute(string packageidentifier)
      {
      Identifier=packageidentifier;
      }
  }
}
