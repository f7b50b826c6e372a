/*
 * Carries the tag map and either a writer or a reader through one serialization pass. The other
 * stream member stays null, depending on which constructor was used. Dispose does nothing, so the
 * caller's writer or reader is left open.
 */
using System;
using System.IO;

namespace Serialization.OBTANOR
{
  public class SerializationContext : IDisposable
  {
    public BinaryWriter Writer { get; }
    public BinaryReader Reader { get; }
    public SerializationTagMap Map { get; }

    #region Constructors

    public SerializationContext(SerializationTagMap map, BinaryWriter writer)
    {
      Map = map;
      Writer = writer;
    }

    public SerializationContext(SerializationTagMap map, BinaryReader reader)
    {
      Map = map;
      Reader = reader;
    }

    #endregion

    #region IDisposable Implementation

    public void Dispose()
    {

    }

    #endregion
  }
}
