using System;
using Communication.Interfaces;
using Communication.Server.DAV.Factory;
using Communication.Server.HTTP;
using DORLERIA.Collections;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// HTTP server that serves a collection manager (the workspace) over WebDAV: the DAV handler
    /// is mapped at "/", answers each request with the action its selector picks for the method,
    /// on the files of <see cref="FileSystem"/>.
    /// </summary>
    public class AONDAVWebServer : HttpServer
    {
        #region Instance

        private readonly ICollectionManager _manager;

        private readonly Lazy<ICollectionManager> _collections;

        private readonly Lazy<IDAVFileSystemBinding2> _filesystem;

        private readonly Lazy<AONDAVHandler> _handler;

        #endregion

        #region Properties

        /// <summary>
        /// The collections served; the manager given to the constructor, else a new workspace.
        /// </summary>
        public ICollectionManager Collections => _collections.Value;

        /// <summary>
        /// The served collections as a workspace; null when they are none.
        /// </summary>
        public IWorkspace Workspace => Collections as IWorkspace;

        public ISecurityContext DefaultSecurity => Collections.DefaultSecurity;

        public ICertificateManager Certificates => Collections.Certificates;

        public IAONProtectionService Protection => Collections.Protection;

        /// <summary>
        /// Picks the action of each request by its method; derived servers register their own.
        /// </summary>
        public DAVActionSelector Selector { get; }

        /// <summary>
        /// The collections as DAV objects.
        /// </summary>
        public IDAVFileSystemBinding2 FileSystem => _filesystem.Value;

        /// <summary>
        /// The handler mapped at "/".
        /// </summary>
        public AONDAVHandler Handler => _handler.Value;

        #endregion

        #region Constructors

        public AONDAVWebServer(ICollectionManager manager = null)
        {
            _manager = manager;
            _collections = new Lazy<ICollectionManager>(ValidateCollectionManager);
            _filesystem = new Lazy<IDAVFileSystemBinding2>(ValidateFileSystem);
            _handler = new Lazy<AONDAVHandler>(ValidateHandler);
            Selector = new AONDAVActionSelector();
        }

        #endregion

        #region Overrides

        protected virtual ICollectionManager ValidateCollectionManager() => _manager ?? new DORLERIAWorkspace();

        protected virtual IDAVFileSystemBinding2 ValidateFileSystem() => new DAVWebCMB(Collections);

        protected virtual AONDAVHandler ValidateHandler() => new AONDAVHandler { FileSystem = FileSystem, Selector = Selector };

        protected override void OnBeforeStart()
        {
            base.OnBeforeStart();
            // Validated before the first request, so a derived server's handlers are in place.
            var collections = Collections;
            AddHandlerMapping("/", Handler);
            ResponseFormatter = new AONDAVResponseFormatter();
        }

        #endregion
    }
}
