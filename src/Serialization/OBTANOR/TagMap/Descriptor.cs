/*
 * Describes one container type: its tag, and its elements keyed by element tag so the reader can
 * resolve each tag it reads. Elements is a live view over Map.Values.
 */
using System;
using System.Collections.Generic;

namespace Serialization.OBTANOR.TagMap
{
  public class Descriptor
  {
    #region Properties

    public Type ContainerType { get; }
    public IEnumerable<Element> Elements => Map.Values;
    public Dictionary<int, Element> Map { get; }
    public int Tag { get; }

    #endregion

    #region Constructors

    public Descriptor(Type stype, Dictionary<int, Element> map, int tag)
    {
      Tag = tag;
      Map = map;
      ContainerType = stype;
    }

    #endregion
  }
}
