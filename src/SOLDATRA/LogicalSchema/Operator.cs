/*
 * Base class for operators, whose identity comes from a factory lookup on the runtime type. That
 * identifier drives two spellings. GetCString gives C-style symbols and returns null for
 * identifiers it does not list. GetReparseableString gives SQL spellings and falls back to
 * ToString. Flip returns the same instance unless a subclass overrides it, as the ordering
 * comparisons do.
 */
using Common;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.QueryPlanning;

namespace SOLDATRA.LogicalSchema
{
    public abstract class Operator : IOperator
    {
        /// <summary>
        /// Each call repeats the factory lookup; nothing is cached here.
        /// </summary>
        public OperatorIdentifier GetIdentifier() => OperatorFactory.GetIdentifier(GetType());

        public string GetCString() {
            switch (GetIdentifier())
            {
                case OperatorIdentifier.ArithmeticAddition: return "+";
                case OperatorIdentifier.ArithmeticSubtraction: return "-";
                case OperatorIdentifier.ArithmeticDivision: return "/";
                case OperatorIdentifier.ArithmeticModulo: return "%";
                case OperatorIdentifier.ArithmeticMultiplication: return "*";

                // Equality and inequality are spelled == and != here, but = and <> in
                // GetReparseableString.
                case OperatorIdentifier.CompareEquality: return "==";
                case OperatorIdentifier.CompareInequality: return "!=";
                case OperatorIdentifier.CompareLess: return "<";
                case OperatorIdentifier.CompareLessEqual: return "<=";
                case OperatorIdentifier.CompareGreaterEqual: return ">=";
                case OperatorIdentifier.CompareGreater: return ">";

                case OperatorIdentifier.LogicalAND: return "&&";
                case OperatorIdentifier.LogicalNOT: return "!";
                case OperatorIdentifier.LogicalOR: return "||";

                case OperatorIdentifier.BitwiseAND: return "&";
                case OperatorIdentifier.BitwiseNOT: return "~";
                case OperatorIdentifier.BitwiseOR: return "|";
            }

            // Null is returned for any identifier not listed, for example ArithmeticNegation,
            // IsNull or Like, so callers must handle a missing spelling.
            return null;
        }

        public string GetReparseableString()
        {
            switch (GetIdentifier())
            {
                case OperatorIdentifier.ArithmeticAddition: return "+";
                case OperatorIdentifier.ArithmeticSubtraction: return "-";
                case OperatorIdentifier.ArithmeticDivision: return "/";
                case OperatorIdentifier.ArithmeticModulo: return "%";
                case OperatorIdentifier.ArithmeticMultiplication: return "*";
                // Negation shares "-" with subtraction, so the string alone does not show whether
                // the operator is unary or binary.
                case OperatorIdentifier.ArithmeticNegation: return "-";

                case OperatorIdentifier.CompareEquality: return "=";
                case OperatorIdentifier.CompareInequality: return "<>";
                case OperatorIdentifier.CompareLess: return "<";
                case OperatorIdentifier.CompareLessEqual: return "<=";
                case OperatorIdentifier.CompareGreaterEqual: return ">=";
                case OperatorIdentifier.CompareGreater: return ">";

                case OperatorIdentifier.LogicalAND: return "AND";
                case OperatorIdentifier.LogicalNOT: return "NOT";
                case OperatorIdentifier.LogicalOR: return "OR";

                case OperatorIdentifier.BitwiseNOT: return "~";
                case OperatorIdentifier.BitwiseAND: return "&";
                case OperatorIdentifier.BitwiseOR: return "|";

                case OperatorIdentifier.IsNull: return "IS NULL";
                // Inequality uses the SQL spelling <> with the other comparisons above.
                case OperatorIdentifier.Like: return "LIKE";
            }

            // all else would be a failure and 
            // would immediately stand out during testing.
            //
            return ToString();
        }

        /// <summary>
        /// Returning this keeps the operator when operands are swapped, e.g. a = b becomes b = a;
        /// the ordering comparisons override it.
        /// </summary>
        public virtual IOperator Flip() => this;
    }
}
