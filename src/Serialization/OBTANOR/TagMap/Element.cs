/*
 * Pairs one data member with its element tag. The member's write and read delegates are chosen
 * lazily on first use through the serializer's selection methods. This defers type checks and
 * NotSupportedException until serialization.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.OBTANOR.TagMap
{
  public class Element
  {
    #region Properties

    public int Tag { get; }
    public FieldOrPropertyMember Member { get; }

    public string Name => Member.Name;

    public ElementWrite Write => _write.Value;
    private readonly Lazy<ElementWrite> _write;

    public ElementRead Read => _read.Value;
    private readonly Lazy<ElementRead> _read;

    /// <summary>
    /// Every element counts as optional, so writers that find no value skip it rather than throw.
    /// </summary>
    public bool Optional => true;
    #endregion

    #region Constructors

    public Element(FieldOrPropertyMember member, int tag)
    {
      Tag = tag;
      Member = member;
      _write = new Lazy<ElementWrite>(() => S4450SerializerBase.GetElementWriter(this));
      _read = new Lazy<ElementRead>(() => S4450SerializerBase.GetElementReader(this));
    }

    #endregion
    #region Value Collection Support

    /// <summary>
    /// Accepts only List&lt;T&gt;, matched by generic type definition; List&lt;string&gt; gives
    /// string, while arrays or other collections throw InvalidOperationException.
    /// </summary>
    public Type GetElementType()
    {
      var genericlist = typeof(List<>);
      var memtype = Member.Type;
      if (memtype.IsGenericType && memtype.GetGenericTypeDefinition()?.FullName == genericlist.FullName)
      {
        return memtype.GenericTypeArguments.First();
      }
      else throw new InvalidOperationException("E4451-04: not a suitable collection.");
    }

    #endregion

    public override string ToString() => "Element(" + Member.Name + ")";
  }
}
