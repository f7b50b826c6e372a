using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Shell.Model;
using Security.Context;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.DIGID;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using Applications.Chat.Services.DIGID;
using Applications.Chat.Settings;

namespace Applications.Chat.Operations.Implementation
{
    /// <summary>
    /// The session of the chat: its status, sign-in and sign-out, the creation of a user, the
    /// repositories and the DIGID sign-in. Each action runs the shell's own instruction (user-login,
    /// user-logout, user-create, connect, repository-listing) in this operation's context, as the
    /// shell would run it.
    /// </summary>
    /// <remarks>
    /// Actions: session-status (default), workspace-status, user-login, user-logout, user-create,
    /// user-listing, repository-listing, repository-connect, settings-read, settings-clear,
    /// digid-status, digid-password, digid-setup, digid-login, digid-voucher, digid-reset.
    /// </remarks>
    internal class ChatStatusOperation : Operation
    {
        public override string ActionCode => Command.Action ?? "session-status";

        public override string CommandName => "STATUS";

        protected ChatStatusCommand Command { get; }

        public ChatStatusOperation(OperationContext context) : base(context)
        {
            Command = (ChatStatusCommand)context.Command;
        }

        public override async Task Execute()
        {
            Exception error = null;

            try
            {
                switch (ActionCode)
                {
                    case "session-status":
                        AddResult(GetSessionStatus());
                        break;

                    case "workspace-status":
                        AddResult(GetWorkspaceStatus());
                        break;

                    case "user-login":
                        await UserLogin();
                        break;

                    case "user-logout":
                        await UserLogout();
                        break;

                    case "user-create":
                        await UserCreate();
                        break;

                    case "user-listing":
                        UserListing();
                        break;

                    case "repository-listing":
                        await RepositoryListing();
                        break;

                    case "repository-connect":
                        await RepositoryConnect();
                        break;

                    case "settings-read":
                        AddResult(ChatHostSettingsManager.LoadAuthenticationSettings() ?? new AuthenticationSettings());
                        break;

                    case "settings-clear":
                        ChatHostSettingsManager.ClearAuthenticationSettings();
                        AddResult(GetSessionStatus());
                        break;

                    case "digid-status":
                        AddResult(await DigidStatus());
                        break;

                    case "digid-password":
                        await DigidPassword();
                        break;

                    case "digid-setup":
                        await DigidSetup();
                        break;

                    case "digid-login":
                        await DigidLogin();
                        break;

                    case "digid-voucher":
                        await DigidVoucher();
                        break;

                    case "digid-reset":
                        await GetDigidClient().Reset();
                        AddResult(await DigidStatus());
                        break;

                    default:
                        throw new ArgumentException($"E4350-17: CHAT method {CommandName} action {ActionCode.Quote()} was not supported.");
                }
            }
            catch (Exception x)
            {
                throw (error = x).PreserveStackTrace();
            }
            finally
            {
                if (ShouldTrace(error))
                {
                    // The password is in the command: the trace shows the command only on success,
                    // and never its password.
                    var password = Command.Password;
                    Command.Password = password == null ? null : "*";
                    TraceResult(Command, error, "M4403-62", null, LogSeverity.debug);
                    Command.Password = password;
                }
            }
        }

        #region Session

        /// <summary>
        /// Who is signed in (nobody: an anonymous session), the state of the inventory, and the
        /// menu the session offers: sign-in and user creation when anonymous, the workspace's
        /// menu otherwise.
        /// </summary>
        private SessionStatusResult GetSessionStatus()
        {
            ISecurityContext security = Collections.DefaultSecurity;
            DORLERIAWorkspace workspace = Collections as DORLERIAWorkspace;

            var result = new SessionStatusResult()
            {
                ActiveUPN = security?.UserName,
                DisplayName = security?.CommonName,
                SecurityImplementation = security?.GetType().Name,
                IsInventoryAvailable = workspace?.IsInventoryAvailable ?? false,
                CanInventoryBeMounted = workspace?.CanInventoryBeMounted ?? false,
                SecurityDirectory = DORLERIA.Configuration.DORLERIAConfiguration.SecurityDirectory,
                HomeRepositoryURI = security?.GetRepositoryURIs().FirstOrDefault(),
                DefaultRepositoryURI = Collections.DefaultRepository?.Location,
                Indications = new List<ChatIndication>(),
            };

            if (security == null)
            {
                result.Actions = ChatMenuFactory.GetActions(new[] { ChatCommandID.PrincipalOpen, ChatCommandID.PrincipalCreate }).ToList();
            }
            else
            {
                result.Actions = ChatMenuFactory.GetActions(new ChatItemMenuFlags() { isworkspace = true }).ToList();

                if (!result.IsInventoryAvailable)
                {
                    result.Indications.Add(new ChatIndication()
                    {
                        CssClass = "indication-pending",
                        IconRID = "{CHAT.R.Icon.Inventory}",
                        Content = "{CHAT.R.Session.InventoryPending}",
                    });
                }
            }

            return result;
        }

