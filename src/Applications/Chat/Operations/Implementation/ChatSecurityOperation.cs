/*
 * Handles a chat "SECURITY" command by sending its action to one of three routines: credential
 * status, user credential export or user credential import. The constructor casts the context's
 * command to SecurityCommand, maps a missing action to "default" and passes the command's logical
 * path to SetLogicalPath. An empty Path stands for the signed-in user; otherwise the user comes
 * from the manifest entry's UPN property. Each routine builds a result object and hands it to
 * AddResult, and export and import pass the transfer work to instruction objects run with this
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Applications.Chat.Operations.Implementation
{
    using DORLERIA;
    using DORLERIA.Manifest;
    using DORLERIA.Shell.Model;
    using Applications.Chat.Data;
    using Common;
    using Operations.Abstract;

    internal class ChatSecurityOperation : Operation
    {
        public override String CommandName => "SECURITY";

        public override String ActionCode { get; }

        public SecurityCommand Command { get; }

        public ChatSecurityOperation(OperationContext context) :
            base(context)
        {
            // The cast fails at construction if the context carries any command type other than
            // SecurityCommand.
            Command = (SecurityCommand) context.Command;

            // A null Action becomes "default", which Execute treats the same as
            // "credential-status".
            ActionCode = Command.Action ?? "default";

            SetLogicalPath(Command.LogicalPath);
        }

        public override async Task Execute()
        {
            // Stays null on success, so the finally block can tell ShouldTrace and TraceResult
            // whether the action failed.
            Exception error = null;

            try
            {
                switch (ActionCode)
                {
                    case "default":
                    case "credential-status":
                        await CredentialStatus();
                        break;

                    case "user-export":
                        await UserExport();
                        break;

                    case "user-import":
                        await UserImport();
                        break;

                    default:
                        // Unknown actions land in the catch below like any other failure, so they
                        // are recorded and traced too.
                        throw new NotSupportedException($"E4587-02: action {ActionCode.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                }
            }
            catch (Exception e)
            {
                error = e;
                // The exception is stored first so that the finally block, which runs after this
                // rethrow, sees the failure.
                throw e.PreserveStackTrace();
            }
            finally
            {
                if (ShouldTrace(error))
                {
                    TraceResult(Command, error, "U4587-01", Command.LogicalPath, LogSeverity.debug);
                }
            }
        }

        private async Task CredentialStatus()
        {
            CredentialStatus result;

            // Status for the signed-in user only sets CanImport, with no UPN or certificate
            // lookup.
            if (Path.Length == 0)
            {
                // Get status for the signed-in user

                result = new CredentialStatus
                {
                    CanImport = true
                };
            }
            else
            {
                // Get status for a user from a user-manifest 

                var entry = await GetManifestEntry();

                var manifest = entry.Manifest;
                Check(manifest != null);

                result = new CredentialStatus
                {
                    UPN = manifest.GetPropertyText("UPN"),

                    WorkspaceURI = entry.Path.ToRootedPath()
                };

                // If no certificate matches the UPN, HasPrivateKey and CanExport keep their
                // default values.
                var credential = Collections.Certificates.LookupContext(result.UPN, false);
                if (credential != null)
                {
                    result.HasPrivateKey = credential.HasPrivateKey;
                    result.CanExport = credential.IsExportable;
                }
            }

            AddResult(result);

            // The repository status is fetched only after the result has been added, and only when
            // ValidateRepository returns a repository.
            var repository = ValidateRepository(Command.Repository);
            if (repository != null)
            {
                await repository.GetStatus(null);
            }
        }

        private async Task UserExport()
        {
            String upn;

            var export = new UserExportInstruction
            {
                Password = Command.Password,
                Repository = ValidateRepository(Command.Repository)
            };

            // With an empty path, export.UserName is left unset.
            if (Path.Length == 0)
            {
                // Signed-in user
            }
            else
            {
                var entry = await GetManifestEntry();
                var usermanifest = entry.Manifest;

                // upn is assigned inside the condition, so both a missing manifest and a missing
                // UPN property lead to the exception.
                if (usermanifest != null && (upn = usermanifest.GetPropertyText("UPN")) != null)
                {
                    export.UserName = upn;
                }
                else
                {
                    throw new ArgumentException($"E4588-19: item {Path.ToRootedPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}user-manifest unavailable.");
                }
            }

            await export.ExecuteAsync(this);

            var result = new CredentialExportResult
            {
                TransferCode = export.TransferCode,

                RepositoryLocation = export.Location,

                UserName = export.UserName
            };

            // The URI is built from the export result's fields, so it must follow the assignments
            // above.
            result.QRURI = BuildCredentialImportURI(result);

            AddResult(result);
        }

        /// <summary>
        /// Adds only non-null fields as query parameters: a location of "x", a code of "y" and a
        /// null user name give just the "l" and "c" entries, and a user name of "z" would add "u"
        /// as well.
        /// </summary>
        private String BuildCredentialImportURI(CredentialExportResult result)
        {
            var query = new Dictionary<String, String>();
            String value;

            if ((value = result.RepositoryLocation) != null)
            {
                query.Add("l", value);
            }

            if ((value = result.TransferCode) != null)
            {
                query.Add("c", value);
            }

            if ((value = result.UserName) != null)
            {
                query.Add("u", value);
            }

            return "quasadex:c5115-13?" + query.EncodeQueryString();
        }

        private async Task UserImport()
        {
            var import = new UserImportInstruction
            {
                TransferCode = Command.TransferCode,
                Repository = ValidateRepository(Command.Repository),
                UserName = Command.UserName,
                Password = Command.Password
            };

            await import.ExecuteAsync(this);

            // The returned status takes its UPN from the imported credential rather than from
            // Command.UserName.
            var credential = import.Credential;

            var result = new CredentialStatus
            {
                Certificate = Converters.ChatCertificateConverter.GetCertificateStatus(credential),
                UPN = credential.UserName,
                CanImport = true
            };

            AddResult(result);
        }
    }
}
