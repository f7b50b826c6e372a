/*
 * Concrete operator classes, each an empty type whose identity and spellings come from the
 * Operator base. Marker interfaces record arity and operand kind, and modulo and the bitwise
 * operators lack FloatOperator. Equality and the ordering comparisons report through GetKind
 * whether an operand acts as a key or a range bound. The ordering comparisons also override Flip
 * to give the mirrored operator for swapped operands.
 */
using SOLDATRA.QueryPlanning;

namespace SOLDATRA.LogicalSchema.Operators
{
    internal sealed class IdentityOperator : Operator
    {
        public IdentityOperator()
        {
        }
    }

    //
    // compare
    //

    internal class CompareEqualityOperator : Abstract.CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// Equality makes the argument a key whatever the permutation.
        /// </summary>
        public ArgumentKind GetKind(int permutation) => new KeyArgument();

        public CompareEqualityOperator()
        {
        }
    }

    /// <summary>
    /// Inequality does not implement IOperatorArgumentKind, so it reports no key or bound kind.
    /// </summary>
    internal class CompareInequalityOperator : Abstract.CompareOperator
    {
        public CompareInequalityOperator()
        {
        }
    }

    internal class CompareLessOperator : Abstract.CompareOperator, IOperatorArgumentKind
    {
        public ArgumentKind GetKind(int permutation)
        {
            // In a < b, b bounds a from above and a bounds b from below, both exclusively.
            // Permutation 0 therefore gives the upper-bound kind and any other value gives the
            // lower one.
            if (permutation == 0)
                return new UpperExclusiveBoundArgument();
            else
                return new LowerExclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            // Swapping the operands of a < b gives b > a; each call returns a new instance.
            return new CompareGreaterOperator();
        }

        public CompareLessOperator()
        {
        }
    }

    internal class CompareLessEqualOperator : Abstract.CompareOperator, IOperatorArgumentKind
    {
        public ArgumentKind GetKind(int permutation)
        {
            // Same pattern as Less but inclusive: in a <= b, b is an inclusive upper bound of a.
            if (permutation == 0)
                return new UpperInclusiveBoundArgument();
            else
                return new LowerInclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            // a <= b is the same test as b >= a.
            return new CompareGreaterEqualOperator();
        }

        public CompareLessEqualOperator()
        {
        }
    }

    internal class CompareGreaterEqualOperator : Abstract.CompareOperator, IOperatorArgumentKind
    {
        public ArgumentKind GetKind(int permutation)
        {
            // The mirror of LessEqual: permutation 0 gives an inclusive lower bound.
            if (permutation == 0)
                return new LowerInclusiveBoundArgument();
            else
                return new UpperInclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            // GreaterEqual and LessEqual flip into each other, as Greater and Less do, so flipping
            // twice gives back the original kind of operator.
            return new CompareLessEqualOperator();
        }

        public CompareGreaterEqualOperator()
        {
        }
    }

    internal class CompareGreaterOperator : Abstract.CompareOperator, IOperatorArgumentKind
    {
        public ArgumentKind GetKind(int permutation)
        {
            if (permutation == 0)
                return new LowerExclusiveBoundArgument();
            else
                return new UpperExclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            return new CompareLessOperator();
        }

        public CompareGreaterOperator()
        {
        }
    }

    //
    // logic
    //

    public abstract class LogicalOperator : Operator
    {

        protected LogicalOperator()
        {
        }
    }

    public class LogicalANDOperator : LogicalOperator,
        BinaryOperator
    {
        public LogicalANDOperator()
        {
        }
    }

    public class LogicalOROperator : LogicalOperator,
        BinaryOperator
    {
        public LogicalOROperator()
        {
        }
    }

    public class LogicalNOTOperator : LogicalOperator,
        UnaryOperator
    {
        public LogicalNOTOperator()
        {
        }
    }

    /// <summary>
    /// IS NULL is unary and belongs to no family base, so it carries no arithmetic or comparison
    /// markers.
    /// </summary>
    internal class IsNullOperator : Operator, UnaryOperator
    {
        public IsNullOperator()
        {
        }
    }

    public class LikeOperator : Operator, BinaryOperator
    {
        public LikeOperator()
        {
        }
    }

    //
    // Binary arithm extended
    //

    
    public class ArithmeticAdditionOperator : Abstract.ArithmeticOperator, FloatOperator
    {
        public ArithmeticAdditionOperator()
        {
        }
    }

    internal class ArithmeticMultiplicationOperator : Abstract.ArithmeticOperator, FloatOperator
    {
        public ArithmeticMultiplicationOperator()
        {
        }
    }

    internal class ArithmeticSubtractionOperator : Abstract.ArithmeticOperator, FloatOperator
    {
        public ArithmeticSubtractionOperator()
        {
        }
    }

    /// <summary>
    /// Modulo lacks FloatOperator, unlike the other binary arithmetic operators.
    /// </summary>
    internal class ArithmeticModuloOperator : Abstract.ArithmeticOperator
    {
        public ArithmeticModuloOperator()
        {
        }
    }

    internal class ArithmeticDivisionOperator : Abstract.ArithmeticOperator, FloatOperator
    {
        public ArithmeticDivisionOperator()
        {
        }
    }

    //
    // unary
    //

    internal class ArithmeticNegationOperator : Operator, FloatOperator, UnaryOperator
    {
        public ArithmeticNegationOperator()
        {
        }
    }

    //
    //  Logical operations on bits.
    //  

    internal abstract class BitwiseOperator : Operator, NumericOperator
    {
        protected BitwiseOperator()
        {
        }
    }

    /// <summary>
    /// OR and AND are binary and NOT is unary; all three inherit NumericOperator without
    /// FloatOperator.
    /// </summary>
    internal class BitwiseOROperator : BitwiseOperator, BinaryOperator
    {
        public BitwiseOROperator()
        {
        }
    }

    internal class BitwiseANDOperator : BitwiseOperator, BinaryOperator
    {
        public BitwiseANDOperator()
        {
        }
    }

    internal class BitwiseNOTOperator : BitwiseOperator, UnaryOperator
    {
        public BitwiseNOTOperator()
        {
        }
    }
}
