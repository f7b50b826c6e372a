using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Conditions.Elements;
using Communication.Server.DAV.Data;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The handling of one DAV request method, built by the action selector with the request's
    /// <see cref="DAVContext"/>.
    /// </summary>
    public abstract class DAVAction : DAVObjectBase, IDAVAction
    {
        private readonly Lazy<IDAVObject> _info;
        private readonly Lazy<DAVRequestParameters> _parameters;

        protected DAVAction(DAVContext davc)
        {
            DAVC = davc ?? throw new ArgumentNullException(nameof(davc));
            _info = new Lazy<IDAVObject>(GetObjectInfo);
            _parameters = new Lazy<DAVRequestParameters>(() => new DAVRequestParser().Parse(Request));
        }

        protected DAVContext DAVC { get; }

        protected HttpContextBase HC => DAVC.Context;

        protected HttpRequestBase Request => HC.Request;

        protected HttpResponseBase Response => HC.Response;

        protected IDAVFileSystemBinding FileSystem => DAVC.FileSystem;

        /// <summary>
        /// The file system's reading, property and locking side; 501 where the binding has none.
        /// </summary>
        protected IDAVFileSystemBinding2 FS2 => FileSystem as IDAVFileSystemBinding2 ?? throw new DAVException(501, "E4327-23: DAV file system [" + FileSystem + "] cannot serve [" + GetType().Name + "].");

        /// <summary>
        /// The parsed request (headers and XML body).
        /// </summary>
        protected DAVRequestParameters Parameters => _parameters.Value;

        /// <summary>
        /// The requested resource.
        /// </summary>
        protected IDAVObject Info => _info.Value;

        /// <summary>
        /// The lock the request quoted in its If header, once the preconditions were checked.
        /// </summary>
        protected ILockToken AcquiredLock { get; private set; }

        /// <summary>
        /// When true, the request path is taken below the base URI (the handler's prefix).
        /// </summary>
        protected virtual bool EnablePathTranslation => false;

        /// <summary>
        /// The path of the requested resource, one segment an element.
        /// </summary>
        protected string[] Path => EnablePathTranslation ? TranslatePath(DAVC.Path) : DAVC.Path;

        protected bool ShowValidation => ClassTrace.IsTraceEnabled(typeof(DAVCallTraceFlag));

        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(DAVWarningsTraceFlag));

        public override string ToString() => GetType().Name + "(" + DAVC.Path?.ToRootedPath() + ")";

        public abstract void Execute();

        /// <summary>
        /// Looks the requested resource up.
        /// </summary>
        protected IDAVObject GetObjectInfo() => FileSystem.GetSingle(Path);

        /// <summary>
        /// Checks the If header against <paramref name="info"/> (412 when it fails) and, for a
        /// change, takes the lock token it quotes as the lock the change is made under.
        /// </summary>
        protected void CheckPreconditionsAndLocks(IDAVObject info, bool change)
        {
            var condition = DAVC.Precondition;
            if (condition == null || condition.IsEmpty) return;

            if (!condition.Evaluate(info.IsExisting ? info.ETag : null, IsLockToken, r => IsResource(r, info)))
            {
                throw new DAVException(412, "E4327-24: DAV precondition failed for " + info.Path.ToRootedPath().Quote() + ".");
            }

            if (change)
            {
                var key = condition.GetStateTokens().FirstOrDefault(IsLockToken);
                if (key != null) AcquiredLock = new DAVLockToken(null, key, null);
            }
        }

        private bool IsLockToken(string key) => FileSystem is IDAVFileSystemBinding2 fs2 ? fs2.IsLockAcquired(key) : DAVLockToken.Validate(key);

        private bool IsResource(StateToken resource, IDAVObject info)
        {
            var path = ConvertExternalPath(Uri.UnescapeDataString(resource.Value.Key));
            return path.SequenceEqual(info.Path ?? new string[0]);
        }

        /// <summary>
        /// Sends an XML answer (UTF-8).
        /// </summary>
        protected void SendResponse(DAVXmlDocument document)
        {
            Response.ContentType = "text/xml; charset=\"utf-8\"";
            using (var writer = XmlWriter.Create(Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
            {
                document.WriteTo(writer);
            }
        }

        /// <summary>
        /// Writes the resource in the given format as the response.
        /// </summary>
        protected void GetContent(IDAVObject info, DAVContentFormat format)
        {
            Response.ContentType = format is DAVDirectoryListingFormat ? "text/html; charset=utf-8" : "text/xml; charset=\"utf-8\"";
            FileSystem.GetContent(info, format, Response.OutputStream);
        }

        /// <summary>
        /// Converts a URL (absolute, or a path on this host) into a path below the base URI.
        /// </summary>
        protected string[] ConvertExternalPath(string url)
        {
            string path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
            {
                path = Uri.UnescapeDataString(uri.AbsolutePath);
            }
            return TranslatePath(PathBuilder.Parse(path).ToArray());
        }

        private string[] TranslatePath(string[] path)
        {
            var prefix = DAVC.BaseURI == null ? new string[0] : PathBuilder.Parse(Uri.UnescapeDataString(DAVC.BaseURI.AbsolutePath)).ToArray();
            if (0 < prefix.Length && path.Take(prefix.Length).SequenceEqual(prefix))
                return path.Skip(prefix.Length).ToArray();
            return path;
        }
    }
}
