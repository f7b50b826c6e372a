namespace SOLDATRA.Language.Expressions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Abstract;
    using LogicalSchema;
    using Op.Flow;
    using Op.Load;

    /// <summary>
    /// CASE WHEN condition THEN value ... [ELSE value] END: the conditions are tested in order
    /// and the value of the first true one is the result; without ELSE the result is NULL. All
    /// values share the type of the first.
    /// </summary>
    class SearchedCaseExpression : Bucket, IGenerateCode, IBucketContainer
    {
        private readonly List<Tuple<Bucket, Bucket>> _alternatives = new List<Tuple<Bucket, Bucket>>();

        public Bucket Default { get; private set; }

        public void AddAlternative(Bucket condition, Bucket value)
        {
            _alternatives.Add(Tuple.Create(condition, value));
        }

        public void AddDefault(Bucket value)
        {
            Default = value;
        }

        public override IDataType GetDataType() => _dt ?? _alternatives.First().Item2.GetDataType();

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            for (int i = 0; i < _alternatives.Count; i++)
                _alternatives[i] = Tuple.Create(nc.ValidateBucket(_alternatives[i].Item1), nc.ValidateBucket(_alternatives[i].Item2));
            if (Default != null) Default = nc.ValidateBucket(Default);
        }

        public override void AllocateVariables(StatementContext context)
        {
            foreach (var b in ((IBucketContainer)this).GetDescendants()) b.AllocateVariables(context);
            base.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("CASE");
            foreach (var a in _alternatives)
            {
                sb.Append(" WHEN ");
                a.Item1.GetReparseableString(sb);
                sb.Append(" THEN ");
                a.Item2.GetReparseableString(sb);
            }
            if (Default != null)
            {
                sb.Append(" ELSE ");
                Default.GetReparseableString(sb);
            }
            sb.Append(" END");
        }

        public void Emit(StatementContext context)
        {
            var end = context.CreateLabel();
            foreach (var a in _alternatives)
            {
                var next = context.CreateLabel();
                context.Emit(a.Item1);
                context.Emit(new BranchIfFalse(next));
                context.Emit(a.Item2);
                context.Emit(new Jump(end));
                context.SetLabel(next);
            }
            if (Default != null) context.Emit(Default);
            else context.Emit(new LoadNull());
            context.SetLabel(end);
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            foreach (var a in _alternatives)
            {
                yield return a.Item1;
                yield return a.Item2;
            }
            if (Default != null) yield return Default;
        }
    }
}
