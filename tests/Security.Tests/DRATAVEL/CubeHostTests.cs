using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using DORLERIA.Security;
using DORLERIA.Security.Data;
using DRATAVEL.Data;
using DRATAVEL.Network;
using Hosts.CubeHost;
using Security;
using Security.Context;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    /// <summary>
    /// The CUBE host as hosts/CubeHost starts it, on a free loopback port over https with its
    /// database on the VDB engine in a data directory of its own, and the program's client.
    /// </summary>
    public class CubeHostTests
    {
        /// <summary>
        /// The host's AUTH names a user by a certificate sent alone (the client's form under Mono) as by its credential:
        /// an authority-issued 'name/KEYID' by its base name, under which access and signers are kept.
        /// </summary>
        [Fact]
        public void ACertificateSentAloneNamesAnAuthorityIssuedUserByItsBaseName()
        {
            var user = new global::Stubs.DigidService.DigidUser("dora.example.org");
            var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(new global::Stubs.DigidService.DigidAuthority().IssueCredential(user.Name, "pw", null), "pw");
            Assert.Equal("dora.example.org", global::DRATAVEL.Converters.CertificateConverter.PopulateCertificateParameters(x509, new CertificateParameters()).UserName);
        }


        [Fact]
        public async Task HostInstallsItsSchemaAndAnswersStatusAuthAndAStoredWrite()
        {
            var directory = Path.Combine(Path.GetTempPath(), "cube-host-" + Guid.NewGuid().ToString("N"));
            var protection = new PfxProtectionService();
            protection.CreateCredential(new CredentialParameters { Name = "cubetester", FileName = Path.Combine(directory, "tester.pfx"), Password = PasswordFactory.FromPlainText("x") });
            var tester = protection.OpenCredential(new CredentialParameters { FileName = Path.Combine(directory, "tester.pfx"), Password = PasswordFactory.FromPlainText("x") });

            var accept = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            try
            {
                using (var server = CubeHostProgram.CreateServer(new[] { "--data", directory, "--port", global::Security.Tests.BRIVOTEC.AdapterTests.FreePort().ToString(), "--supervisor", "cubetester" }))
                {
                    server.Start();
                    Assert.StartsWith("https://127.0.0.1:", server.Location);
                    Assert.True(File.Exists(Path.Combine(directory, CubeHostProgram.CertificateFileName)));

                    // the client authenticates itself (on Mono with the certificate alone) and reads
                    // the host's status as the signed-in user
                    using (var client = new CubeHttpClient { Location = server.Location, Credential = tester })
                    {
                        var status = await client.Status();
                        Assert.Equal("cubetester", status.Items.OfType<SessionStatus>().Single().UserName);
                        Assert.NotNull(status.Items.OfType<StorageStatus>().Single().StorageKey);

                        // one write stored and read back
                        var anchor = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                        await client.Attach(anchor, new AttachParameters { ContentType = "text/plain", Index = "note", Content = new byte[] { 1, 2, 3 } });
                        var query = await client.Query(new QueryRequest(anchor));
                        var attachment = query.Attachments.Single();
                        Assert.Equal("note", attachment.ContentIndex);
                        Assert.Equal(new byte[] { 1, 2, 3 }, attachment.Content);

                        // a reader pages forward by insert time: an updated item (its content attached again) read once
                        // is not read again after it (the pull of a restart read it until the socket closed)
                        await client.Attach(anchor, new AttachParameters { ContentType = "text/plain", Index = "note", Content = new byte[] { 1, 2, 3 } });
                        var after = await client.Query(new QueryRequest(anchor).WithParameters(new QueryParameters { After = attachment.InsertTime }));
                        Assert.Empty(after.Attachments ?? new System.Collections.Generic.List<AttachResult>());
                    }
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = accept;
            }
        }

        [Fact]
        public async Task AGrantToAQualifiedNameLetsThatUserWriteAndNoOtherUser()
        {
            var directory = Path.Combine(Path.GetTempPath(), "cube-host-" + Guid.NewGuid().ToString("N"));
            var protection = new PfxProtectionService();
            Func<string, ISecurityContext> credential = name =>
            {
                protection.CreateCredential(new CredentialParameters { Name = name, FileName = Path.Combine(directory, name + ".pfx"), Password = PasswordFactory.FromPlainText("x") });
                return protection.OpenCredential(new CredentialParameters { FileName = Path.Combine(directory, name + ".pfx"), Password = PasswordFactory.FromPlainText("x") });
            };
            ISecurityContext owner = credential("cubeowner"), carol = credential("carol"), dave = credential("dave");
            var anchor = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

            var accept = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            try
            {
                using (var server = CubeHostProgram.CreateServer(new[] { "--data", directory, "--port", global::Security.Tests.BRIVOTEC.AdapterTests.FreePort().ToString(), "--supervisor", "cubeowner" }))
                {
                    server.Start();
                    // the supervisor grants write to carol's qualified name, as `rc -gw carol/<key id>` sends it
                    using (var client = new CubeHttpClient { Location = server.Location, Credential = owner })
                    {
                        await client.Manifest(new ManifestRequest { Action = "register", ContentType = "cube/acl-4937-05", Content = System.Text.Encoding.UTF8.GetBytes("<AccessControl><grant name=\"" + carol.UserName + "\" access=\"Write\"/></AccessControl>") });
                    }
                    using (var client = new CubeHttpClient { Location = server.Location, Credential = carol })
                    {
                        Assert.Equal(AccessPrivilege.Write, (await client.Status()).Items.OfType<SessionStatus>().Single().GeneralAccess);
                        await client.Attach(anchor, new AttachParameters { ContentType = "text/plain", Index = "note", Content = new byte[] { 1 } });
                    }
                    using (var client = new CubeHttpClient { Location = server.Location, Credential = dave })
                    {
                        await Assert.ThrowsAnyAsync<Exception>(() => client.Attach(anchor, new AttachParameters { ContentType = "text/plain", Index = "note", Content = new byte[] { 2 } }));
                    }
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = accept;
            }
        }
    }
}
