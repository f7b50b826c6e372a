/*
 * A procedure parameter is a Variable that also has a position and an optional default value,
 * which Procedure's rewrite writes out after " = ".
 */
using SOLDATRA.LogicalSchema;


namespace SOLDATRA.Language.Procedures
{
    internal class Parameter : Variable, IParameter
    {
        public int ParameterIndex { get; set; }

        public object DefaultValue { get; set; }

        public Parameter(string name, IDataType type)
            : base(name, type)
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
