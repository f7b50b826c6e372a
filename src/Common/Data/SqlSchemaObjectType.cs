using System;

namespace Common.Data
{
    /// <summary>
    /// Kinds of schema object an installer can create. Flags, so a template's kinds can be OR-ed
    /// together and checked against a host at once.
    /// </summary>
    [Flags]
    public enum SqlSchemaObjectType
    {
        none = 0,
        table = 1,
        procedure = 2,
        function = 4,
        view = 8
    }
}
