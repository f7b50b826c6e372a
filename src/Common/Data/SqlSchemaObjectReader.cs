/*
 * Parses a single CREATE statement from a stream into a SqlSchemaObject, using a small state
 * machine over TokenReader tokens. It expects the start of file, optional comments, "create" or
 * "create or alter", an object-type keyword and a name, then keeps everything from the next token
 * onward as the object's SQL. For "-- users\ncreate table users (id int)" the result is a table
 * named users with SQL "(id int)".
 */
using Common.Tokenization;
using Common.Tokens;
using System;
using System.IO;
using System.Text;

namespace Common.Data
{
    public class SqlSchemaObjectReader
    {
        public SqlSchemaObject Read(Stream stream)
        {
            var reader = new TokenReader();

            SqlSchemaObjectType objectType = SqlSchemaObjectType.none;
            string objectSQL = null, objectName = null;
            
            // States: 0 start of file, 1 before create, 2 object type, 3 name, 4 body, 5 after or.
            int state = 0;

            // The whole text is read at once because the body is later cut from it by position.
            string text = new StreamReader(stream).ReadToEnd();

            foreach (var t in reader.Read(text))
            {
                switch (state)
                {
                    case 0:
                        
                            if (t is StartOfFile)
                                state = 1;
                            else
                                throw new SqlSchemaException($"E2283-09: SQL schema object reader unexpected token {t}.");

                        break;

                    case 1:

                            if (t is Identifier)
                            {
                                if (t.Match("create"))
                                    state = 2;
                                else
                                    throw new SqlSchemaException("E2283-10: SQL schema object reader expected 'create'.");
                            }
                            else
                            {
                                // Comments are skipped only before create; in states 2 and 3 they
                                // are rejected, and in state 4 one starts the body.
                                if (t is Comment)
                                    break;
                                else
                                    throw new SqlSchemaException($"E2283-11: SQL schema object reader unexpected token {t}.");
                            }

                        break;

                    case 2:

                            if (t is Identifier)
                            {
                                state = 3;

                                // Setting state 3 first lets the or branch override it with 5; any
                                // other keyword throws NotSupportedException.
                                if (t.Match("table")) objectType = SqlSchemaObjectType.table;
                                else
                                if (t.Match("procedure")) objectType = SqlSchemaObjectType.procedure;
                                else
                                if (t.Match("function")) objectType = SqlSchemaObjectType.function;
                                else
                                if (t.Match("view")) objectType = SqlSchemaObjectType.view;
                                else
                                if (t.Match("or")) { state = 5; }  // MSSQL
                                else
                                    throw new NotSupportedException($"E3756-14: SQL schema object-type {t.Value.Quote()} was not supported.");
                            }
                        else
                            throw new SqlSchemaException($"E2283-12: SQL schema object reader unexpected token {t}.");

                        break;

                    case 3:

                            if (t is Identifier)
                            {
                                objectName = t.Value;
                                state = 4;
                            }
                            else
                                throw new SqlSchemaException($"E2283-13: SQL schema object reader unexpected token {t}.");

                            break;

                    // The body is cut from the original text at this token's start, so spacing and
                    // comments inside it are kept verbatim.
                    case 4:

                            // anything that follows
                            objectSQL = text.Substring(t.Location.StartPosition);

                            break;

                    case 5:

                            // Completes "create or alter" and returns to state 2, so the next
                            // identifier is read as the object type.
                            if (t.Match("alter"))
                            {
                                state = 2;
                            }
                            else 
                                throw new SqlSchemaException($"E4655-02: SQL schema unexpected token {t.Value.Quote()}, expected 'alter'.");

                            break;
                }

                // Stops reading once the body is captured, because later tokens are already part
                // of it.
                if (objectSQL != null)
                    break;
            }

            // If the text ends before a type or name is read, the constructor throws
            // ArgumentNullException for the missing value.
            return new SqlSchemaObject(objectType, objectName, objectSQL);
        }

        /// <summary>
        /// Encodes the text as UTF-8 so the stream overload can read it back.
        /// </summary>
        public SqlSchemaObject Read(string sqltext) => Read(new MemoryStream(Encoding.UTF8.GetBytes(sqltext)));
    }
}
