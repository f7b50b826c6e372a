/*
 * Builds a ChangeSet holding a generated 'manifest.xml' file followed by the content files
 * collected through the WithContent and WithElementsOf calls. Every added item passes through
 * AddContent, which drops any item named 'manifest.xml' and any name it has already accepted. Byte
 * and stream content is first copied into a persisted DORLERIAStream, and the file change refers
 * to it by that stream's locator. Nothing is built until Result is first read; at that point the
 * manifest is schema-checked and serialized, and the collected contents are appended after it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Common;

using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Streams;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Provides methods for constructing a ChangeSet representing the contents of a publication manifest.
    /// </summary>
    /// <remarks>PublicationChangeSetBuilder writes the manifest as 'manifest.xml' and adds the collected
    /// contents. Only the first content for each file name is kept; later duplicates are ignored.</remarks>
    public class PublicationChangeSetBuilder
    {
        #region Fields
        /// <summary>
        /// Built lazily, so ValidateResult (manifest serialization plus the content list) runs only
        /// on the first read of Result.
        /// </summary>
        Lazy<ChangeSet> _result;
        readonly List<Change> _contents;
        /// <summary>
        /// Holds every name accepted so far; HashSet.Add returning false is how a duplicate is
        /// detected. The default comparer is case-sensitive, so 'a.txt' and 'A.txt' are both kept.
        /// </summary>
        readonly HashSet<string> _filenames;
        #endregion
        #region Properties
        public ChangeSet Result => _result.Value;
        protected IPublicationManifest Template { get; }
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PublicationChangeSetBuilder"/> class using the specified
        /// publication manifest.
        /// </summary>
        /// <param name="argument">The publication manifest containing the publication changes to be processed. Cannot be null.</param>
        public PublicationChangeSetBuilder(IPublicationManifest argument)
        {
            Template = argument ?? throw new ArgumentNullException(nameof(argument));
            _contents = new List<Change>();
            _filenames = new HashSet<string>();
            // Prepares the lazy result so that nothing is serialized during construction.
            InvalidateResult();
        }
        #endregion

        #region Diagnostic Properties
        protected bool ShowWarnings => false;
        /// <summary>
        /// Stays false, so the manifest dump in WriteManifestXML is never logged.
        /// </summary>
        protected bool Verbose => false;
        #endregion
        #region Overrides
        public override string ToString() => GetType().Name;
        #endregion
        #region Collector
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug()
                    .WithHeader($"[{this,-30}] {message}")
                    .WithData(data)
                    .Submit();
        }
        /// <summary>
        /// Logs only when condition is true; AddContent passes true, so every rejected duplicate is
        /// logged.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning()
                    .WithHeader($"[{this,-30}] {message}")
                    .WithData(data)
                    .Submit();
        }
        #endregion
        #region Private Members
        void InvalidateResult()
        {
            _result = new Lazy<ChangeSet>(ValidateResult);
        }
        /// <summary>
        /// The manifest is written first and the contents are appended after it. Because AddContent
        /// never accepts a 'manifest.xml', the contents cannot collide with the generated file.
        /// </summary>
        ChangeSet ValidateResult()
        {
            ChangeSet result = ChangeSetFactory.CreateChangeSet();

            // WriteFile reads the stream's PersistedLocator inside this block, before the stream
            // is disposed.
            using (var stream = new DORLERIAStream())
            {
                WriteManifestXML(stream);
                WriteFile(result, "manifest.xml", stream);
            }

            result = result.WithElements(_contents);

            return result;
        }
        bool AddContent(Change c)
        {
            var added = false;
            // An incoming 'manifest.xml' is dropped without a warning and reported as not added,
            // so the generated manifest keeps that name.
            if (c.Name == "manifest.xml")
            {
            }
            else if (_filenames.Add(c.Name))
            {
                _contents.Add(c);
                added = true;
            }
            else Warning(true, $"W4964-13: element {c.Name} already exist, ignored.");

            return added;
        }
        #endregion
        #region Method
        /// <summary>
        /// Copies content from its current position to its end. The caller's stream is not disposed
        /// here and stays owned by the caller. The result is a file change that points at the
        /// persisted copy.
        /// </summary>
        public PublicationChangeSetBuilder WithContent(string filename, Stream content)
        {
            using (var ostream = new DORLERIAStream())
            {
                content.CopyTo(ostream);
                var loc = ostream.PersistedLocator;
                var sc = new DORLERIA4260Content(null, loc);
                AddContent(ChangeSetFactory.File(filename, sc));
            }
            return this;
        }
        public PublicationChangeSetBuilder WithContent(string filename, byte[] content)
        {
            using (var ms = new MemoryStream(content))
            {
                WithContent(filename, ms);
            }
            return this;
        }

        public PublicationChangeSetBuilder WithContent(Change change)
        {
            AddContent(change);
            return this;
        }
        /// <summary>
        /// Each element goes through AddContent, so the same name rules apply. For example, if 'x'
        /// was added earlier, a later 'x' in this set is skipped with a warning.
        /// </summary>
        public PublicationChangeSetBuilder WithElementsOf(ChangeSet cset)
        {
            foreach (var item in cset.Elements)
            {
                AddContent(item);
            }
            return this;
        }
        void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
        {
            var lc = content.PersistedLocator;
            var sc = new DORLERIA4260Content(null, lc);
            var change = ChangeSetFactory.File(filename, sc);
            cset.ReplaceElement(change);
        }
        #endregion
        #region Xml
        void WriteManifestXML(Stream stream)
        {
            var manifest = this.Template;
            // The check runs when Result is first read, not when the builder is constructed.
            manifest.ValidateSchema();

            // Use a short-lived in-memory stream to serialize the manifest before copying it
            using (var temp = new MemoryStream())
            {
                manifest.Save(temp);
                temp.Position = 0;

                // The ReadToEnd argument is evaluated even when Verbose is false, which leaves
                // temp at its end.
                Trace(Verbose, $"M4382-16: generated 'manifest.xml' [{manifest.Template.ToString()}] {temp.Length} bytes:", new StreamReader(temp).ReadToEnd());

                // This second rewind is needed because the trace's ReadToEnd moved to the end;
                // without it CopyTo would copy nothing.
                temp.Position = 0;
                temp.CopyTo(stream);
            }
        }
        #endregion
    }
}
