namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Operator codes of the BinaryOperation and UnaryOperation instructions.
	/// </summary>
	public enum OperatorIdentifier
	{
		Undefined = 0,
		ArithmeticAddition,
		ArithmeticSubtraction,
		ArithmeticMultiplication,
		ArithmeticDivision,
		ArithmeticModulo,
		ArithmeticNegation,
		CompareEquality,
		CompareInequality,
		CompareLess,
		CompareLessEqual,
		CompareGreaterEqual,
		CompareGreater,
		LogicalAND,
		LogicalOR,
		LogicalNOT,
		BitwiseAND,
		BitwiseOR,
		BitwiseNOT,
		IsNull,
		Like,
	}
}
