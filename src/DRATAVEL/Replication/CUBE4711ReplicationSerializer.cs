using Common;
using DRATAVEL.Configuration.Interfaces;
using Serialization.OBTANOR;
using System;

namespace DRATAVEL.Replication
{
  /// <summary>
  /// A factory class that produces the OBTANOR tag map associated
  /// with the data streaming format version 3 for all retention
  /// objects.
  /// </summary>
  public class CUBE4711ReplicationSerializer : S4450SerializerBase
  {
    /// <inheritdoc/>
    public override SerializationTagMap Map { get => _tagmap.Value; }

    /// <summary>
    /// The map is built once, on first read of Map, and shared by every instance; Lazy makes that
    /// first build thread-safe.
    /// </summary>
    static Lazy<SerializationTagMap> _tagmap = new Lazy<SerializationTagMap>(ValidateTagMap);

    private static SerializationTagMap ValidateTagMap()
    {
      return new SerializationTagMap(new CUBE4711ReplicationTypeSet());
    }

    /// <summary>
    /// Ensure that the serialization map is visible at run time along with the types
    /// that are expected by the replication serializer.
    /// </summary>
    public static void Initialize()
    {
      // Reading Map forces the lazy tag map to be built now, so the replication types are
      // registered before any stream is read or written.
      var initializer = new CUBE4711ReplicationSerializer().Map;
    }
  }
}
