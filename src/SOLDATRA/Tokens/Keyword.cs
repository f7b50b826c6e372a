/*
 * Declares SQL keyword tokens as empty subclasses of an abstract Keyword token. Each keyword is
 * told apart only by its class, and its text comes from the Token base.
 */
namespace SOLDATRA.Tokens
{
    /// <summary>
    /// Common base, so a type check for Keyword matches every keyword class below.
    /// </summary>
    abstract class Keyword : Token
    {

    }

    /// <summary>
    /// Statement and clause keywords. The groups below add control flow, constraints, null tests,
    /// ordering and joins.
    /// </summary>
    class SELECT : Keyword { }
    class FROM : Keyword { }
    class CREATE : Keyword { }
    class TABLE : Keyword { }
    class PROCEDURE : Keyword { }
    class SCHEMA : Keyword { }
    class WHERE : Keyword { }
    class ADD : Keyword { }
    class AND : Keyword { }
    class INSERT : Keyword { }
    class INTO : Keyword { }
    class VALUES : Keyword { }
    class DELETE : Keyword { }
    class UPDATE : Keyword { }

    class RETURN : Keyword { }
    class GO : Keyword { }

    class AS : Keyword { }
    class CONSTRAINT : Keyword { }

    class DECLARE : Keyword { }
    class SET : Keyword { }

    class NULL : Keyword { }
    class NOT : Keyword { }
    class IDENTITY : Keyword { }
    class PRIMARY : Keyword { }
    class UNIQUE : Keyword { }
    class KEY : Keyword { }

    class OR : Keyword { }
    class IF : Keyword { }
    class ELSE : Keyword { }

    class BEGIN : Keyword { }
    class END : Keyword { }

    class PRINT : Keyword { }

    class IN : Keyword { }
    class IS : Keyword { }

    class WHILE : Keyword { }
    class BREAK : Keyword { }
    
    class EXECUTE : Keyword { }

    class ASC : Keyword { }
    class DESC : Keyword { }

    class INNER : Keyword { }
    class OUTER : Keyword { }
    class JOIN : Keyword { }

    class ON : Keyword { }

    class ORDER : Keyword { }
}
