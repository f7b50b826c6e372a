/*
 * Picks the statement generator for a data statement by testing its runtime type in a fixed order:
 * query, insert, update, delete. Inserts split two ways: one that carries a source query becomes a
 * query loop that inserts each row, and one without a source becomes a single-row insert. Any
 * other statement type raises NotSupportedException. After a generator is chosen, a debug trace is
 * requested, gated by ShowVerbose.
 */
namespace SOLDATRA.Parser.Generate
{
    using System;
    using Common;
    using SOLDATRA.Interfaces;
    using SOLDATRA.Language;
    using SOLDATRA.Language.DML;
    using SOLDATRA.Language.Statements.Abstract;

    internal class GeneratorSelector
    {
        /// <summary>
        /// Fixed at false, so the trace requested by Select builds no log entry.
        /// </summary>
        protected static bool ShowVerbose
        {
            get
            {
                return false;
            }
        }
        public override string ToString()
        {
            return GetType().Name;
        }
        /// <summary>
        /// Builds and submits a debug entry only when condition is true: the class name is
        /// left-aligned in a 30-character column ahead of the message, and data is attached.
        /// </summary>
        protected static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(GeneratorSelector), message).WithData(data).Submit();
            }
        }
        public static IStatementGenerator Select(StatementContext context, DataStatement statement)
        {
            IStatementGenerator result;
            if (statement is DataQueryStatement)
            {
                result = new SelectStatementGenerator4205(context, statement as DataQueryStatement);
            }
            else
            {
                if (statement is InsertStatement)
                {
                    InsertStatement insertStatement = statement as InsertStatement;
                    DataQueryStatement dataQueryStatement = insertStatement.Source;
                    // A non-null Source means INSERT ... SELECT, handled by the query-loop
                    // generator; a null Source means a plain VALUES insert.
                    if (dataQueryStatement != null)
                    {
                        result = new InsertSelectStatementGenerator(context, insertStatement, dataQueryStatement);
                    }
                    else
                    {
                        result = new InsertValuesStatementGenerator(context, insertStatement);
                    }
                }
                else
                {
                    if (statement is UpdateStatement)
                    {
                        result = new UpdateStatementGenerator(context, statement as UpdateStatement);
                    }
                    else
                    {
                        if (statement is DeleteStatement)
                        {
                            result = new DeleteStatementGenerator(context, statement as DeleteStatement);
                        }
                        else
                        {
                            // Reached only when the statement is none of the four handled types.
                            throw new NotSupportedException("E4203-20: no generator for [" + statement + "].");
                        }
                    }
                }
            }
            GeneratorSelector.Trace(GeneratorSelector.ShowVerbose, "M4203-21: statement [" + statement + "] using generator [" + result + "] ...", new object[0]);
            return result;
        }
    }
}
