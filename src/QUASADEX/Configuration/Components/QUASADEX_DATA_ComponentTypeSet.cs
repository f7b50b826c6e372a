/*
 * Lists, with typeof, database and command types in one private static array: record-set
 * descriptors, pagination and column results, error info, command results, a converter and a SQL
 * query builder.
 */
using System;


namespace QUASADEX.Configuration.Components
{
    public class QUASADEX_DATA_ComponentTypeSet
    {
        /// <summary>
        /// typeof(RecordSource&lt;&gt;) names the open generic definition itself, with no type
        /// argument bound.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(QUASADEX.Database.RecordSetDescriptorFactory),
            typeof(QUASADEX.Commands.Database.Results.RecordSetPaginationResult),
            typeof(QUASADEX.Commands.Database.Results.ColumnHeaderDescriptor),
            typeof(QUASADEX.Commands.RecordSource<>),
            typeof(QUASADEX.Commands.Errors.ExceptionErrorInfo),
            typeof(QUASADEX.Commands.CommandResult),
            typeof(QUASADEX.Commands.Workspace.ActionMenuCommandList),
            typeof(QUASADEX.Converter.ErrorInfoBasicConverter),

            typeof(QUASADEX.Database.SqlQueryBuilder),
        };
    }
}
