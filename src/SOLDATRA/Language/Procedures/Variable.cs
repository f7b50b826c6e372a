/*
 * A named, typed slot on a procedure's stack. StackIndex is assigned when Procedure.AddVariable
 * adds it. A null type is rejected, and the second constructor builds the type from an identifier
 * through DataTypeFactory. A rewrite writes only the variable's name.
 */
using SOLDATRA.Factory;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

using System;

namespace SOLDATRA.Language.Procedures
{
    internal class Variable : NamedObject, IVariable, IQueryConstant
    {
        public bool IsTemporary { get; set; }
        public int StackIndex { get; set; }
        /// <summary>
        /// Hides the base member and returns whatever GetDataType reports.
        /// </summary>
        public new IDataType DataType => base.GetDataType();

        public Variable(string name, IDataType type)
            : base(name, type)
        {
            if (type == null) throw new ArgumentNullException("type");
        }

        public Variable(string name, DataTypeIdentifier typeid)
            : this(name, DataTypeFactory.Create(typeid))
        {
        }

        protected override bool GetIsConstant()
        {
            return true; // variables are constant
        }

        public override void GetReparseableString(IRewriteContext writer)
        {
            writer.Append(this.Name);
        }
    }
}
