/*
 * Abstract bases that group operators by family: arithmetic operators are binary and numeric,
 * comparisons are binary, and protected constructors leave creation to subclasses.
 */
using SOLDATRA.Factory;
using SOLDATRA.Language;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.LogicalSchema.Operators.Abstract
{
    //
    // Arithmetic
    //

    public abstract class ArithmeticOperator : Operator,
        BinaryOperator, NumericOperator
    {
        protected ArithmeticOperator()
        {
        }
    }

    //
    // Relation: {<, <=, ==, !=, >=, >} 
    // 

    public abstract class CompareOperator : Operator,
        BinaryOperator
    {
        protected CompareOperator()
        {
        }
    }
}
