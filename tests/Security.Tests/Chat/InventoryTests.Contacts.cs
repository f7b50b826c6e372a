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
                var upn = CreateAndSignIn(shell, "ctanna");
                // published before in the shell: the chat's publication supersedes that one and stays
                Run(shell, "publish -u");
                var published = Post("{\"$type\":\"ChatManifestCommand\",\"Action\":\"manifest-publish\",\"LogicalPath\":\"@/contacts/" + upn + "\",\"Argument\":{\"$type\":\"Applications.Chat.Data.PublicationProperties\",\"DisplayName\":\"Anna\",\"Keywords\":\"ctannasmanifest\"}}");
                Assert.True(199 == (int)published["Status"], published.ToString());
                var inventory = Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"collection-status\",\"CollectionURI\":\"quasadex:workspace:" + upn + ":0\"}", "CollectionStatus");
                Assert.True((bool)inventory["Items"].First()["IsMounted"], inventory.ToString());
                Assert.StartsWith("quasadex:c5117-03?", (string)Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"contact-export\",\"LogicalPath\":\"" + upn + "\"}", "UriInfoResult")["Items"].First()["SiteURI"]);
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                CreateAndSignIn(shell, "ctbert");
                var found = Done("{\"$type\":\"SearchCommand\",\"SearchText\":\"ctannasmanifest\"}", "SearchResultCollection");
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
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"ctelse\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                var file = System.IO.Path.Combine(_dir, "ctelse.cer");
                // the certificate of a user created here, as another user would hand it over
                System.IO.File.WriteAllBytes(file, new System.Security.Cryptography.X509Certificates.X509Certificate2(System.IO.Path.Combine(_dir, "PFX", "ctelse.pfx"), "pw").RawData);
                var missing = Post("{\"$type\":\"SearchCommand\",\"SearchText\":\"ctelse\"}");
                Assert.Equal(900, (int)missing["Status"]);

                CreateAndSignIn(shell, "ctdirk");
                Run(shell, "contact-import " + file);
                Assert.Contains("ctelse", Run(shell, "ls @/contacts"));
                var contacts = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\"}", "ContactCollection");
                Assert.Contains(contacts["Items"].First()["Records"], r => ((string)r["UPN"]).StartsWith("ctelse/"));
            }
        }

        [Fact]
        public void ACredentialExportedThroughTheChatIsImportedBack()
        {
            using (var shell = Start())
            {
                CreateAndSignIn(shell, "ctcora");
                // the recipient reads the transfer without a credential: a supervisor lets anonymous read
                Run(shell, "rc -gr anonymous");
                var export = Done("{\"$type\":\"SecurityCommand\",\"Action\":\"user-export\",\"Password\":\"transfer\"}", "CredentialExportResult")["Items"].First();
                var wrong = Post("{\"$type\":\"SecurityCommand\",\"Action\":\"user-import\",\"TransferCode\":\"" + (string)export["TransferCode"] + "\",\"UserName\":\"ctcora\",\"Password\":\"other\"}");
                Assert.Contains("E4422-04", wrong.ToString());
                var import = Done("{\"$type\":\"SecurityCommand\",\"Action\":\"user-import\",\"TransferCode\":\"" + (string)export["TransferCode"] + "\",\"UserName\":\"ctcora\",\"Password\":\"transfer\"}", "CredentialStatus");
                Assert.StartsWith("ctcora", (string)import["Items"].First()["UPN"]);
                // the transfer leaves the repository driver's client open: the inventory still pushes to the host
                Run(shell, "write @/transferred.txt x");
                Run(shell, "push");
            }
        }

        /// <summary>A credential made here is self-signed, and its certificate status says so.</summary>
        [Fact]
        public void ASelfSignedCredentialsCertificateStatusIsToldApartFromAnUnspecifiedOne()
        {
            var status = Applications.Chat.Converters.ChatCertificateConverter.GetCertificateStatus(WalletManagerTests.Owner(_dir, _host.Server.Location));
            Assert.NotEqual(Applications.Chat.Data.CertificateDisposition.Unspecified, status.Disposition);
            Assert.Equal(Applications.Chat.Data.CertificateDisposition.SelfSigned, status.Disposition);
        }
    }
}
