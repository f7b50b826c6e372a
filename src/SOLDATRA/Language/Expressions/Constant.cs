namespace SOLDATRA.Language.Expressions
{
    using System;
    using System.Linq;
    using LogicalSchema;
    using Op.Load;
    using Tokens;

    /// <summary>
    /// A literal from the SQL text: a number, a string, a float or a binary value, with the type
    /// ConstantSyntax gave it. Its value goes to the library through a load instruction.
    /// </summary>
    class Constant : Bucket
    {
        /// <summary>
        /// The integer 0, as RETURN without an expression gives it.
        /// </summary>
        public static Constant Zero => new Constant(new Number(0), Factory.DataTypeFactory.INT);

        public Token Token { get; }

        public Constant(Token token, IDataType datatype) : base(datatype)
        {
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }

        protected override bool GetIsConstant() => true;

        /// <summary>
        /// The value as the library loads it: INT, BIGINT, FLOAT, string or bytes.
        /// </summary>
        public object Value
        {
            get
            {
                switch (Token)
                {
                    case Number _:
                        var l = long.Parse(Token.Value);
                        return BucketDataType.TypeID == PhysicalSchema.DataTypeIdentifier.INT ? (object)(int)l : l;
                    case FloatValue f: return f.Data;
                    case BinaryValue b: return b.Data;
                    default: return Token.Value;
                }
            }
        }

        public LoadInstruction GetLoadInstruction()
        {
            switch (Value)
            {
                case int i: return new LoadInt32(i);
                case long l: return new LoadInt64(l);
                case double d: return new LoadFloat(d);
                case byte[] b: return new LoadBinary(b);
                default: return new LoadString((string)Value);
            }
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            switch (Token)
            {
                case QuotedString _:
                    sb.Append("'" + Token.Value.Replace("'", "''") + "'");
                    break;
                case FloatValue f:
                    sb.Append(f.Data.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case BinaryValue b:
                    sb.Append("0x" + string.Concat(b.Data.Select(x => x.ToString("X2"))));
                    break;
                default:
                    sb.Append(Token.Value);
                    break;
            }
        }
    }
}
