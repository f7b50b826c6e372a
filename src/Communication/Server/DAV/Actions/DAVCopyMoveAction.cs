using System;
using System.Linq;

using Common;

namespace Communication.Server.DAV.Actions
{
    /// <summary>
    /// This illuminates a lot of commonality in the implementations of "MOVE" and "COPY" within WebDAV.
    /// Inheriting classes are responsible for supplying the operation; this class captures the implementation
    /// of MOVE and COPY, determining details like whether external paths must be converted, source calculation,
    /// et cetera.
    /// </summary>
    abstract internal class DAVCopyMoveAction : DAVAction
    {
        #region Properties

        /// <summary>
        /// Read lazily from the Overwrite header on first use.
        /// </summary>
        protected bool IsOverwrite
        {
            get { return _isoverwrite.Value; }
        }

        protected bool Overwriting { get; set; }

        protected string[] Destination
        {
            get { return _destination.Value; }
        }

        private bool IsMove { get; }

        #endregion

        private readonly Lazy<string[]> _destination;

        private readonly Lazy<bool> _isoverwrite;

        protected DAVCopyMoveAction(DAVContext davc, bool ismove) : base(davc)
        {
            IsMove = ismove;
            // Lazy so the headers are parsed only when the values are needed, and at most once per
            // action.
            _destination = new Lazy<string[]> (ValidateDestination);
            _isoverwrite = new Lazy<bool>(ValidateIsOverwrite);
        }

        private bool ValidateIsOverwrite()
        {
            var isoverwrite = false;
            var setting = Request.Headers["Overwrite"];
            // Blank or missing header becomes null, which means overwrite.
            setting = string.IsNullOrWhiteSpace(setting) ? null : setting.Trim();
            setting = setting?.ToLower();
            // A missing header or "T"/"t" after trimming enables overwrite; anything else, including
            // "F", means no overwrite.
            isoverwrite = (null == setting || "t" == setting);
            Trace(true, "M4329-20: using [Overwrite] " +isoverwrite+".");
            return isoverwrite;
        }

        private string[] ValidateDestination()
        {
            var destination = Request.Headers["Destination"];

            Uri uri;
            // A relative or malformed Destination header is rejected with ArgumentException.
            if (!Uri.TryCreate (destination, UriKind.Absolute, out uri))
                throw new ArgumentException ("E4329-07: malformed destination header.");

            // Drops the query part and keeps only the text before the first '?'.
            var dest = uri.AbsoluteUri.Split (new char[] {'?'}).FirstOrDefault();
            dest = Uri.UnescapeDataString(dest);
            // Unescapes twice, so "%2520" ends up as a space; a path containing a literal "%20"
            // sequence is decoded as well.
            dest = Uri.UnescapeDataString(dest); /* yeah this is no symmetric, as uri's like
                                                  [dav://server/Données%202014/Journées%20fauche/] must be first unescaped
                                                  but will then trigger "URI band in path"; sigh */
            dest = dest.Normalize();

            /* convert form external to internal representation */
            var path = ConvertExternalPath(dest);
            Trace(this.ShowValidation, "M4329-08: using [" + nameof(Destination) + "] " + path.ToPath().Quote() +".");
            return path;
        }

        public override void Execute()
        {
            var info = Info;
            var destination = CheckDestination();

            FileSystem.CopyMove ( info, destination, IsMove );
            // 204 when an existing target was replaced, 201 when a new one was created.
            Response.StatusCode = (Overwriting) ? 204 : 201;
        }

        /// <summary>
        /// Checks run in order: non-empty path, overwrite rule, locks on the target, then parent is
        /// a collection.
        /// </summary>
        private string[] CheckDestination()
        {
            var destination = Destination;

            /* check input parameters */
            if (destination.Length < 1)
                throw new DAVException (403);

            var destinationfile = FileSystem.GetSingle (destination);
            // Kept for Execute, which uses it to pick the status code.
            Overwriting = destinationfile.IsExisting;
            if (Overwriting)
            {
                if (!IsOverwrite)
                    throw new DAVException(412);
            }
            
            CheckPreconditionsAndLocks ( destinationfile, true );

            /* check if specified path exists and is a collection */
            var dbinding = FileSystem.GetSingle(destination.Take ( destination.Length - 1).ToArray());
            if ( (dbinding == null) || !dbinding.IsCollection )
                throw new DAVException(409);
            
            return destination;
        }

    }
}
