/*
 * Attached to a data member; a non-null Serializer type makes the serializer use that custom
 * serializer for the member.
 */
using System;

namespace Serialization.OBTANOR
{
  public class SerializerFlagsAttribute : Attribute
  {
    public bool Optional { get; }
    public Type Serializer { get; }


    public SerializerFlagsAttribute(bool optional = false, Type serializer = null)
    {
      Optional = optional;
      Serializer = serializer;
    }
  }
}
