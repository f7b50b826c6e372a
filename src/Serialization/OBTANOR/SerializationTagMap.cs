/*
 * Assigns tags and caches a Descriptor per container type, keyed both by type and by tag. A
 * container's tag is its 1-based position in TypeSet.GetTypes(). Element tags are 1-based
 * positions among a type's writable data members in declared order. For a type set [A, B], A gets
 * tag 1 and B gets tag 2. Both ends of a stream therefore need the same type order and member
 * order. The constructor builds every descriptor up front, because tag lookups only find
 * descriptors that already exist.
 */
using Common;
using Serialization.OBTANOR.Exceptions;
using Serialization.OBTANOR.TagMap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Serialization.OBTANOR
{
  public class SerializationTagMap
  {
    private readonly Dictionary<Type, Descriptor> _typemap = new Dictionary<Type, Descriptor>();
    private readonly Dictionary<int, Descriptor> _tagmap = new Dictionary<int, Descriptor>();

    public ITypeSet TypeSet { get; }

    public SerializationTagMap(ITypeSet typeset)
    {
      TypeSet = typeset;
      Populate();
    }

    /// <summary>
    /// Lists each container as its tag and type name, followed by one line per element with its tag
    /// and member name.
    /// </summary>
    public string ToDebugString()
    {
      var result = new StringBuilder();
      foreach (var t in TypeSet.GetTypes())
      {
        var d = GetDescriptor(t);
        result.AppendFormat("c [{0,5}] {1,-30}", d.Tag, d.ContainerType.Name); result.AppendLine();
        foreach (var e in d.Elements)
        {
          result.AppendFormat("m ({0,5}) · {1,-30}", e.Tag, e.Member.Name); result.AppendLine();
        }
      }

      return result.ToString();
    }

    /// <summary>
    /// Creates and registers a descriptor on first request, adding it to both dictionaries. A type
    /// absent from TypeSet throws InvalidOperationException from GetContainerTag.
    /// </summary>
    public Descriptor GetDescriptor(Type containertype)
    {
      Descriptor descriptor;
      var type = containertype;
      lock (_typemap)
      {
        if (!_typemap.TryGetValue(key: type, value: out descriptor))
        {
          descriptor = CreateDescriptor(type);
          _typemap.Add(type, descriptor);
          _tagmap.Add(descriptor.Tag, descriptor);
        }
      }
      return descriptor;
    }

    /// <summary>
    /// Never creates descriptors; unknown tags throw InvalidTagException.
    /// </summary>
    public Descriptor GetDescriptor(int tag)
    {
      lock (_tagmap)
      {
        if (_tagmap.TryGetValue(key: tag, value: out var d))
        {
          return d;
        }
        else throw new InvalidTagException("E4450-20: tag " + tag + " was not found.");
      }
    }

    private Descriptor CreateDescriptor(Type stype)
    {
      int ei = 0;
      var elements = new Dictionary<int, Element>();
      // Read-only members are skipped, and tags count from 1 over the members that remain.
      foreach (var f in stype.GetDataMembersInDeclaredOrder().Where(f => !f.IsReadOnly))
      {
        int i = ++ei;
        elements.Add(i, new Element(f, i));
      }

      int tag = GetContainerTag(stype);

      var descriptor = new Descriptor(stype, elements, tag);

      return descriptor;
    }

    /// <summary>
    /// j stays 0 unless the type is found, so 0 means not found; the third type in the set gets tag
    /// 3.
    /// </summary>
    private int GetContainerTag(Type type)
    {
      int i = 0;
      int j = 0;

      foreach (var t in TypeSet.GetTypes())
      {
        if (t == type) { j = i+1; break; }

        i++;
      }

      if (j == 0)
      {
        throw new InvalidOperationException("E4450-17: serializer type " + type.FullName.SQLIDQuote()
                                            + " was not found in typeset [" + TypeSet?.ToString() + "].");
      }

      return j;
    }

    private void Populate()
    {
      // Creates every descriptor only for its side effect of filling both maps; the list itself is
      // discarded.
      var map
        = this.TypeSet
        .GetTypes()
        .Select(t => this.GetDescriptor(t))
        .ToList();
    }

  }
}
