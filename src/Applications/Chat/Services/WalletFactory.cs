/*
 * Provides the accounts collection at "@/accounts" that wallet managers are built on.
 * GetWalletManager obtains a manager through the workspace's GetExtension callback, and the
 * builder requires the accounts collection to open. Install makes sure the accounts directory
 * exists, creating it at most once and checking again. The scheme list comes from the application
 * settings, with a built-in fallback.
 */
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using Applications.Chat.Diagnostics;
using Common;
using Security.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    /// <summary>
    /// Provides a factory for <see cref="WalletManager"/> management.
    /// </summary>
    public static class WalletFactory
    {
        /// <summary>
        /// Fallback used when the MibeViaScheme app setting is absent.
        /// </summary>
        public const string MibeViaScheme = "https://token-ledger.example/";

        /// <summary>
        /// The well-known schemes: the MibeVia scheme host the program's settings name (appSettings "MibeViaScheme"),
        /// else the built-in one.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> WellKnownsSchemes => new string[]
        {
            System.Configuration.ConfigurationManager.AppSettings["MibeViaScheme"] ?? MibeViaScheme
        };

        /// <summary>
        /// Parsed once at type initialization and shared by every lookup and creation below.
        /// </summary>
        public static readonly string[] AccountsPath = PathBuilder.Parse("@/accounts").ToArray();

        /// <summary>
        /// Read once at type initialization, so changing the trace flag later has no effect on
        /// wallet tracing.
        /// </summary>
        public static bool Verbose = Common.ClassTrace.IsTraceEnabled(typeof(WalletManagerVerboseTraceFlag));

        private static void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(WalletFactory), message).WithData(data).Submit();
        }

        private static WalletManager CreateWalletManager(DORLERIA.ICollectionManager Collections)
        {
            var entry = Collections.OpenCollection(AccountsPath, true);

            // A null collection aborts creation with InvalidOperationException rather than
            // returning a manager.
            if (entry == null)
            {
                throw new InvalidOperationException("E5088-06: inventory unavailable, wallet not created.");
            }

            var result = new WalletManager(Collections, AccountsPath);

            Trace(Verbose, "M4589-08: wallet [" + result + "] created in " + WalletFactory.AccountsPath.ToPath().Quote() + ".");

            return result;
        }

        /// <summary>
        /// Gets a <c>WalletManager</c> from the specified <c>ECIC</c> user collections.
        /// </summary>
        public static WalletManager GetWalletManager(ICollectionManager collections)
        {
            WalletManager result;

            if (collections is IWorkspaceServices collectionsextender)
            {
                // The lambda ignores its argument and builds from the captured collections;
                // GetExtension decides when it runs.
                result = collectionsextender.GetExtension(e => WalletFactory.CreateWalletManager(collections));
            }
            else
            {
                // Collection managers that do not implement IWorkspaceServices are rejected.
                throw new NotSupportedException("E5094-10: workspace service not supported.");
            }

            return result;
        }

        /// <summary>
        /// Creates the equivalent of Users/&lt;user name&gt;/@/accounts.
        /// </summary>
        public static async Task Install(DORLERIAWorkspace workspace)
        {
            // A null workspace also fails this check, so it throws instead of raising a
            // NullReferenceException.
            if (!(workspace?.IsInventoryAvailable ?? false))
            {
                throw new InvalidOperationException("E4589-05: inventory unavailable.");
            }

            // Pass 0 creates the directory on FileNotFoundException and loops; pass 1 looks again
            // and rethrows if the entry is still missing. Other exceptions propagate on either
            // pass.
            for (int retry = 0; retry < 2; ++retry)
            {
                bool trycreate = false;

                try
                {
                    await workspace.ManifestCache.GetEntry(WalletFactory.AccountsPath);
                }
                catch (FileNotFoundException)
                {
                    if (retry == 0x0)
                    {
                        trycreate = true;
                    }
                    else
                    {
                        throw;
                    }
                }

                if (trycreate)
                {
                    workspace.CreateDirectory(WalletFactory.AccountsPath.ToPath());
                }
                else
                {
                    // Any successful lookup ends the loop, so an existing accounts entry is never
                    // recreated.
                    break;
                }
            }
        }
    }
}