        private WorkspaceStatus GetWorkspaceStatus()
        {
            DORLERIAWorkspace workspace = Collections as DORLERIAWorkspace;

            return new WorkspaceStatus()
            {
                DefaultUserName = Collections.DefaultUserName,
                DisplayName = Collections.DefaultSecurity?.CommonName,
                IsInventoryAvailable = workspace?.IsInventoryAvailable ?? false,
                MasterLocation = Collections.DefaultRepository?.Location,
            };
        }

        /// <summary>
        /// Signs the user in with the credential named in the command (its password, or a key
        /// store), making it the session's user; SaveSettings keeps the user and repository (never
        /// the password) for the next start.
        /// </summary>
        private async Task UserLogin()
        {
            if (string.IsNullOrWhiteSpace(Command.UserName))
            {
                throw new ArgumentException("E4525-17: username required.");
            }

            var login = new UserLoginInstruction()
            {
                UserName = Command.UserName,
                Password = Command.Password,
                SecurityDirectory = Command.ContainerName,
                UseStore = Command.UseKeyStore,
                UseMachineStore = Command.UseMachineStore,
                SetDefault = true,
            };

            await login.ExecuteAsync(this);

            await ConnectGivenRepository(login.Security);

            if (Command.SaveSettings)
            {
                ChatHostSettingsManager.SaveAuthenticationSettings(new AuthenticationSettings()
                {
                    ProviderKey = Command.UseKeyStore ? "key-store" : "local",
                    KeyContainer = Command.UserName,
                    RepositoryURI = Command.Repository,
                });
            }

            AddResult(GetSessionStatus());
        }

        private async Task UserLogout()
        {
            await new UserLogoutInstruction().ExecuteAsync(this);

            AddResult(GetSessionStatus());
        }

        /// <summary>
        /// Creates the user's credential (protected by the password, or in a key store), with the
        /// repository of the command as its home; reports the credential created.
        /// </summary>
        private async Task UserCreate()
        {
            var create = new UserCreateInstruction()
            {
                CommonName = Command.UserName,
                SecurityDirectory = Command.ContainerName,
                UseStore = Command.UseKeyStore,
                UseMachineStore = Command.UseMachineStore,
                Repository = ValidateRepository(Command.Repository),
            };

            if (Command.Password != null)
            {
                create.Password = global::Security.PasswordFactory.FromPlainText(Command.Password);
            }

            await create.ExecuteAsync(this);

            AddResult(new SecurityStatusCollection()
            {
                Results = new List<DORLERIA.Security.Data.SecurityStatusResult>() { create.Status },
            });
        }

        private void UserListing()
        {
            AddResult(new SecurityContainerCollection()
            {
                Containers = UserListingInstruction.GetPfxContainers().ToList(),
            });
        }

        #endregion

        #region Repositories

        /// <summary>
        /// The repositories the session knows (the command's Repository alone when given), with
        /// their connection status.
        /// </summary>
        private async Task RepositoryListing()
        {
            var listing = new RepositoryListingInstruction()
            {
                ActorUserName = Command.ConnectAs,
                IncludeStatus = true,
                IncludeAdvertisements = Command.EnableAdvertisement,
            };

            if (ValidateRepository(Command.Repository) is IRepositoryLocator repository)
            {
                listing.Repositories.Add(repository);
            }

            await listing.ExecuteAsync(this);

            AddResult(new RepositoryCollection()
            {
                Actions = ChatMenuFactory.GetActions(new[] { ChatCommandID.RepositoryConnect }).ToList(),
                Status = (listing.Results ?? new RepositoryMonitorStatus[0])
                            .Select(r => ConvertRepositoryStatus(r.Location, r.DisplayName, r.Session))
                            .ToList(),
            });
        }

        /// <summary>
        /// Connects the repository of the command (or the default one) as the session's user or
        /// ConnectAs; a repository that can't be reached is reported, not thrown.
        /// </summary>
        private async Task RepositoryConnect()
        {
            var connect = new RepositoryConnectInstruction()
            {
                ActorUserName = Command.ConnectAs,
            };

            if (ValidateRepository(Command.Repository) is IRepositoryLocator repository)
            {
                connect.Repositories.Add(repository);
            }

            await connect.ExecuteAsync(this);

            AddResult(new RepositoryCollection()
            {
                Status = (connect.Status ?? new RepositorySessionStatus[0])
                            .Select(s => ConvertRepositoryStatus(s.Location, s.DisplayName, s))
                            .ToList(),
            });
        }

