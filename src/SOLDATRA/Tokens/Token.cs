/*
 * Defines the lexical token classes of the SQL parser. Each token keeps its text in _value, which
 * AssignMatch normally sets from a regular expression match; a constructor sets it instead when a
 * token is made in code. Subclasses override AssignMatch to pull out a named group or to decode
 * data, or override Value to fix the text. Operator tokens also expose a fresh LogicalSchema
 * operator object, and the arithmetic ones a priority as well.
 */
using System.Text.RegularExpressions;
using Common;
using SOLDATRA.Parser;

namespace SOLDATRA.Tokens
{
    internal abstract class Token
    {
        /// <summary>
        /// Token text. It stays null for tokens that are neither matched nor given text by a
        /// constructor.
        /// </summary>
        protected string _value;
        public virtual string Value => _value;
        /// <summary>
        /// Source position, set by whoever creates the token; nothing here assigns it.
        /// </summary>
        public SourceLocation Location { get; set; }
        /// <summary>
        /// By default the token takes the whole matched text.
        /// </summary>
        public virtual void AssignMatch(System.Text.RegularExpressions.Match match) { _value = match.Value; }
    }

    internal class StartOfFile : Token { }
    /// <summary>
    /// Value is always "$", whatever AssignMatch stored.
    /// </summary>
    internal class EndOfFile : Token { override public string Value => "$"; }

    internal class Identifier : Token
    {
        public Identifier()
        {

        }

        /// <summary>
        /// Used for identifiers built in code rather than matched.
        /// </summary>
        public Identifier(string id)
        {
            _value = id;
        }
    }

    internal class QuotedIdentifier : Identifier
    {
        public override void AssignMatch(System.Text.RegularExpressions.Match match)
        {
            // Uses only the named group qi, trimmed; for example, a captured " Name " gives
            // "Name".
            string qi = match.Groups["qi"].Value;
            _value = qi.Trim();
        }
    }

    /// <summary>
    /// Variable and built-in variable tokens keep just the matched text.
    /// </summary>
    internal class VariableOrParameter : Token { }
    internal class BuiltInVariable : Token { }

    internal class Number : Token
    {
        public Number()
        {

        }

        /// <summary>
        /// Stores the decimal text of the given integer; for example, 42 gives "42".
        /// </summary>
        public Number(int number)
        {
            _value = number.ToString();
        }

        public Number(long number)
        {
            _value = number.ToString();
        }
    }
    internal class BinaryValue : Token
    {
        public byte[] Data { get; private set; }

        public BinaryValue()
        {

        }

        public BinaryValue(byte[] value)
        {
            // Fixed display text; the bytes themselves are kept in Data.
            _value = "(binary value)";
            Data = value;
        }

        public override void AssignMatch(Match match)
        {
            // Keeps the matched text as Value and the bytes converted from that text as Data.
            base.AssignMatch(match);
            Data = new Language.Converters.HexToByteArrayConverter().Convert(match.Value);
        }
    }
    internal class FloatValue : Token
    {
        public double Data { get; private set; }

        public FloatValue(double value)
        {
            // Value holds placeholder text; the number itself lives in Data.
            _value = "(float value)";
            Data = value;
        }
    }
    /// <summary>
    /// Number token whose text starts out as "1".
    /// </summary>
    internal class One : Number { public One() { _value = "1"; } }

    internal class Comma : Token { }
    internal class Dot : Token { }
    internal class EndOfStatement : Token { }
     
    internal class BracketOpen : Token { }
    internal class BracketClose : Token { }
    internal class CommentBegin : Token { }
    internal class CommentEnd : Token { }

    internal class QuotedString : Token
    {
        public QuotedString()
        {

        }

        public QuotedString(string s)
        {
            _value = s;
        }

        public override void AssignMatch(System.Text.RegularExpressions.Match match)
        {
            // Takes the named group qs and turns each doubled single quote into one; for example,
            // it''s becomes it's.
            string qs = match.Groups["qs"].Value;
            qs = qs.Replace("''", "'");
            _value = qs;
        }
    }

    internal class Equality : Token, IRelationOperator
    {
        /// <summary>
        /// Each read of Op creates a new operator instance, here and in every operator token below.
        /// </summary>
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareEqualityOperator();
    }
    
    internal class Inequality : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareInequalityOperator();
    }
    
    internal class Less : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareLessOperator();
    }
    
    internal class LessEqual : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareLessEqualOperator();
    }
    
    internal class GreaterEqual : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareGreaterEqualOperator();
    }
    
    internal class Greater : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.CompareGreaterOperator();
    }
    
    internal class Plus : Token, IArithmeticOperator
    {
        /// <summary>
        /// Plus and Minus share addition priority; Multiply, Modulo and Divide share multiplication
        /// priority.
        /// </summary>
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Addition;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.ArithmeticAdditionOperator();
    }
    
    internal class Minus : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Addition;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.ArithmeticSubtractionOperator();
    }

    internal class Multiply : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Multiplication;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.ArithmeticMultiplicationOperator();
    }

    internal class Modulo : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Multiplication;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.ArithmeticModuloOperator();
    }

    internal class Divide : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Multiplication;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.ArithmeticDivisionOperator();
    }
    
    
    
    internal class BitwiseOR : Token, IArithmeticOperator
    {
        /// <summary>
        /// The bitwise operators are also ranked at addition priority.
        /// </summary>
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Addition;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.BitwiseOROperator();
    }
    
    internal class BitwiseAND : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Addition;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.BitwiseANDOperator();
    }    
    
    internal class BitwiseNOT : Token, IArithmeticOperator
    {
        public LogicalSchema.OperatorPriority Priority => LogicalSchema.OperatorPriority.Addition;
        public LogicalSchema.Operator Op => new LogicalSchema.Operators.BitwiseNOTOperator();
    }
}
