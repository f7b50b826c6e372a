/*
 * Collects SQL condition fragments and joins them, with CR_AND as the separator, into a single
 * where-clause text. The list starts with 1 = 1, so the text is never empty and every added
 * fragment can follow an and. The text is built once, on the first read of ConditionText, and Add
 * throws after that, so all fragments must be added before the text is read.
 */
using System;
using System.Collections.Generic;
using QUASADEX.Commands.Database;
using Common;

namespace QUASADEX.Database
{
  public class SqlConditionBuilder
  {
    protected Func<string, ColumnDescriptor> ColumnLookup { get; private set; }
    public string ConditionText => _conditiontext.Value;

    public SqlConditionBuilder()
      {
      _conditions=new List<string>();
      _conditiontext=new Lazy<string>(BuildConditionText);
      _conditions.Add("1 = 1");
      }

    public SqlConditionBuilder WithColumnMap(Func<string, ColumnDescriptor> lookup)
      {
      ColumnLookup=lookup;
      return this;
      }

    /// <summary>
    /// Fragments are stored verbatim, with no quoting or validation; quoting any values is the
    /// caller's job.
    /// </summary>
    public void Add(string expression)
      {
      if(_conditiontext.IsValueCreated)
        throw new InvalidOperationException("E3532-07: condition builder was already evaluated.");

      _conditions.Add(expression);
      }

    private string BuildConditionText() => _conditions.ToSeparatorList(CR_AND);

    private const string CR_AND="\n and ";

    private readonly Lazy<string> _conditiontext;
    private readonly List<string> _conditions;
    }
}
