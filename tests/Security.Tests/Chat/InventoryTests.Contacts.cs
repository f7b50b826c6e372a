using System.Linq;

using DORLERIA.Shell;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>The inventory's contact, manifest, search and security jobs through CHAT_POST.</summary>
    public partial class InventoryTests
    {
        private string CreateAndSignIn(DORLERIAShellProgram shell, string user)
        {
            Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"" + user + "\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
            SignIn(shell, user);
            return (string)Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"identity-listing\"}", "ContactCollection")["Items"].Single()["Records"].Single()["UPN"];
        }

        [Fact]
        public void AManifestPublishedThroughTheChatIsFoundAddedAsAContactAndListed()
        {
            using (var shell = Start())
            {
                var upn = CreateAndSignIn(shell, "erin");
                // published before in the shell: the chat's publication supersedes that one and stays
                Run(shell, "publish -u");
                var published = Post("{\"$type\":\"ChatManifestCommand\",\"Action\":\"manifest-publish\",\"LogicalPath\":\"@/contacts/" + upn + "\",\"Argument\":{\"$type\":\"Applications.Chat.Data.PublicationProperties\",\"DisplayName\":\"Erin\",\"Keywords\":\"erinsmanifest\"}}");
                Assert.True(199 == (int)published["Status"], published.ToString());
                Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"collection-status\",\"CollectionURI\":\"quasadex:workspace:erin:0\"}", "CollectionStatus");
                Assert.StartsWith("quasadex:c5117-03?", (string)Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"contact-export\",\"LogicalPath\":\"" + upn + "\"}", "UriInfoResult")["Items"].First()["SiteURI"]);
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                CreateAndSignIn(shell, "frank");
                var found = Done("{\"$type\":\"SearchCommand\",\"SearchText\":\"erinsmanifest\"}", "SearchResultCollection");
                Assert.NotEmpty(found["Items"].First()["Results"]);
                var uri = (string)Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"contact-lookup\",\"LogicalPath\":\"" + upn + "\"}", "ContactRecord")["Items"].First()["WorkspaceURI"];
                Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"contact-add\",\"LogicalPath\":\"@/contacts\",\"Argument\":\"" + uri + "\"}", "ChatWriteResult");
                var contacts = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\"}", "ContactCollection");
                Assert.Contains(contacts["Items"].First()["Records"], r => (string)r["UPN"] == upn);
                Assert.Contains("manifest", Run(shell, "ls @/contacts/" + upn));
            }
        }

        [Fact]
        public void AContactImportedInTheShellIsListedAndASearchWithoutTheInventoryAnswersItsError()
        {
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"ivy\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                var file = System.IO.Path.Combine(_dir, "ivy.cer");
                // the certificate of a user created here, as another user would hand it over
                System.IO.File.WriteAllBytes(file, new System.Security.Cryptography.X509Certificates.X509Certificate2(System.IO.Path.Combine(_dir, "PFX", "ivy.pfx"), "pw").RawData);
                var missing = Post("{\"$type\":\"SearchCommand\",\"SearchText\":\"ivy\"}");
                Assert.Equal(900, (int)missing["Status"]);

                CreateAndSignIn(shell, "hal");
                Run(shell, "contact-import " + file);
                Assert.Contains("ivy", Run(shell, "ls @/contacts"));
                var contacts = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\"}", "ContactCollection");
                Assert.Contains(contacts["Items"].First()["Records"], r => ((string)r["UPN"]).StartsWith("ivy/"));
            }
        }

        [Fact]
        public void ACredentialExportedThroughTheChatIsImportedBack()
        {
            using (var shell = Start())
            {
                CreateAndSignIn(shell, "gina");
                // the recipient reads the transfer without a credential: a supervisor lets anonymous read
                Run(shell, "rc -gr anonymous");
                var export = Done("{\"$type\":\"SecurityCommand\",\"Action\":\"user-export\",\"Password\":\"transfer\"}", "CredentialExportResult")["Items"].First();
                var import = Done("{\"$type\":\"SecurityCommand\",\"Action\":\"user-import\",\"TransferCode\":\"" + (string)export["TransferCode"] + "\",\"UserName\":\"gina\",\"Password\":\"transfer\"}", "CredentialStatus");
                Assert.StartsWith("gina", (string)import["Items"].First()["UPN"]);
            }
        }
    }
}
