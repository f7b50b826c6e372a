/*
 * Reconciles the data types of two operand buckets by wrapping exactly one of them in an
 * ImplicitConversion toward the other's type. Implement tries left-to-right first, then
 * right-to-left. ConversionExists is the rule table: it allows a conversion from an undefined type
 * to anything, and from INT to BIGINT.
 */
using Common;
using SOLDATRA.DataTypes;
using SOLDATRA.Language;
using SOLDATRA.Language.Expressions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Conversion
{
    /// <summary>
    /// Implicitly converts a combination of expression buckets,
    /// required for a certain operation. This class does not manage
    /// datatype conversions required by casting.
    /// </summary>
    class AutomaticTypeConversion
    {
        /// <summary>
        /// Both buckets are passed by ref, so the caller's operands are replaced in place. When
        /// neither direction exists, both are left unchanged, a warning is logged and false is
        /// returned. Example: an INT left and a BIGINT right wrap the left as BIGINT.
        /// </summary>
        public bool Implement(ref Bucket bleft, ref Bucket bright)
        {   
            var matched = false;
            var dtleft = bleft.GetDataType();
            var dtright = bright.GetDataType();

            if (ConversionExists(dtleft, dtright))
            {
                bleft = new ImplicitConversion(bleft, dtright);
                matched = true;
            }
            else if (ConversionExists(dtright, dtleft))
            {
                bright = new ImplicitConversion(bright, dtleft);
                matched = true;
            }
            else
            {
                Log.Warning("W4252-03: no implicit type conversion for ({0}, {1}).", dtleft, dtright);
            }

            return matched;
        }

        /// <summary>
        /// The checks use "is", so subclasses of INT and BIGINT also match. When both sides are
        /// undefined, the left side is wrapped because it is tested first.
        /// </summary>
        private bool ConversionExists(IDataType left, IDataType right)
        {
            bool matched = false;

            if (left is UndefinedDataType)
            {
                matched = true;
            }
            else if (left is INT && right is BIGINT) 
            {
                matched = true;
            }

            return matched;
        }
    }
}
