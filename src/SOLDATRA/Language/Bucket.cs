using SOLDATRA.Language.Expressions;
using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Relations;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using System.Diagnostics;

namespace SOLDATRA.Language
{
    internal class Bucket : ISQLRewriteElement, ISQLResolutionElement, ISQLRewriteable, IAllocateVariables
    {
        protected IDataType _dt;

        public SourceLocation StartPosition { get; set; }
        public SourceLocation EndPosition { get; set; }

        public bool IsConstant { get { return GetIsConstant(); } }
        public virtual bool IsAggregateResult => false;

        public virtual IDataType BucketDataType
        {
            get
            {
                if (_dt == null)
                    _dt = GetDataType();
                return _dt;
            }
        }

        public Bucket()
        {
        }

        public Bucket(IDataType datatype) : this()
        {
            _dt = datatype;
        }

        protected virtual bool Verbose => false;

        protected void Trace(string message, params object[] data)
        {
    #if DEBUG
            if (Verbose)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType(), message).WithData(data).Submit();
    #endif
        }

        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        public virtual void Validate(Abstract.ISQLResolutionContext nc)
        {
        }

        public virtual void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("(E4196-02: [GetReparseableString] not implemented for [" + this.GetType().Name + "].)");
        }

        public string GetReparseableString()
        {
            var sb = new SOLDATRA.Parser.RewriteContext();
            GetReparseableString(sb);
            return sb.ToString();
        }

        public void SetDataType(IDataType dt)
        {
            _dt = dt;
        }

        public virtual IDataType GetDataType()
        {
            if (_dt == null)
                throw new ParserStatusException(
                    DB_STATUS.E_TYPE_UNDEFINED,
                    "E2150-02: SQL: datatype for bucket [" + GetType().Name + "] in "
                    + GetReparseableString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is undefined.");
            return _dt;
        }

        protected virtual bool GetIsConstant() => false;
        public virtual void AllocateVariables(StatementContext context)
        {
        }
    }
}
