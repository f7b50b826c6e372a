/*
 * Splits a one- or two-part table name: one part sets only TableName, leaving SchemaName null, two
 * parts give schema then table, and zero or more than two parts throw.
 */
using System.Linq;
using System.Collections.Generic;

using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using System;

namespace SOLDATRA.Language.Schemas
{
    internal class UnresolvedName :
                    IQualifiedName
    {
          public string
          SchemaName { get; private set; }

          public string
          TableName { get; private set; }

          public UnresolvedName(string name) : this(new[] { name }) { }

          public UnresolvedName(IEnumerable<string> names)
          {
              var c = names.Count();

              if (c > 2) throw new ArgumentException("table name does not accept more than two elements.");

              if (c == 1)
              { TableName = names.First(); }
              else if (c == 2)
              {
                  SchemaName = names.First();
                  TableName = names.Last();
              }
              else
                  throw new ArgumentException();
          }

          /// <summary>
          /// Shows only the table part, even when a schema part is present.
          /// </summary>
          public override string ToString()
       { return "UnresolvedTableName(" + TableName + ")"; }
    }
}
