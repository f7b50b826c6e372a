/*
 * Sets up the chat web server on top of the DAV server base. It routes POST and GET to the chat
 * actions, supplies a file-system binding that resolves "~" paths, and adds custom handlers for
 * token acceptance and the image cache. When its collection manager is a workspace, it follows the
 * workspace's inventory status: it starts the wallet manager once the inventory is ready and stops
 * listening when the inventory closes. Disposal releases the objects it collected and clears the
 * shared repository manager.
 */
namespace Applications.Chat
{
    using System;
    using System.IO;

    using Communication.Interfaces;

    using QUASADEX.Converter;
    using QUASADEX.Commands;

    using Applications.Chat.Data;
    using Applications.Chat.Data.Abstract;
    using Applications.Chat.Operations;
    using Applications.Chat.Services;
    using Applications.Chat.Services.DIGID;
    using Common;
    using DORLERIA;
    using DORLERIA.Repositories;
    using DORLERIA.Collections;
    using DORLERIA.Collections.Inventory;
    using DORLERIA.Web.DAV;

    public class ChatServer : AONDAVWebServer
	{
        /// <summary>
        /// The image cache is created on first use over the repository manager's local stream
        /// cache; ValidateHandler is the only place in this class that reads it.
        /// </summary>
        private Lazy<ImageCache> _imagecache;

        private Applications.Chat.Services.DIGID.DigidTokenHandler TokenHandler { get; set; }

        private ImageCache ImageCache { get => this._imagecache.Value; }

        private readonly DisposalContext _disposal;

        public ChatServer(ICollectionManager manager = null) : base(manager)
        {
            this.Label = "ChatServer";

            this._disposal = new DisposalContext(true);
            this._imagecache = new Lazy<ImageCache>(this.ValidateImageCache);

            this.Selector.RegisterAction<CHAT_POST>("POST");
            this.Selector.RegisterAction<CHAT_GET>("GET");
        }

        private ImageCache ValidateImageCache()
        {
            var cachemanager = RepositoryManager.Instance.LocalStreamCache;
            return new ImageCache(cachemanager);
        }

        protected override ICollectionManager ValidateCollectionManager()
        {
            var result = base.ValidateCollectionManager();

            // A workspace manager is subscribed to inventory status, and the handler removes
            // itself again on Closing or Closed.
            if (result is IWorkspace wsp)
                wsp.InventoryStatusChanged += this.OnInventoryStatusChanged;

            this._disposal.AddDisposal(new ContactNotificationAcquirer());
            return result;
        }

        private void OnInventoryStatusChanged(object sender, InventoryStatusEventArgs args)
        {
            if (sender is IWorkspace ws)
            {
                // Both the Ready code and an available inventory are required. Wallet start-up
                // failures are logged as warnings and do not reach the raiser of the event.
                if (args.Code == InventoryStatus.Ready && ws.IsInventoryAvailable)
                {
                    this.Trace(this.Verbose, "R5094-11: inventory available, acquiring wallet-manager ...");

                    try
                    {
                        var wallet = WalletFactory.GetWalletManager(ws);
                        wallet.Initialize();
                    }
                    catch (Exception ex)
                    {
                        this.Warning("R5094-11: wallet manager initialization was NOT started.", ex);
                    }
                }
                else if (args.Code == InventoryStatus.Closing || args.Code == InventoryStatus.Closed) 
                {
                    this.Trace(this.Verbose, "R5094-11: inventory closing, unregister ...");

                    ws.InventoryStatusChanged -= this.OnInventoryStatusChanged;

                }
            }

        }

        protected override IDAVFileSystemBinding2 ValidateFileSystem()
        {
            return new ChatCMB(this);
        }

        protected override AONDAVHandler ValidateHandler()
        {
            var result = base.ValidateHandler();


            this.TokenHandler = new DigidTokenHandler(this.Protection);
            result.AddCustomHandler(ChatConfiguration.TokenAcceptorURI, this.TokenHandler.AcceptToken);
            result.AddCustomHandler(ChatConfiguration.ImageCacheURI, this.ImageCache.GetHandler);

            return result;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            this._disposal.Dispose();
            // RepositoryManager is reached through a static instance, so disposing one server
            // clears it for every other user of that instance.
            RepositoryManager.Instance.Clear();
        }

        public IOperation CreateOperation(ChatCommand command)
        {
            // Uses the same factory as CHAT_POST, so operations created here match those run for
            // JSON commands.
            var result = OperationFactory.Create(this, command);
            return result;
        }
    }
}
