/*
 * Inherits all CREATE PROCEDURE parsing from ProcedureSyntax, adding no members.
 */
namespace SOLDATRA.Language.Syntax
{
  class CreateProcedureSyntax : ProcedureSyntax
  {
  }
}