        private async Task ConnectGivenRepository(ISecurityContext security)
        {
            if (ValidateRepository(Command.Repository) is IRepositoryLocator repository)
            {
                var connect = new RepositoryConnectInstruction()
                {
                    ActorUserName = security?.UserName,
                };

                connect.Repositories.Add(repository);

                await connect.ExecuteAsync(this);
            }
        }

        private static RepositoryConnectionStatus ConvertRepositoryStatus(string location, string displayname, RepositorySessionStatus session)
        {
            var result = new RepositoryConnectionStatus()
            {
                Location = location,
                LocationURL = location,
                DisplayName = displayname ?? session?.DisplayName,
            };

            if (session != null)
            {
                result.IsConnected = session.IsConnected;
                result.Owner = session.Owner;
                result.SessionIdentifier = session.SessionIdentifier;
                result.ConnectedAs = session.UserName;
                result.IsWritable = session.CanWrite();
                result.ActiveQuota = session.ActiveQuota;
                result.AssertedQuota = session.AssertedQuota;
                result.StorageKey = session.StorageKey?.ToBase32();

                if (session.Error != null)
                {
                    result.Error = QUASADEX.Converter.ErrorInfoBasicConverter.GetErrorInfo(session.Error);
                }
            }

            return result;
        }

        #endregion

        #region DIGID

        /// <summary>
        /// The DIGID client of the command's user, as the /__token handshake registered it.
        /// </summary>
        private DigidClientManager GetDigidClient()
        {
            if (string.IsNullOrWhiteSpace(Command.UserName))
            {
                throw new ArgumentException("E4811-10: DIGID username required.");
            }

            var client = DigidClientManager.GetEntry(Command.UserName, Collections.Protection, createif: false);

            if (client == null)
            {
                throw new InvalidOperationException("E4811-11: no DIGID sign-in of user " + Command.UserName.Quote() + " in progress.");
            }

            client.UseStore = Command.UseKeyStore;
            client.UseMachineStore = Command.UseMachineStore;

            return client;
        }

        /// <summary>
        /// A user without a DIGID sign-in in progress is reported as unavailable.
        /// </summary>
        private async Task<DigidStatusResult> DigidStatus()
        {
            if (!string.IsNullOrWhiteSpace(Command.UserName) &&
                DigidClientManager.GetEntry(Command.UserName, Collections.Protection, createif: false) is DigidClientManager client)
            {
                return await client.GetStatus(Command.ResetDigid);
            }

            return new DigidStatusResult()
            {
                UserName = Command.UserName,
                Disposition = DigidDisposition.Unavailable,
            };
        }

        private async Task DigidPassword()
        {
            if (Command.Password == null)
            {
                throw new ArgumentException("E4811-12: DIGID credential password required.");
            }

            AddResult(await GetDigidClient().SetPassword(global::Security.PasswordFactory.FromPlainText(Command.Password)));
        }

        /// <summary>
        /// Sets up the user's credential from the DIGID services: its home repository is the
        /// command's, and its recovery code the command's or a new one, which the result shows.
        /// </summary>
        private async Task DigidSetup()
        {
            var client = GetDigidClient();

            client.HomeRepository = ValidateRepository(Command.Repository) ?? client.HomeRepository;
            client.RecoveryCode = Command.RecoveryCode ?? client.RecoveryCode ?? RecoveryCodeGenerator.GenerateRecoveryCode();

            var result = await client.SetupCredential();

            result.RecoveryCode = client.RecoveryCode;
            result.SelectedRepository = client.HomeRepository?.Location;
            result.IsRepositorySelected = client.HomeRepository != null;

            AddResult(result);
        }

        /// <summary>
        /// Signs in with the credential the DIGID services hold for the user.
        /// </summary>
        private async Task DigidLogin()
        {
            var client = GetDigidClient();
            var credential = await client.GetCredential();

            var login = new UserLoginInstruction()
            {
                Security = credential,
                SetDefault = true,
            };

            await login.ExecuteAsync(this);

            await ConnectGivenRepository(credential);

            AddResult(GetSessionStatus());
        }

        private async Task DigidVoucher()
        {
            var client = GetDigidClient();
            var result = await client.GetStatus();

            result.VoucherCode = await client.GetPromotionVoucherCode(ValidateRepository(Command.Repository));

            AddResult(result);
        }

        #endregion
    }
}
