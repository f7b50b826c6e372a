    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    using Common;

    using DORLERIA.Drivers.CUBE;
    using DORLERIA.Publications;
    using DORLERIA.Publications.Data;
    using DORLERIA.Repositories;
    using DORLERIA.Security.Data;

    using Security.Context;
    using Security.Exceptions;
    using Security.Methods.Passwords;

    using DRATAVEL;
    using DRATAVEL.Data;

    using Serialization.BER;

namespace DORLERIA.Security
{
    /// <summary>
    /// Represents the PFX credential transfer 'engine'.
    /// </summary>

    /// <remarks>
    /// 
    /// This engine is used for the transfer of security credentials in PFX form for 'all' supported platforms.
    /// 
    /// The mechanism is based on archive attachments associated with a 'key-derived' anchor; both sides
    /// of the transfer will agree on a common anchor based on the transfer code obtained through some 
    /// out-of-band channel. In addition, a target server and expiration time must be provided. 
    /// 
    /// In order to prepare a credential transfer, a 'write' context is established; in this context
    /// the 'engine' will attach encrypted segments to the associated anchor. The communication channel
    /// must support 'detach' with a custom access control; this will render the credential accessible
    /// by the recipient.
    /// 
    /// In order to acquire a credential transfer, a 'read' context is established; in this context,
    /// the 'engine' will query and obtain attachments associated with the agreed upon anchor. 
    /// 
    /// The details of the transfer are outside the prwevue of the 'engine'; it is expected for the
    /// remote process to collect the returned security token before the expiration.
    ///
    /// </remarks>
    ///

    public class P4585CubePfxTransfer
    {
        /// <summary>   
        /// Represents the (default) attachment chunk size.
        /// </summary>

        public const int AttachmentChunkSize = 512;


        /// <summary>
        /// Gets or sets the repository to use.
        /// </summary>

        public IRepositoryLocator? Repository { get; set; }

        /// <summary>
        /// The related certificate password.
        /// </summary>

        public string? Password { get; set; }


        /// <summary>
        /// The security credential to be transferred. Context's private key must be exportable.
        /// </summary>

        public ISecurityContext? Security { get; set; }

        /// <summary>
        /// Gets or sets the security provider to use.
        /// </summary>

        public ISecurityTransfer? Provider { get; set; }


        #region services

        public override string ToString() => this.GetType().Name;


        protected void Trace(bool condition, string message, params object?[]? data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }


        /// <summary>
        /// Validates the currently selected service for upload.
        /// </summary>

        private DRATAVEL.ICUBE4365Client ValidateClient()
        {
            if (this.Repository is null)
            {
                throw new ArgumentException("E5115-16: PFX transfer repository required.");
            }

            this.Repository.GetRepositoryService(out ICUBE4365Client result, this.Security);

            return result;
        }


        #endregion

        #region operations

        /// <summary>
        /// Implements a key-derived anchor supplier based on a sequence of SHA-256 hashes.
        /// </summary>

        private class AnchorGenerator
        {
            private byte[] _current;

            private readonly string _tc;

            public AnchorGenerator(string tc)
            {
                _tc = tc;
                _current = tc.ToSHA256();
            }

            public byte[] GetNextAnchor()
            {
                // Each anchor hashes the code with the previous anchor, so both sides derive the
                // same chain from the code alone: chunk n sits at the n-th anchor.
                _current = (_tc + ":" + _current.ToBase32()).ToSHA256();
                return _current;
            }

        } // AnchorGenerator

        private abstract class TransferContext
        {
            public TransferContext(P4585CubePfxTransfer parent)
            {


            }
        }

        private class ExportContext : TransferContext
        {
            public ExportContext(P4585CubePfxTransfer parent, byte[] pfxcontent, SecurityExportParameters pex)
                : base(parent)
            {


            }
        }


        /// <summary>
        /// Allocates a random 6-digit transfer code.
        /// </summary>

        private string AllocateTransferCode()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var buffer = new byte[4];

                rng.GetBytes(buffer);

                // Gives 100000..999999; the modulo leaves a slight bias toward lower values
                // because 2^32 is not a multiple of 900000.
                var result = 100_000 + (int)(BitConverter.ToUInt32(buffer, 0) % 900_000);

