/*
 * Installs the tables, procedures, functions and views of a SqlSchemaTemplate through an
 * ISqlSchemaHost. It records each object's checksum in componentversion and the template version
 * in appschemaversion. The first Install runs Prepare, which creates those two tables from
 * SqlSchemaInstallerTemplate; until Prepare finishes, version rows are neither compared nor
 * written. Missing objects are created and changed ones upgraded: tables by an update script found
 * from the old and new checksum, the rest by reinstalling. With CheckOnly set, the same checks and
 * counts run but no objects, scripts or version rows are written.
 */
using Common.Data.Installer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Data
{
    /// <remarks>
    /// The installer does not like sql object name to be quoted, the quoted name will break "if exits ..."
    /// </remarks>
    public class SqlSchemaInstaller
    {
        #region elements

        /// <summary>
        /// Holds one template's objects split by install phase, the union of their object types,
        /// and the creates and updates counted for that template alone.
        /// </summary>
        private class TemplateElements
        {
            /// <summary>
            /// Union of every object's type, built with |= in LoadElements and checked against the
            /// host as a whole.
            /// </summary>
            public SqlSchemaObjectType sotypes;
            public SqlSchemaTemplate template;
            public List<SqlSchemaObject> tables = new List<SqlSchemaObject>();
            public List<SqlSchemaObject> procedures = new List<SqlSchemaObject>();
            public int createcount, updatecount;
        }

        #endregion

        /// <summary>
        /// Set only while InstallTemplate runs, so InstallObject can name the template in its error
        /// message.
        /// </summary>
        private SqlSchemaTemplate _currentemplate;
        /// <summary>
        /// Every object passed to InstallObject across all installs on this instance, including
        /// those only checked under CheckOnly; tables upgraded by script are not added.
        /// </summary>
        private readonly List<SqlSchemaObject> _affected;
        public IEnumerable<SqlSchemaObject> AffectedObjects { get { return _affected; } }
        public bool CheckOnly { get; set; }

        protected ISqlSchemaHost Host { get; }
        public SqlSchemaInstaller(ISqlSchemaHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _affected = new List<SqlSchemaObject>();
        }
        public override string ToString() => GetType().Name;

        /// <summary>
        /// Gates the trace lines and the installation warnings.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(SqlSchemaInstaller));

        protected void Trace(string message)
        {
            if (Verbose)
                Log.Debug("[{0,-30}] {1}", this, message);
        }

        /// <summary>
        /// Becomes true after Prepare succeeds; while it is false the version tables may not exist
        /// yet, so version reads and writes are skipped.
        /// </summary>
        private bool _appschemaready;

        /// <summary>
        /// If installing the tracking tables throws, the flag stays false and the next Install
        /// tries again.
        /// </summary>
        public void Prepare()
        {
            InstallTemplate(new SqlSchemaInstallerTemplate());
            _appschemaready = true;
        }
        public SqlSchemaInstallerResult Install(SqlSchemaTemplate template)
        {
            // Runs Prepare once per installer instance, before its first template.
            ValidateAppSchema();

            var result = InstallTemplate(template);
            return result;
        }

        private void ValidateAppSchema()
        {
            if (!_appschemaready)
            {   // application (or templete) doesn't have an appschemaversion table
                // as a work-around, we install a template to make sure its exists.

                Prepare();
            }
        }

        /// <summary>
        /// Counts creates and updates over every template this instance installed, including the
        /// two tracking tables created by Prepare, so after the first change each later install
        /// rewrites its appschemaversion row.
        /// </summary>
        private int _changecount;
        private TemplateElements LoadElements(SqlSchemaTemplate template)
        {
            TemplateElements elements = new TemplateElements(); 
            List<string> unsupported = new List<string>();

            elements.template = template;
            foreach (var so in template.Objects)
            {
                var sotype = so.ObjectType;

                elements.sotypes |= sotype;

                // Names of all objects whose type the host rejects are collected and thrown once
                // as a full list; a supported type other than the four handled ones throws at
                // once.
                if (!Host.IsSchemaObjectTypeSupported(sotype))
                    unsupported.Add(so.Name.SQLIDQuote());
                else switch (sotype)
                {
                    case SqlSchemaObjectType.table: elements.tables.Add(so); break;

                    case SqlSchemaObjectType.procedure:
                    case SqlSchemaObjectType.function:
                    case SqlSchemaObjectType.view:
                        elements.procedures.Add(so); break;

                    default:
                        throw new NotSupportedException($"E3756-15: SQL installer object-type {sotype} was not supported.");
                }
            }

            if (unsupported.Any())
            {
                throw new NotSupportedException($"E2635-05: database [{Host?.ToString()}] does not support schema object-types: {unsupported.ToSeparatorList()}.");
            }

            return elements;
        }
        private SqlSchemaInstallerResult InstallTemplate(SqlSchemaTemplate template)
        {
            TemplateElements elements; SqlSchemaInstallerResult result = new SqlSchemaInstallerResult();

            try
            {
                _currentemplate = template; elements = LoadElements(template);

                // A second check against the union of types, after each type has passed on its
                // own.
                if (!Host.IsSchemaObjectTypeSupported(elements.sotypes))
                    throw new NotSupportedException($"E2635-05: database [{Host?.ToString()}] does not support schema object types ({elements.sotypes}).");

                // Tables go first, so procedures, functions and views are installed when the
                // tables already exist.
                InstallTables(elements);
                InstallProcedures(elements);

                result.NumberOfElementsCreated = elements.createcount;
                result.NumberOfElementsUpdated = elements.updatecount;
                result.Application = template.ApplicationName;
                result.Version = template.Version;

                // Under CheckOnly the result still reports the counts of what would be created or
                // updated.
                if (!CheckOnly)
                {
                    UpdateApplicationVersion(template);
                    if (Verbose && (elements.createcount > 0 || elements.updatecount > 0))
                    {
                        Log.CreateDebug().WithHeader($"S2042-02: database schema {template.ApplicationName.Quote()} version {template.Version.Quote()} installed ({elements.createcount} creates, {elements.updatecount} updates)")
                            .Submit();
                    }
                }
            }
            finally
            {
                // Cleared even on failure, so a later error message cannot name a finished
                // template.
                _currentemplate = null;
            }

            return result;
        }

        /// <summary>
        /// A missing table is created and its checksum recorded. An existing table whose recorded
        /// checksum differs is altered by the update script from the old to the new checksum, and
        /// when no script exists the install stops with SqlSchemaInstallerException. A table with
        /// no recorded version counts as current.
        /// </summary>
        private void InstallTables(TemplateElements elements)
        {
            var template = elements.template; var tables = elements.tables;

            foreach (var t in tables)
            {
                Trace("checking table " + t.Name.Quote() + " ...");

                if (!IsObjectInstalled(t))
                {
                    InstallObject(t, false);
                    UpdateComponentVersion(template, t);    // t.Checksum
                    elements.createcount++; _changecount++;
                }
                else if (_appschemaready)   // tables that created for template don't need version control
                {
                    if (!IsObjectVersionEqual(template, t))
                    {
                        string oldversion = ReadInstalledObjectVersion(template, t.Name);
                        // For checksums A and B, this asks UpdateScriptInquiry for a script that
                        // takes the table from A to B.
                        string ualtersql = UpdateScriptInquiry.TryGetUpdateScript(template, t.Name, oldversion, t.Checksum);

                        if (ualtersql != null)
                        {
                            Log.CreateDebug()
                                .WithHeader($"R5135-02: search table update script for {t.Name.Quote()} version {oldversion} -> {t.Checksum} ...")
                                .WithData(ualtersql)
                                .Submit();

                            // Under CheckOnly the script is not run, yet the update is still
                            // counted.
                            if (!CheckOnly)
                                Host.InstallUpgradeScript(ualtersql);
                            UpdateComponentVersion(template, t);
                            elements.updatecount++; _changecount++;
                        }
                        else
                        {
                            throw new SqlSchemaInstallerException("E2127-09: schema object " + t.Name.Quote() + $" is incompatible in database [{Host?.ToString()}]");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Procedures, functions and views with a differing checksum are reinstalled with the
        /// update flag rather than altered by script.
        /// </summary>
        private void InstallProcedures(TemplateElements elements)
        {
            foreach (var p in elements.procedures)
            {
                Trace("checking procedure " + p.Name.Quote() + " ...");

                if (!IsObjectInstalled(p))
                {
                    InstallObject(p, false);
                    UpdateComponentVersion(elements.template, p);       // p.Checksum
                    elements.createcount++; _changecount++;
                }
                else if (_appschemaready)   // tables that created for template don't need version control
                {
                    if (!IsObjectVersionEqual(elements.template, p))
                    {
                        InstallObject(p, true);
                        UpdateComponentVersion(elements.template, p);   // p.Checksum
                        elements.updatecount++; _changecount++;
                    }
                }
            }
        }
        #region application version

        /// <summary>
        /// Replaces the template's row with a delete and then an insert on one command that reuses
        /// both parameters; skipped when nothing changed on this instance.
        /// </summary>
        private void UpdateApplicationVersion(SqlSchemaTemplate template)
        {
            if (!_appschemaready) return;

            if (CheckOnly)
                return;

            if (0 < _changecount)
            {
                using (var conn = Host.GetConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.AddParameter("@app", template.ApplicationName);
                        cmd.AddParameter("@version", template.Version);

                        cmd.CommandText = $"DELETE FROM appschemaversion WHERE app = @app";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = $"INSERT INTO appschemaversion(app, version) VALUES (@app, @version)";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Deletes and re-inserts the (app, component) row with the current checksum, both in one
        /// command text.
        /// </summary>
        private void UpdateComponentVersion(SqlSchemaTemplate template, SqlSchemaObject sobject)
        {
            if (!_appschemaready) return;

            if (CheckOnly)
                return;

            using (var conn = Host.GetConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.AddParameter("@app", template.ApplicationName);
                    cmd.AddParameter("@component", sobject.Name);
                    cmd.AddParameter("@checksum", sobject.Checksum);

                    cmd.CommandText = $"DELETE FROM componentversion WHERE app = @app AND component = @component; INSERT INTO componentversion(app, component, version) VALUES (@app, @component, @checksum)";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// True when no version row exists or it holds NULL; otherwise the checksums are compared
        /// by exact string equality.
        /// </summary>
        private bool IsObjectVersionEqual(SqlSchemaTemplate template, SqlSchemaObject sobject)
        {
            bool result; string installedversion = ReadInstalledObjectVersion(template, sobject.Name);

            if (installedversion == null)
            {
                result = true;
            }
            else
            {
                result = sobject.Checksum.Equals(installedversion);
            }

            return result;
        }

        /// <summary>
        /// Gives the same answers as IsObjectVersionEqual, but reads the row directly instead of
        /// through ReadInstalledObjectVersion.
        /// </summary>
        private bool IsObjectVersionEqual_001(SqlSchemaTemplate template, SqlSchemaObject sobject)
        {
            bool result;

            using (var conn = Host.GetConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.AddParameter("@app", template.ApplicationName);
                    cmd.AddParameter("@component", sobject.Name);

                    cmd.CommandText = $"SELECT version FROM componentversion WHERE app = @app AND component = @component";

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return true; // assume the object was not in the database - first time use

                        if (reader.IsDBNull(0))     // DBNull.Value means no version info - backward compatible
                        {
                            result = true;
                        }
                        else
                        {
                            result = reader.GetString(0).Equals(sobject.Checksum);
                        }
                    }
                }
            }

            return result;
        }
                                    
        /// <summary>
        /// Opens its own connection per call and returns null both for a missing row and for a NULL
        /// version.
        /// </summary>
        private string ReadInstalledObjectVersion(SqlSchemaTemplate template, string name)
        {
            string result = null;

            using (var conn = Host.GetConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.AddParameter("@app", template.ApplicationName);
                    cmd.AddParameter("@component", name);

                    cmd.CommandText = $"SELECT version FROM componentversion WHERE app = @app AND component = @component";

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            result = null;
                        else
                        if (reader.IsDBNull(0))     // DBNull.Value means no version info - backward compatible
                        {
                            result = null;
                        }
                        else
                        {
                            result = reader.GetString(0);
                        }
                    }
                }
            }

            return(result);
        }

        #endregion
        private bool IsObjectInstalled(SqlSchemaObject so)
        {
            return Host.IsSchemaObjectInstalled(so.ObjectType, so.Name);
        }
        /// <summary>
        /// Records the object before installing, so AffectedObjects lists it even when installation
        /// fails or CheckOnly is set.
        /// </summary>
        private void InstallObject(SqlSchemaObject so, bool update)
        {
            _affected.Add(so);

            if (!CheckOnly)
            {
                try
                {
                    Trace("install " + so.Name.Quote() + " ...");
                    Host.InstallSchemaObject(so.ObjectType, so.Name, so.SQL, update);
                }
                catch (Exception e)
                {
                    if (Verbose)
                    {
                        Log.CreateWarning().WithEventCode(this)
                            .WithHeader($"W2042-03: SQL schema object {so.Name.Quote()} installation error:\n{e.ToSummaryString()}")
                            .Submit();
                    }

                    // Wraps any host failure and keeps the original as the inner exception; the
                    // warning above appears only when tracing is enabled.
                    throw new SqlSchemaInstallerException($"E2042-03: schema template {_currentemplate.GetType().FullName.SQLIDQuote()} object {so.Name.Quote()} installation error.", e);
                }
            }
        }
    }
}
