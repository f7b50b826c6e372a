/*
 * Extension methods that let code holding a general resolution context ask for a specific lookup
 * (column, table, alias, schema or procedure). Each lookup casts the context to a narrower context
 * interface and delegates to it, throwing NotSupportedException when the context does not
 * implement that interface. Validate dispatches on the kind of argument, and ValidateBucket and
 * GetColumnDefinition are built on Validate and GetColumn.
 */
namespace SOLDATRA.Language.Abstract
{
    using System;
    using LogicalSchema;

    static class ISQLResolutionContextExtensions
    {
        /// <summary>
        /// An ISQLResolutionItem may return a replacement, so callers must use the returned value.
        /// An ISQLResolutionElement is validated in place and comes back as the same object.
        /// Anything else, including null, is returned unchanged without validation.
        /// </summary>
        public static object Validate(this ISQLResolutionContext nc, object argument)
        {
            ISQLResolutionItem field = argument as ISQLResolutionItem;
            if (field != null)
                argument = field.Validate(nc);
            else
            {
                ISQLResolutionElement element = argument as ISQLResolutionElement;
                if (element != null)
                    element.Validate(nc);
            }

            return argument;
        }

        public static Bucket ValidateBucket(this ISQLResolutionContext nc, Bucket argument)
        {
            // A null argument passes through Validate as null, so it fails this check too. So does
            // an item whose validation returns something that is not a Bucket.
            Bucket ret = nc.Validate(argument) as Bucket;
            if (ret == null)
                throw new InvalidOperationException("E4204-10: expected [Bucket] result.");

            return ret;
        }

        public static IColumn GetColumn(this ISQLResolutionContext nc, object argument)
        {
            // Every lookup below follows this shape: the lookup works only if the concrete context
            // also implements the matching narrower interface.
            ISQLColumnResolutionContext cnc = nc as ISQLColumnResolutionContext;
            if (cnc != null)
                return cnc.GetColumn(argument);

            throw new NotSupportedException();
        }

        public static ITableDefinition GetTable(this ISQLResolutionContext nc, object argument)
        {
            ISQLTableResolutionContext tnc = nc as ISQLTableResolutionContext;
            if( tnc != null )
                return tnc.GetTable(argument);

            throw new NotSupportedException( "E4414-22: cannot resolve table in [" + nc + "]." );
        }

        public static IColumnDefinition GetColumnDefinition(this ISQLResolutionContext nc, object argument)
        {
            // A query column is unwrapped to its underlying Definition. The final cast throws
            // InvalidCastException if the resolved column is neither an IColumnDefinition nor a
            // query column with a definition, and it passes null through.
            IColumn colname = nc.GetColumn(argument);
            IQueryColumn qcolname = colname as IQueryColumn;
            if (qcolname != null)
                colname = qcolname.Definition;
            return (IColumnDefinition)colname;
        }

        public static ITableAlias GetAlias(this ISQLResolutionContext nc, object argument)
        {
            ISQLAliasResolutionContext anc = nc as ISQLAliasResolutionContext;
            if (anc != null)
                return anc.GetAlias(argument);
            throw new NotSupportedException();
        }

        public static ISchema GetSchema(this ISQLResolutionContext nc, string schemaname)
        {
            ISQLSchemaResolutionContext snc = nc as ISQLSchemaResolutionContext;
            if (snc != null)
                return snc.GetSchema(schemaname);
            throw new NotSupportedException();
        }

        public static IProcedure GetProcedure(this ISQLResolutionContext nc, string procname)
        {
            ISQLProcedureResolutionContext snc = nc as ISQLProcedureResolutionContext;
            if (snc != null)
                return snc.GetProcedure(procname);
            
            throw new NotSupportedException("E4413-20: context [" + nc + "] does not support procedure resolution.");
        }
    }
}
