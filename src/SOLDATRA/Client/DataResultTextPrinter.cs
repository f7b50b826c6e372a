/*
 * Renders every result set from a data reader as fixed-width, pipe-separated text rows, with a row
 * count after each set. Column widths and alignment come from each set's field types and are fixed
 * when its first row is read; each value is then formatted, cut to width and padded.
 * PrintCommandResults runs a command, builds the whole text and hands it once to the overridable
 * OutputRecord, which by default logs it at debug level.
 */
using System;
using System.Linq;
using System.Text;
using SOLDATRA.Interfaces;
using System.Net.Http;
using Common;
using System.Net.Http.Headers;
using System.Web;
using HtmlAgilityPack;
using System.Data;
using System.Data.Common;
using SOLDATRA.Records;

namespace SOLDATRA.Client
{
    public class DataResultTextPrinter
    {
        private class ColumnLayout
        {
            public bool RightAlign;
            public int Width;
        }

        public int PrintCommandResults(IDbCommand cmd)
        {
            var sb = new StringBuilder();
            int records = CommandResultsToString(sb, cmd);
            OutputRecord(sb.ToString());
            return records;
        }

        public int CommandResultsToString(StringBuilder sb, IDbCommand cmd)
        {
            // The reader is disposed once all result sets have been written, even when formatting
            // throws.
            using (IDataReader reader = cmd.ExecuteReader())
            {
                return CommandResultsToString(sb, reader);
            }
        }

        public int CommandResultsToString(StringBuilder sb, IDataReader reader)
        {
            // Counts rows across all result sets, while rows below counts only the current set.
            int records = 0;
            // A do-while, because the reader already sits on the first result set; NextResult is
            // called only after each set is drained.
            do
            {
                int rows = 0;
                bool first = true;
                ColumnLayout[] columns = null;
                int width = -1;
                while (reader.Read())
                {
                    // The layout is built from the first row, so a set with no rows prints only
                    // its "0 row(s)" line.
                    if (first)
                    {
                        first = false;
                        width = reader.FieldCount;
                        columns = new ColumnLayout[width];
                        for (int i = 0; i < width; i++)
                        {
                            Type type = reader.GetFieldType(i);
                            string name = reader.GetName(i);
                            var c = columns[i] = new ColumnLayout();
                            if (type == typeof(Int32) || type == typeof(Int64))
                            {
                                c.RightAlign = true;
                                c.Width = 7;
                            }
                            else if (type == typeof(DateTime))
                            {
                                c.Width = 27;
                            }
                            else if (type == typeof(string))
                            {
                                c.Width = 24;
                            }
                            else
                            {
                                c.Width = 32;
                            }
                        }
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.GetValue(i);
                        ColumnLayout column = columns[i];
                        string v = "NULL";
                        // A null value prints as NULL, padded but never truncated.
                        if (value != null)
                        {
                            if (value is byte[] bytes)
                            {
                                v = bytes.ToHex(0, int.MaxValue);
                            }
                            else if (value is DateTime dt)
                            {
                                v = dt.ToString("O");
                            }
                            else
                            {
                                v = value.ToString();
                            }
                            // Longer text is cut to the width minus 3 and given "...": a
                            // 30-character string in a 24-wide column keeps 21 characters plus the
                            // dots.
                            if (v.Length > column.Width)
                            {
                                v = v.Substring(0, column.Width - 3) + "...";
                            }
                        }
                        // After truncation and padding every cell is exactly Width characters, so
                        // rows line up between the pipes.
                        if (column.RightAlign)
                        {
                            v = v.PadLeft(column.Width);
                        }
                        else
                        {
                            v = v.PadRight(column.Width);
                        }
                        sb.Append("|");
                        sb.Append(v);
                    }
                    sb.AppendFormat("|\n");
                    ++records;
                    ++rows;
                }
                sb.AppendFormat("\n{0} row(s)\n\n", rows);
                first = true;
            }
            while(reader.NextResult());
            return records;
        }

        /// <summary>
        /// Subclasses can override this to send the text elsewhere; the default writes it through
        /// Log.Debug as a single entry.
        /// </summary>
        protected virtual void OutputRecord(string line)
        {
            Log.Debug("{0}", line);
        }
    }

}
