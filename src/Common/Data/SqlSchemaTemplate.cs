/*
 * Base for schema templates. A subclass sets the application name and version, may set the owner,
 * and adds schema objects directly or from embedded resource files. Resource .sql files are parsed
 * by SqlSchemaObjectReader, and .xml files are kept as documents. The installer walks Objects in
 * the order they were added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Common.Data
{
    public abstract class SqlSchemaTemplate
    {
        public string ApplicationName { get; protected set; }

        public IEnumerable<XmlDocument> Documents => _documents;
        
        public string OwnerName { get; protected set; }

        public IEnumerable<SqlSchemaObject> Objects => _objects;

        public string Version { get; protected set; }

        private readonly List<SqlSchemaObject> _objects = new List<SqlSchemaObject>();
        private readonly List<XmlDocument> _documents = new List<XmlDocument>();

        public SqlSchemaTemplate()
        { 
            return; 
        }

        protected void AddObject(SqlSchemaObject sobject)
        { 
            _objects.Add(sobject);
            return;
        }

        /// <summary>
        /// A name without an extension gets .sql, so "tables/users" loads "tables/users.sql". The
        /// extension is lowercased only to choose the case, and the resource name keeps its own
        /// case.
        /// </summary>
        protected void AddResourceFiles(Assembly source, params string[] files)
        {
            SqlSchemaObjectReader osReader = new SqlSchemaObjectReader();

            foreach (string fn in files)
            {
                string filename;
                string ext = Path.GetExtension(fn).ToLower();
                if (String.IsNullOrEmpty(ext))
                {
                    ext = ".sql";
                    filename = fn + ext;
                }
                else 
                    filename = fn;

                try
                {
                    using (var stream = source.GetResourceStream(filename))
                    {
                        switch (ext)
                        {
                            case ".sql":

                                    AddObject(osReader.Read(stream));

                                break;

                            case ".xml":

                                AddDocument(stream);

                                break;

                            // Other extensions are skipped with a warning, not an error.
                            default:
                                Log.Warning("W5135-03: SQL schema resource {0} was not used.", filename.Quote());
                                break;
                        }
                    }
                }
                catch(Exception e)
                {     
                    // Any failure, including a parse error, is rethrown with the resource name
                    // attached.
                    throw new SqlSchemaException("E2283-14: SQL schema file " + filename.Quote() + " installation error.", e);
                }
            }

            return;
        }

        private void AddDocument(Stream stream)
        { 
            XmlDocument xd = new XmlDocument();
            // With no resolver, references to external resources such as DTDs are not fetched
            // while loading.
            xd.XmlResolver = null;
            xd.Load(stream);
            _documents.Add(xd);
        }
    }
}
