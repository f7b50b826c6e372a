using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Extensions;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Writes the files below the input paths of the workspace (all of it when no input is
    /// given) into a zip archive: "archive -o file.zip", with "-l" before "-o" for a local file.
    /// </summary>
    [CommandName("archive")]
    public partial class ArchiveInstruction
    {
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            if (this.Output == null)
            {
                throw new ArgumentException("E5050-02: archive output (-o) required.");
            }

            var inputs = (this.Inputs == null || this.Inputs.Count == 0) ? new List<PathSpecModel>() { new PathSpecModel() } : this.Inputs;
            var files = inputs.SelectMany(i => CollectFiles(ic.Collections, i.Segments)).Distinct(StringArrayComparer.Instance).ToList();

            using (var output = await OpenOutput(ic.Collections))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (var path in files)
                {
                    var entry = archive.CreateEntry(path.ToPath());
                    using (var source = await ic.Collections.OpenFile(path))
                    using (var destination = entry.Open())
                    {
                        await source.CopyToAsync(destination);
                    }
                }
            }

            ic.Print($"M5050-03: {files.Count} file(s) archived into {this.Output.PathString.Quote()}.");
        }

        private Task<Stream> OpenOutput(ICollectionManager collections)
        {
            if (this.Output.IsLocal)
            {
                return Task.FromResult<Stream>(File.Create(this.Output.PathString));
            }

            return collections.OpenFile(this.Output.Segments, new FileOpenParameters() { Mode = FileMode.Create, Access = FileAccess.Write });
        }

        /// <summary>
        /// The workspace paths of the visible files at or below the path.
        /// </summary>
        private static IEnumerable<string[]> CollectFiles(ICollectionManager collections, string[] path)
        {
            var stats = collections.GetStats(out var entry, path);

            if (stats == null || !stats.Kind.IsUserVisible())
            {
                throw new FileNotFoundException("E5050-04: archive input " + path.ToRootedPath().Quote() + " was not found.");
            }

            if (stats.Kind == Template.file)
            {
                yield return path;
                yield break;
            }

            IEnumerable<string> names;
            if (entry != null && entry.FS != null)
            {
                names = entry.FS.IO.GetChildren(path.Skip(entry.PresentationPath.Length)).Elements.Where(c => c.Kind.IsUserVisible()).Select(c => c.Name);
            }
            else
            {
                names = collections.GetCollections()
                    .Where(c => c.PresentationPath.Length > path.Length && c.PresentationPath.Take(path.Length).SequenceEqual(path))
                    .Select(c => c.PresentationPath[path.Length])
                    .Distinct();
            }

            foreach (var name in names.ToList())
            {
                foreach (var file in CollectFiles(collections, path.Concat(new[] { name }).ToArray()))
                {
                    yield return file;
                }
            }
        }

        private class StringArrayComparer : IEqualityComparer<string[]>
        {
            public static readonly StringArrayComparer Instance = new StringArrayComparer();

            public bool Equals(string[] x, string[] y) => x.SequenceEqual(y);

            public int GetHashCode(string[] obj) => obj.ToPath().GetHashCode();
        }
    }
}
