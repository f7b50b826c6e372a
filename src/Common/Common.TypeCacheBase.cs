namespace Common;

using System;
using System.Collections.Generic;
using System.Linq;
using Common.CodeGeneration;
using System.Reflection;
using System.Security;

public abstract class TypeCacheBase
{
  /// <summary>
  /// Returns the sequence of values which lookup using the suffix.
  /// </summary>
  /// <param name="suffix">
  /// The key to look up.  May not be <see langword="null"/>.
  /// </param>
  /// <returns>
  /// All of the matching values which exist within the collection.  If
  /// none match, then the sequence is empty.
  /// </returns>
  public abstract IEnumerable<Type> LookupSuffix(string suffix);

  /// <summary>
  /// An operation to register the string form of all of the factories of
  /// this type recognized within the entire application to the table when
  /// your own cache is initially constructed.
  /// </summary>
  public abstract void RegisterFactories();

  protected abstract StringTrieTableReader ValidateTable();
  protected StringTrieTableReader Table => _table.Value;

  /// <summary>
  /// The table is built lazily on first access to Table rather than here. That way ValidateTable
  /// can use state a derived constructor sets.
  /// </summary>
  public TypeCacheBase()
    {
      _table = new (ValidateTable);
    }
  protected void Warning(string message)
    {
      Log.CreateWarning().
        WithHeader(message).
        WithStackTrace().
        Submit();
    }
  /// <summary>
  /// Unresolved references are skipped with a warning.
  /// </summary>
  public IEnumerable<Type> ReadAll()
    {
      foreach (var typeref in Table.ReadAll())
        {
          var t = GetType(typeref);
          if (t is not null)
            {
              yield return t;
            }
          else
            {
              Warning("W3351-01: type reference " + typeref.SQLIDQuote() + " was not resolved.");
            }
        }
    }
  /// <summary>
  /// Splits at the first comma only, so "A.B, Lib, X=y" gives "A.B" and "Lib, X=y". A reference
  /// with no comma throws InvalidOperationException.
  /// </summary>
  public static Type? GetType(string typeref)
    {
      var split = (from s in typeref.Split(new[]{','}, 2) select s.Trim()).ToArray();
      return GetType(split.First(),split.Skip(1).First());
    }
  public static Type? GetType(string fullname, string assemblyname)
    {
      Type? result;
      // Null comes back when the assembly can't be found or when the type is missing from a
      // loaded assembly.
      Assembly a;
      try
        {
          a = Assembly.Load(assemblyname);
        }
      catch (System.IO.FileNotFoundException)
        {
          return null;
        }
      result = a.GetType(fullname);
      return result;
    }
  /// <summary>
  /// Same as ReadAll, but unresolved references are skipped without a warning.
  /// </summary>
  protected IEnumerable<Type> Lookup(string suffix)
    {
      foreach (var typeref in Table.Lookup(suffix))
        {
          var t = GetType(typeref);
          if (t is not null)
            {
              yield return t;
            }
        }
    }

  private readonly Lazy<StringTrieTableReader> _table;
}
