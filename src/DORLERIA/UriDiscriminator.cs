using System;
using Common;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace DORLERIA
{
    /// <summary>
    /// Tells what a path or URI argument names: a local path (relative to the working directory, or
    /// rooted in the workspace), a file URI or drive path, or another URI such as
    /// "quasadex:c5115-13?u=..." whose discriminator ("c5115-13") and query string it splits out.
    /// </summary>
    public class UriDiscriminator
    {
        /// <summary>
        /// A scheme has two letters or more, so "C:\..." is a drive path, not a URI.
        /// </summary>
        private static readonly Regex SchemeExpression = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]+:", RegexOptions.Compiled);

        private static readonly Regex DrivePathExpression = new Regex(@"^([A-Za-z]:[\\/]|\\\\)", RegexOptions.Compiled);

        public string Text { get; }

        public string WorkingDirectory { get; }

        /// <summary>
        /// Absolute for a URI or drive path, relative for a local path.
        /// </summary>
        public Uri URI { get; }

        /// <summary>
        /// True for a plain path, which names a file of the working directory or the workspace.
        /// </summary>
        public bool IsLocal { get; }

        /// <summary>
        /// A local path not rooted ("docs/a.txt") is relative to the working directory; a rooted
        /// one ("/apps/chat/a.txt") is a workspace path.
        /// </summary>
        public bool InWorkingDirectory { get; }

        /// <summary>
        /// The local path as given, or the local file path of a file URI.
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// The last segment of the path.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The path part of a URI without its scheme and query; null for a local path.
        /// </summary>
        public string Discriminator { get; }

        /// <summary>
        /// The query of a URI (empty when it has none); null for a local path.
        /// </summary>
        public NameValueCollection QueryString { get; }

        public UriDiscriminator(string uri, string workingdirectory = null)
        {
            Text = uri ?? throw new ArgumentNullException(nameof(uri));
            WorkingDirectory = workingdirectory;

            if (SchemeExpression.IsMatch(uri) || DrivePathExpression.IsMatch(uri))
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var absolute))
                {
                    throw new ArgumentException("E4957-12: argument " + uri.Quote() + " was not an URI.");
                }

                URI = absolute;
                IsLocal = false;
                InWorkingDirectory = false;
                RelativePath = absolute.IsFile ? absolute.LocalPath : absolute.AbsolutePath;
                Discriminator = absolute.IsFile ? absolute.LocalPath : absolute.AbsolutePath;
                QueryString = HttpUtility.ParseQueryString(absolute.Query);
            }
            else
            {
                URI = Uri.TryCreate(uri, UriKind.Relative, out var relative) ? relative : null;
                IsLocal = true;
                InWorkingDirectory = !(uri.StartsWith("/") || uri.StartsWith("\\"));
                RelativePath = uri;
            }

            FileName = RelativePath.Split('/', '\\').LastOrDefault(e => e.Length != 0) ?? "";
        }

        public override string ToString() => Text;
    }
}