                return result.ToString();
            }
        }

        /// <summary>
        /// Exports the credential from the selected service in pfx form.
        /// </summary>

        private async Task<byte[]> EncodeCredential()
        {
            var pex = new SecurityExportParameters();

            pex.Password = this.Password;
           
            return await this.Provider!.Export(this.Security!, pex);
        }


        /// <summary>
        /// Builds attachment access control for the transfer.
        /// </summary>

        private AttachmentAccessControl BuildAccessControl()
        {
            // Chunks are readable by "anonymous", since the recipient has no credential yet and
            // finds them only through the code-derived anchors.
            var actor = new AccessControlEntry() { Privilege = AccessPrivilege.Read, UserName = "anonymous" };
            var result = new AttachmentAccessControl() { Entries = new[] { actor }.ToList() };

            return result;
        }


        /// <summary>
        /// Encrypts the content as a key store protects its records: with a key derived from the
        /// password, tweaked by the transfer code, which both sides of the transfer know.
        /// </summary>

        private byte[] ProtectContent(string tc, byte[] content)
        {
            return new PlainTextPasswordDerivedKey(this.Password!).CreateProtocolProtection(("pfx-transfer:" + tc).ToUTF8(), null).Protect(content);
        }

        /// <summary>
        /// Decrypts content made by ProtectContent with the same transfer code and password; with
        /// another password it fails as the import of the content would (E4422-04).
        /// </summary>

        private byte[] UnprotectContent(string tc, byte[] content)
        {
            try
            {
                return new PlainTextPasswordDerivedKey(this.Password!).CreateProtocolProtection(("pfx-transfer:" + tc).ToUTF8(), null).UnProtect(content);
            }
            catch (SecuritySerializationException xc)
            {
                throw new ApplicationException("E4422-04: failed to load credential from PKCS#12 content.", xc);
            }
        }

        #endregion

        /// <summary>
        /// Establishes the credential for transfer. The method will return
        /// a transferable security token that can be redeemed at the target
        /// server within the expiration time. 
        /// </summary>

        public async Task<SecurityTransferToken> Establish()
        {
            var pfxcontent = await EncodeCredential();
            var result = new SecurityTransferToken();

            result.Location = this.Repository!.Location;
            // Chunks and token expire 600 seconds after establishing, so the recipient must redeem
            // within ten minutes.
            result.Expires = DateTime.UtcNow.AddSeconds(600.0);
            result.TransferCode = AllocateTransferCode();

            var protectedcontent = ProtectContent(result.TransferCode, pfxcontent);
            var ag = new AnchorGenerator(result.TransferCode);
            var access = this.BuildAccessControl();

            var client = ValidateClient(); // the repository driver's own client, which its other users go on using: not disposed here
            {
                using (var s = new MemoryStream(protectedcontent))
                {
                    while (s.Position < s.Length)
                    {
                        // Splits the encrypted PFX into 512-byte chunks; for example 1300 bytes give
                        // chunks of 512, 512 and 276 bytes on three successive anchors.
                        var bytes = Math.Min(s.Length - s.Position, AttachmentChunkSize);
                        var chunk = s.ReadBuffer(bytes);
                        var anchor = ag.GetNextAnchor();
                        var apar = new AttachParameters();

                        apar.ContentType = "application/octet-stream";
                        apar.Expires = result.Expires;
                        apar.AccessControl = access;
                        apar.Content = chunk;
                        apar.Index = ".";
                        // The content key is the SHA-256 of the chunk itself.
                        apar.ContentKey = apar.Content.ToSHA256();
                        apar.Signature = this.Security!.ComputeAttachmentSignature(anchor, apar);

                        await client.Attach(anchor, apar);

                    } // while

                } // using

            } // using

            // done.

            Trace(true, "M4586-13: transfer token attached " + pfxcontent.Length + " bytes.");

            return result;
        }


        /// <summary>
        /// Acquires the security context encoded into the token.
        /// </summary>


        public async Task<ISecurityContext> Acquire(SecurityTransferToken argument)
        {
            var pimport = new SecurityImportParameters();

            pimport.Password = this.Password;

            // acuiqire content:

            var ag = new AnchorGenerator(argument.TransferCode!);
            var qparam = new QueryParameters();

            qparam.Direction = QueryDirection.Forward;
            qparam.ContentType = "application/octet-stream";
            qparam.ContentIndex = ".";
            qparam.Fetch = 1;

            var client = ValidateClient(); // the repository driver's own client, which its other users go on using: not disposed here
            {
                using (var s = new MemoryStream())
                {
                    // Reading stops at the first anchor with no attachment, so a missing chunk in
                    // the middle ends the read early.
                    while (true)
                    {
                        var request = new QueryRequest();

                        request.AnchorKey = ag.GetNextAnchor();
                        request.Parameters = qparam;
                        request.WantContent = true;

                        var response = await client.Query(request);
                        var aresult = response.Attachments?.FirstOrDefault();

                        if (aresult is not null)
                        {
                            s.Write(aresult.Content);
                        }
                        else
                        {
                            break;
                        }

                    } // while

                    Trace(true, "M4586-12: received " + s.Length + " bytes ...");

                    pimport.Content = s.ToArray();

                } // using 

            } // using

            // An empty result means no chunk was found under the first anchor, usually a wrong or
            // expired code.
            if(pimport.Content.Length == 0)
            {
                throw new FileNotFoundException(@"E4587-17: credential acquisition failed; no information related to the given transfer-code was found in repository " + this.Repository!.Location.Quote() + ".");
            }

            // import:

            pimport.Content = UnprotectContent(argument.TransferCode!, pimport.Content);

            var result = await this.Provider!.Import(pimport);

            // done.

            return result;
        }


    } // P4585CubePfxTransfer
} // namespace
