/*
 * Assembles a paged SQL select statement and a count statement for a record set described by
 * column descriptors. Subclasses supply From and the descriptor, and they may override the
 * defaults or any Build step. Each clause is built lazily on first read and then cached, so
 * filters and pagination must be supplied through the With methods before SqlText, SqlCountText or
 * any clause is read. Both statements share the same FROM, WHERE and GROUP BY pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QUASADEX.Commands.Database;
using QUASADEX.Commands.Database.Parameters;
using Common;
using Common.Data;

namespace QUASADEX.Database
{
  public abstract class SqlQueryBuilder
  {
    /// <summary>
    /// Reading Columns forces the descriptor, which calls BuildRecordSetDescriptor; the base
    /// version throws, so a subclass must override that method or Descriptor.
    /// </summary>
    public IReadOnlyList<ColumnDescriptor> Columns => Descriptor.Columns;
    protected IReadOnlyDictionary<string, ColumnDescriptor> ColumnMap => _columnmap.Value;
    protected string Condition => _condition.Value;
    protected virtual string DefaultSortingKey => null;

    protected virtual bool DefaultSortDescending => false;

    public virtual RecordSetDescriptor Descriptor => _descriptor.Value;
    public virtual bool EnablePaginationByDefault => true;
    public virtual bool EnableCountQuery => true;
    protected RecordSetFilteringParameters Filtering => _filtering;
    protected string GroupBy => _groupby.Value;

    /// <summary>
    /// Hidden filters still constrain the query, but they do not make IsFiltered true.
    /// </summary>
    public bool IsFiltered => Filtering.Filters.Any(e => !e.IsHidden);

    protected string Offset => _offset.Value;

    public string OrderBy => _orderby.Value;

    public RecordSetPaginationParameters Pagination => _pagination.Value;

    protected string SelectList => _selectlist.Value;
    public string SqlText => _sqltext.Value;
    public string SqlCountText => _sqlcounttext.Value;

    /// <summary>
    /// The base page-size bounds are 5, 20 and 500; subclasses can override each one.
    /// </summary>
    protected virtual int TopMinimum => TOP_MIN;
    protected virtual int TopDefault => TOP_DEFAULT;
    protected virtual int TopMaximum => TOP_MAX;

    protected virtual bool UseGroupByDefault => false;

    /// <summary>
    /// Only delegates are wired here and nothing is built yet, so the virtual Build overrides run
    /// on first read, after the subclass constructor has finished.
    /// </summary>
    public SqlQueryBuilder()
      {
      _sqltext=new Lazy<string>(BuildSqlText);
      _sqlcounttext=new Lazy<string>(BuildSqlCountText);
      _selectlist=new Lazy<string>(BuildSelectList);
      _condition=new Lazy<string>(BuildCondition);
      _offset=new Lazy<string>(BuildOffset);
      _orderby=new Lazy<string>(BuildOrderBy);
      _groupby=new Lazy<string>(BuildGroupBy);
      _filtering=new RecordSetFilteringParameters();
      _columnmap=new Lazy<Dictionary<string, ColumnDescriptor>>(BuildColumnMap);
      _pagination=new Lazy<RecordSetPaginationParameters>(ValidatePagination);
      _descriptor=new Lazy<RecordSetDescriptor>(BuildRecordSetDescriptor);
      }

    protected abstract string From { get; }
    public override string ToString() => GetType().Name;

    /// <summary>
    /// Logs a debug entry only when condition holds, with the builder's type name left-aligned in a
    /// 30-character field.
    /// </summary>
    protected void Trace(bool condition, string message, params object[] data)
      {
      if(condition)
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }

    protected void Warning(string message)
      {
      Log.CreateWarning().WithHeader(message).Submit();
      }

    protected void Check(bool condition, string message=null)
      {
      if(!condition)
        throw new ApplicationException(message ?? "E4422-09: SQL query builder check failed.");
      }

    /// <summary>
    /// Appends the argument's filters to this builder's own list, so repeated calls accumulate; a
    /// null argument or a null Filters list is ignored.
    /// </summary>
    public SqlQueryBuilder WithFiltering(RecordSetFilteringParameters filtering)
      {
      if(filtering?.Filters !=null)
        Filtering.Filters.AddRange(filtering.Filters);

      return this;
      }

    /// <summary>
    /// A null condition later becomes an is null test instead of an equality test.
    /// </summary>
    public SqlQueryBuilder WithFiltering(string property, string condition, bool ishidden=false)
      {
      Filtering.Filters.Add(new RecordSetFilterArgument() { Property=property, Condition=condition, IsHidden=ishidden} );
      return this;
      }

    public SqlQueryBuilder WithFiltering(string property, int condition, bool ishidden=false)
      {
      return WithFiltering(property, condition.ToString(), ishidden);
      }

    /// <summary>
    /// Refused once Pagination has been read, because the validated result is already cached; note
    /// that ValidatePagination later changes the passed object's Top in place.
    /// </summary>
    public SqlQueryBuilder WithPagination(RecordSetPaginationParameters pagination)
      {
      Check(!_pagination.IsValueCreated);
      _paginationargument=pagination;
      return this;
      }

    public virtual IEnumerable<object> Apply(DbCommandContext db)
      {
      throw new NotSupportedException($"E3536-08: query builder [{this}] does not support Apply().");
      }

    /// <summary>
    /// A Top of 0 means unset and becomes TopDefault; any other value is clamped, so with the base
    /// bounds 3 becomes 5 and 1000 becomes 500. When no argument was given, a default page of
    /// TopDefault rows is created only if EnablePaginationByDefault is true; otherwise Pagination
    /// stays null and no offset clause is produced.
    /// </summary>
    private RecordSetPaginationParameters ValidatePagination()
      {
      var paginationargument=_paginationargument;
      if(paginationargument !=null)
        paginationargument.Top=paginationargument.Top==0 ? TopDefault : ValidateTop(paginationargument.Top);

      if(paginationargument ==null && EnablePaginationByDefault)
        paginationargument=new RecordSetPaginationParameters() { Top=TopDefault };

      return paginationargument;
      }

    private int ValidateTop(int argument)
      {
      argument=Math.Max(argument, TopMinimum);
      argument=Math.Min(argument, TopMaximum);
      return argument;
      }

    protected virtual RecordSetDescriptor BuildRecordSetDescriptor()
      {
      throw new NotImplementedException($"E4128-10: query builder [{this}] did not provide a record-set descriptor.");
      }

    /// <summary>
    /// A name that contains a dot, or that is the keyword KEY, is quoted with SQLIDQuote. A
    /// non-null DataName replaces the name entirely, and a DataPrefix is prepended with a dot; for
    /// example, name Total with DataName sum(x) and prefix t gives t.sum(x).
    /// </summary>
    protected virtual string BuildSelectColumn(ColumnDescriptor c)
      {
      var name=c.Name;

      if(name.Contains('.') || IsKeyword(name))
        name=name.SQLIDQuote();

      return (c.DataPrefix==null ? null : c.DataPrefix + ".") + (c.DataName ?? name);
      }

    /// <summary>
    /// Computed columns are left out of the select list, and the remaining columns are joined with
    /// a line-broken comma.
    /// </summary>
    protected virtual string BuildSelectList() => 
      Columns.Where(c => !c.IsComputed).Select(BuildSelectColumn).ToSeparatorList(CR_COMMA);

    /// <summary>
    /// Every filter must be accepted; if a filter's property is one that BuildConditionFilter
    /// rejects, the whole build stops with an ArgumentException.
    /// </summary>
    protected virtual void BuildConditionList(SqlConditionBuilder conditionlist)
      {
      foreach(var e in Filtering.Filters)
        if(!BuildConditionFilter(conditionlist, e.Property, e.Condition))
          throw new ArgumentException($"E3532-06: query builder [{GetType().Name}] filter property {e.Property.Quote()} was not supported.");
      }

    /// <summary>
    /// The filter property is matched against column names, not data names, and the column's select
    /// expression is tested for equality with the quoted condition. It returns false for unknown
    /// properties so that the caller can reject them.
    /// </summary>
    protected virtual bool BuildConditionFilter(SqlConditionBuilder conditionlist, string property, string condition)
      {
      var z=false;
      if(ColumnMap.TryGetValue(property, out var c))
        {
        var expr=BuildSelectColumn(c);
        var value=condition==null ? " is null" : " = " + condition.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
        conditionlist.Add(expr + value);
        z=true;
        }

      return z;
      }

    /// <summary>
    /// A fresh condition builder is used each time, seeded with 1 = 1, so with no filters the
    /// result is just 1 = 1.
    /// </summary>
    protected virtual string BuildCondition()
      {
      var conditionlist=new SqlConditionBuilder().WithColumnMap(LookupColumn);
      BuildConditionList(conditionlist);
      return conditionlist.ConditionText;
      }

    /// <summary>
    /// The sort direction follows the pagination only when the pagination names a sorting key;
    /// otherwise DefaultSortingKey and DefaultSortDescending are used together. For example, a null
    /// SortingKey with SortDescending true and a default key of Name sorts by Name ascending.
    /// Reading Pagination here fixes the pagination, so WithPagination fails after this point.
    /// </summary>
    protected virtual string BuildOrderBy()
      {
      string z=null;
      var sortingkey = Pagination?.SortingKey ?? DefaultSortingKey;
      var sortdescending = Pagination?.SortingKey==null ? DefaultSortDescending : Pagination?.SortDescending ?? false;

      if(sortingkey!=null)
        z=BuildOrderByFromSorting(sortingkey, sortdescending);

      return z;
      }

    /// <summary>
    /// An unknown sorting key only logs a warning and yields null, so the query gets no order by
    /// and, as a result, no offset either.
    /// </summary>
    protected virtual string BuildOrderByFromSorting(string sortingkey, bool descending)
      {
      string z=null;

      if(ColumnMap.TryGetValue(sortingkey, out var tdc))
        z=BuildSelectColumn(tdc) + (descending ? " DESC" : "");
      else
        Warning($"W3536-03: query builder sorting-key argument {sortingkey.Quote()} was not matched with a logical column.");

      return z;
      }

    protected virtual string BuildGroupBy()
      {
      string z=null;
      if(UseGroupByDefault)
        z=BuildDefaultGroupBy();
      return z;
      }

    /// <summary>
    /// Groups by every non-aggregate column in its select form, including computed columns, which
    /// the select list leaves out.
    /// </summary>
    private string BuildDefaultGroupBy()
      {
      string z=null;
      if(UseGroupByDefault)
        z=Columns.Where(c => !c.IsAggregate).Select(c => BuildSelectColumn(c)).ToSeparatorList();

      return z;
      }

    /// <summary>
    /// Example: Skip 40 and Top 20 give "offset 40 rows fetch next 20 rows only".
    /// </summary>
    protected virtual string BuildOffset()
      {
      string z=null;
      if(Pagination !=null)
        z=OFFSET_PREFIX + Pagination.Skip + OFFSET_SUFFIX + Pagination.Top + Q_ROWS;

      return z;
      }

    /// <summary>
    /// Clauses are concatenated in SQL order, and null pieces drop out of the concatenation. The
    /// offset clause appears only together with an order by. With no filters, a table T and columns
    /// a and b, the result is "select a\n , b\n from T\n where 1 = 1".
    /// </summary>
    protected virtual string BuildSqlText()
      {
      var z =
        Q_SELECT + SelectList +
        Q_FROM + From +
        Q_WHERE + Condition +
        (GroupBy==null ? null : Q_GROUPBY + GroupBy) +
        (OrderBy==null ? null : Q_ORDERBY + OrderBy) +
        (OrderBy==null || Offset==null ? null : Q_OFFSET + Offset);

      return z;
      }

    /// <summary>
    /// Order by and offset are ignored here. With a group by, the statement counts groups by
    /// wrapping "select 1 ... group by" in a derived table aliased g; without one, it counts rows
    /// directly, and Q_SELECT_COUNT already ends in from.
    /// </summary>
    protected virtual string BuildSqlCountText()
      {
      var z = GroupBy==null
        ? Q_SELECT_COUNT + From + Q_WHERE + Condition
        : Q_SELECT_COUNT + "(" + Q_SELECT + "1" + Q_FROM + From + Q_WHERE + Condition + Q_GROUPBY + GroupBy + ") g";
      return z;
      }

    /// <summary>
    /// Keys are column names; two columns with the same name make Dictionary.Add throw on first use
    /// of ColumnMap.
    /// </summary>
    private Dictionary<string, ColumnDescriptor> BuildColumnMap()
      {
      var z = new Dictionary<string, ColumnDescriptor>();
      foreach(var e in Columns)
        z.Add(e.Name, e);

      return z;
      }

    /// <summary>
    /// Returns null for an unknown name instead of throwing; it is handed to each condition builder
    /// as its column map.
    /// </summary>
    private ColumnDescriptor LookupColumn(string name)
      {
      ColumnMap.TryGetValue(name, out var valuecd);
      return valuecd;
      }

    /// <summary>
    /// KEY is the only word treated as a keyword, matched case-insensitively through ToUpper.
    /// </summary>
    private bool IsKeyword(string name)
      {
      var z=false;
      switch(name.ToUpper())
        {
        case "KEY":
          z=true;
          break;
        }

      return z;
      }

    private const int TOP_MIN=5;
    private const int TOP_DEFAULT=20;
    private const int TOP_MAX=500;

    private const string CR_COMMA="\n , ";
    private const string Q_SELECT="select ";
    private const string Q_SELECT_COUNT="select count(*)\n from ";
    private const string Q_FROM="\n from ";
    private const string Q_WHERE="\n where ";
    private const string Q_GROUPBY="\n group by ";
    private const string Q_ORDERBY="\n order by ";
    /// <summary>
    /// Holds only a line break, because Offset already starts with its own offset keyword.
    /// </summary>
    private const string Q_OFFSET="\n ";
    private const string OFFSET_PREFIX="offset ";
    private const string OFFSET_SUFFIX=" rows fetch next ";
    private const string Q_ROWS=" rows only";

    private readonly Lazy<Dictionary<string, ColumnDescriptor>> _columnmap;
    private readonly Lazy<RecordSetPaginationParameters> _pagination;
    /// <summary>
    /// The raw argument from WithPagination, null until that method is called; ValidatePagination
    /// reads it once and may change its Top.
    /// </summary>
    private RecordSetPaginationParameters _paginationargument;
    private readonly RecordSetFilteringParameters _filtering;
    private readonly Lazy<RecordSetDescriptor> _descriptor;
    private readonly Lazy<string> _sqlcounttext;
    private readonly Lazy<string> _selectlist;
    private readonly Lazy<string> _condition;
    private readonly Lazy<string> _orderby;
    private readonly Lazy<string> _offset;
    private readonly Lazy<string> _sqltext;
    private readonly Lazy<string> _groupby;
    }
}
