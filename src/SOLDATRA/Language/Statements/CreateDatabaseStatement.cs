/*
 * Emits one catalog mount operation built from the stored files directory and catalog name, with
 * the fixed string "default" as third argument.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Catalog;

namespace SOLDATRA.Language.Statements
{
  internal class CreateDatabaseStatement : Statement
  {
    public string FilesDirectory { get; set; }
    public string CatalogName { get; set; }

    public override void Emit(StatementContext context)
    {
      context.Emit(CatalogMount.Create(this.FilesDirectory, this.CatalogName, "default"));
    }
  }
}
