/*
 * Parser state types, all with empty constructors and no members, so they differ only by type.
 * Initial, CatalogParsing and AdHocParsing derive from SQLParserGeneralState. The others derive
 * from SQLParserState, directly or through SubQuery.
 */
using SOLDATRA.Extensions;

namespace SOLDATRA.Language.ParserStates
{

    sealed class Initial : SQLParserGeneralState
    {
        public Initial()
        {
        }
    }

    sealed class CatalogParsing : SQLParserGeneralState
    {
        public CatalogParsing()        
        {
        }
    }

    sealed class AdHocParsing : SQLParserGeneralState
    {
        public AdHocParsing()
        {
        }
    }

    sealed class SchemaElements : SQLParserState
    {
        public SchemaElements()
        {
        }
    }

    sealed class CatalogElement : SQLParserState
    {
        public CatalogElement()
        {
        }
    }

    sealed class ExpressionElement : SQLParserState
    {
        public ExpressionElement()
        {
        }
    }

    sealed class ProcedureElement : SQLParserState
    {
        public ProcedureElement()
        {
        }
    }

    sealed class StatementElement : SQLParserState
    {
        public StatementElement()
        {
        }
    }

    /// <summary>
    /// An abstract base that cannot be created directly. ExistsSubQuery and InSubQuery derive from
    /// it.
    /// </summary>
    abstract class SubQuery : SQLParserState
    {
        protected SubQuery()
        {
        }
    }

    sealed class ExistsSubQuery : SubQuery
    {
        public ExistsSubQuery()
        {
        }
    }

    sealed class InSubQuery : SubQuery
    {
        public InSubQuery()
        {
        }
    }
}
