/*
 * Builds change-set elements from the local disk. LoadLocalRecurse lists a directory's entries in
 * sorted order and adds a file element for each file and, through LoadLocalDirectory, a directory
 * element for each subdirectory, which recurses again with one less depth; LoadLocalSelf adds the
 * start path itself. File elements get their content from LocalStreamManager, so elements for the
 * same path share one content object while it is alive.
 */
using DORLERIA.Changes;
using Common;
using System;
using System.IO;
using System.Linq;

namespace DORLERIA.Local
{
    /// <summary>
    /// A private helper class to read the local file system.
    /// </summary>
    internal static class LocalFileSystemReader
    {
        public static void LoadLocalRecurse(IChangeContainer parent, string localpath, int maxdepth = Int32.MaxValue)
        {
            if (Directory.Exists(localpath))
            {
                // retrieve subdirectories and sort them.
                if (0 < maxdepth)
                {
                    // Sorting by full path gives the same element order on every read of an
                    // unchanged tree. An entry that is neither a directory nor a file when
                    // checked, such as one removed since the listing, is skipped.
                    var es = Directory.GetFileSystemEntries(localpath).OrderBy(e => e);

                    foreach (string e in es)
                    {
                        if (Directory.Exists(e))
                        {
                            LoadLocalDirectory(parent, e, maxdepth);
                        }
                        else if (System.IO.File.Exists(e))
                        {
                            LoadLocalFile(parent, e);
                        }
                    }
                }
            }
            else if (System.IO.File.Exists(localpath))
            {
                return;
            }
        }

        public static IChangeContainer LoadLocalSelf(IChangeContainer parent, string localpath)
        {
            if (System.IO.Directory.Exists(localpath))
            {
                // Depth 1 adds the directory element but lists nothing inside it, since the
                // recursion gets depth 0; Read lists the contents in a separate call.
                return LoadLocalDirectory(parent, localpath, 1);
            }
            else if (System.IO.File.Exists(localpath))
            {
                return LoadLocalFile(parent, localpath);
            }
            else return null;
        }

        public static IChangeContainer LoadLocalDirectory(IChangeContainer parent, string directory, int maxdepth = Int32.MaxValue)
        {
            // remove trailing separator (non-existent )
            directory = directory.TrimEnd(new[] { '/', '\\' });

            // obtain the name of the object (folder name)
            string name = Path.GetFileName(directory);
            // A path whose separators were all trimmed, such as a root, has no file name, so the
            // element is named $ instead.
            name = String.IsNullOrEmpty(name) ? "$" : name;

            // create change object
            var c = ChangeSetFactory.Directory(name).WithIncarnation(Directory.GetCreationTimeUtc(directory)).WithChangeTime(System.IO.File.GetLastWriteTimeUtc(directory));
            parent.AddElement(c);

            LoadLocalRecurse(c, directory, maxdepth - 1);


            return c;
        }

        private static IChangeContainer LoadLocalFile(IChangeContainer parent, string localpath)
        {
            string name = Path.GetFileName(localpath);

            var c = ChangeSetFactory.File(name)
                .WithIncarnation(Directory.GetCreationTimeUtc(localpath))
                .WithChangeTime(System.IO.File.GetLastWriteTimeUtc(localpath))
                .WithContent(CreateFileContent(localpath));


            parent.AddElement(c);
            return c;
        }

        /// <summary>
        /// A file that cannot be opened, for example one deleted after listing, is logged as a
        /// warning and yields null, and its element is still added without content.
        /// </summary>
        public static object CreateFileContent(string fullpath)
        {
            LocalStreamContent content;
            try
            {
                content = LocalStreamManager.Instance.GetContent(fullpath);
            }
            catch (Exception e)
            {
                Log.CreateWarning().WithHeader("E4424-22: failed to open file {0}: {1}", fullpath.Quote(), e.Message).WithExceptionData(e).Submit();

                content = null;
            }

            return content;
        }
    }
}
