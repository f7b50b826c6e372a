namespace Common;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using RTC = System.Runtime.CompilerServices;

/// <summary>
/// A collection of distinct types.
/// </summary>
/// <remarks>
/// Instances of this collection are immutable once constructed.
/// </remarks>
public class TypeCollection : IEnumerable<Type>
{
  /// <summary>
  /// A readonly sequence of types.
  /// </summary>
  public IEnumerable<Type> Types => _typelist;

  /// <summary>
  /// The number of types contained in the collection.
  /// </summary>
  public int Count => _typelist.Length;

  /// <summary>
  /// Constructs a <see cref="TypeCollection"/> from the provided types,
  /// skipping duplicates and types rejected by <see cref="OnAddType"/>.
  /// </summary>
  /// <param name="types">
  /// A collection of types.  The collection may be empty, but the value
  /// may not be <see langword="null"/>.
  /// </param>
  public TypeCollection(IEnumerable<Type> types)
    {
      _typeset = new();
      var typelist = new List<Type>();
      foreach (var type in types)
        {
          // The set records every distinct type before OnAddType decides. Contains is therefore
          // true even for rejected types, and a rejected duplicate isn't offered again.
          if (_typeset.Add(type))
            {
              // Called from the constructor, before any derived constructor body runs. Overrides
              // can't rely on derived fields.
              if (OnAddType(type))
                {
                  typelist.Add(type);
                }
            }
        }
      // Types keep the order of their first occurrence.
      _typelist = typelist.ToArray();
    }
  public TypeCollection(params Type[] types)
    : this((IEnumerable<Type>)types)
    {
    }
  public override string ToString() => "TypeCollection(" + GetHashCode() + ")";
  public bool Contains(Type type) => _typeset.Contains(type);

  protected virtual bool OnAddType(Type type)
    {
      return true;
    }
  public IEnumerator<Type> GetEnumerator() => _typelist.AsEnumerable().GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => _typelist.GetEnumerator();
  protected readonly Type[] _typelist;
  private readonly HashSet<Type> _typeset;
}
