/*
 * Holds the raw option name and value from SET OPTION and emits them unchanged as one option-set
 * operation. Neither string is checked here.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Options;

namespace SOLDATRA.Language.Statements.Options
{
  internal class SetOptionStatement : SOLDATRA.Language.Statements.Abstract.Statement
  {
    protected string Name { get; }
    protected string Value { get; }

    public SetOptionStatement(string name, string value)
    {
      this.Name = name;
      this.Value = value;
    }

    public override void Emit(SOLDATRA.Language.StatementContext context)
    {
      context.Emit(OptionSet.Create(this.Name, this.Value));
    }
  }
}
