/*
 * Shared base for SELECT-style statements. It keeps flags for whether the query is an assignment,
 * a scalar expression or quantified. Validate runs the base checks, then rebuilds Values,
 * expanding column wildcards for top-level queries and fixing the assignment flag from the first
 * accepted value. GetReparseableString writes the query back as SELECT text.
 */
using Common;
using System;
using System.Linq;
using SOLDATRA.Diagnostics;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Queries;

namespace SOLDATRA.Language.Statements.Abstract
{
	abstract class DataQueryStatement : DataStatement
	{
		private bool _isassignment = false;
		private bool _isquantified = false;
		private bool _isexpression = false;
		/// <summary>
		/// Set once SetIsAssignment has fixed _isassignment.
		/// </summary>
		private bool _waset = false;

		public sealed override bool IsAssignment => _isassignment;
		public override bool IsExpression => _isexpression;
		public sealed override bool IsQuantified => _isquantified;

		public bool IsSubQuery => ParentStatement != null;

		protected override IParentResolutionContext ParentRC => ParentStatement;

		public virtual DataStatement ParentStatement => null;


		public void SetQuantified()
		{
			// Allowed only when there is no procedure context, and only once. It also marks the
			// query as an expression, so it fails if SetIsExpression already ran.
			RuntimeChecking.Check(ProcedureRC == null, null);

			RuntimeChecking.Check(!_isquantified, null);

			SetIsExpression();

			_isquantified = true;
		}

		public void SetIsExpression()
		{
			RuntimeChecking.Check(!_isexpression, null);

			_isexpression = true;
		}

		protected void SetIsAssignment(bool value)
		{
			// The first call fixes the flag, and a later call with the other value keeps it and
			// only warns; for example, an assignment followed by a plain column leaves
			// IsAssignment true.
			if (_waset && value != _isassignment)
			{
				Log.Warning("W2138-28: SQL query contain assignments and expressions, expression results will be ignored.");
			}
			else
			{
				_isassignment = value;
				_waset = true;
			}
		}



		public override IDataType GetDataType()
		{
			return IsExpression ? Values.First().GetDataType() : base.GetDataType();
		}

		public override void Validate(ISQLResolutionContext nc)
		{

			base.Validate(nc);

			ValidateValueList();
		}

		private void ValidateValueList()
		{
			ValueList validvalues = new ValueList();

			foreach (var value in Values)
			{
				Bucket member = this.ValidateBucket(value);

				if (member is ColumnWildcard)
				{
					//tolerated only in subqueries
					if (IsSubQuery || IsExpression)
					{
						validvalues.Add(member);
					}
					else
					{
						// A top-level wildcard becomes one QueryColumn per column of each SELECT
						// table owned by this statement, so tables of 3 and 2 columns give 5
						// values. Wildcards never touch the assignment flag.
						foreach (var source in Tables.Where(t => t.Origin == this).Where(t => t.Action == TableAction.SELECT))
						{
							foreach (var attribute in source.Table.Columns)
							{
								validvalues.Add(new QueryColumn(source, attribute));
							}
						}
					}
				}
				else if (member != null)
				{
					SetIsAssignment(member is VariableAssignment);

					validvalues.Add(member);
				}
				else
				{
					throw new ArgumentException("E2467-33: SQL query value " + value.ToSQL().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " [" + value.GetType().Name + "] was not accepted.");
				}

			}

			// Values is swapped in only after every value has been accepted.
			Values = validvalues;

		}


		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("SELECT ");

			var delim = string.Empty;

			foreach (var value in Values)
			{
				sb.Append(delim);
				value?.GetReparseableString(sb);
				delim = ", ";
			}

			if (Tables.Any())
			{
				sb.Append(" FROM ");
				foreach (var source in Sources.OfType<ISQLRewriteElement>())
				{
					sb.Write(source);
				}
			}

			if (!Condition.IsEmpty)
			{
				sb.Append(" WHERE ");
				Condition.GetReparseableString(sb);
			}

			if (Grouping != null)
			{
				sb.Append(" GROUP BY ");
				Grouping.GetReparseableString(sb);

			}

			if (Ordering != null)
			{
				sb.Append(" ORDER BY ");
				Ordering.GetReparseableString(sb);
			}
		}

	}
}
