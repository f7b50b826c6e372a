/*
 * Models a predicate that applies one binary operator to two buckets. Validate resolves both
 * operands and, when their type IDs differ, lets AutomaticTypeConversion rewrite either side; Emit
 * then pushes left, right and the operation. Each operand that is a query column yields a search
 * argument, computed once on first request, and the relation can be marked as covered by one key
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLDATRA.Exceptions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.LogicalSchema;

using BinaryOpStack = SOLDATRA.Op.Stack.BinaryOperation;
using SOLDATRA.Op.Stack;
using SOLDATRA.QueryPlanning;
using SOLDATRA.Conversion;
using SOLDATRA.Language.Queries;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.Language.Relations
{
    /// <summary>
    /// Represent a binary relational operator
    /// </summary>
    internal class BinaryRelation
       : Relation, ISearchArgumentSource, IBucketContainer, QueryPlanning.Plans.ISearchArgumentOrigin
    {
        private Bucket
          Left;

        private Bucket
          Right;

        public IOperator
          Op { get; }

        /// <summary>
        /// Built lazily so the arguments see Left and Right as they stand on first use, which after
        /// Validate are the validated and possibly converted operands; the array is then cached.
        /// </summary>
        private readonly Lazy<ISearchArgument[]>
          _searcharguments;

        protected ISearchArgument[] SearchArguments { get { return _searcharguments.Value; } }

        private ISearchArgument _coveringargument;
        public bool IsCovered { get { return _coveringargument != null; } }

        public BinaryRelation(Bucket left, Bucket right, IOperator op)
        {
            this.Left = left ?? throw new ArgumentNullException();
            this.Right = right ?? throw new ArgumentNullException();
            this.Op = op;
            _searcharguments = new Lazy<ISearchArgument[]>(() => ValidateSearchArguments().ToArray());
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants() => new[] { Left, Right };

        public override void Validate(ISQLResolutionContext nc)
        {
            this.Left = nc.ValidateBucket(Left);
            this.Right = nc.ValidateBucket(Right);

            // Only differing type IDs trigger conversion; Implement may replace Left or Right
            // through the refs, and a false result raises the incompatibility error.
            if (Left.BucketDataType.TypeID != Right.BucketDataType.TypeID)
            {
                var tp = new AutomaticTypeConversion();
                if (!tp.Implement(ref this.Left, ref this.Right))
                 { throw new IncompatibleDataTypeException("E4195-05: conversion required: " + Left.GetDataType().GetReparseableString() + ", " + Right.GetDataType().GetReparseableString() + " in " + this.GetReparseableString()); }
            }
        }

        public IEnumerable<ISearchArgument> QuerySearchArguments() => SearchArguments;

        private IEnumerable<ISearchArgument> ValidateSearchArguments()
        {
            if (this.Op is IOperatorArgumentKind op)
            {
                var args = new[] { this.Left, this.Right };
                // Each side is tried as the column: a left column gets GetKind(0) and Op, a right
                // column gets GetKind(1) and Op.Flip(), and two column operands give two
                // arguments. For `5 < t.a` only i = 1 matches, giving an argument for t.a against
                // 5 with Op.Flip().
                for (var i = 0; i < 2; i = i + 1)
                {
                    var arg = args[i];
                    if (arg is IQueryColumn first)
                    {
                        var second = args[(i + 1) % 2];
                        var kind = op.GetKind(i);
                        var effop = i == 0 ? this.Op : this.Op.Flip();
                        ISearchArgument sarg = new SearchArgument(first, second, kind, effop, this);
                        yield return sarg;
                    }
                }
            }
            else
            {
                // don't return any search arguments
            }
        }

        public void SetConveredByKeyArgument(ISearchArgument argument)
        {
            // A relation can be covered by at most one key argument; a second call fails the
            // runtime check.
            RuntimeChecking.Check(_coveringargument == null);
            _coveringargument = argument;
        }

        protected override bool GetIsConstant()
        {
            return this.Left.IsConstant && this.Right.IsConstant;
        }

        public override void Emit(StatementContext context)
        {
            context.Emit(Left);
            context.Emit(Right);
            // The operation is typed by Left alone, which relies on Validate having found equal
            // type IDs or converted the operands.
            context.Emit(new BinaryOpStack(this.Op, this.Left.BucketDataType));
        }

        public override void AllocateVariables(StatementContext context)
        {
            Left.AllocateVariables(context);
            Right.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            Left.GetReparseableString(sb);
            sb.Append(" " + this.Op.GetReparseableString() + " ");
            Right.GetReparseableString(sb);
        }
    }
}
