/*
 * Runs the client side of a pairing handshake. Authenticate decodes the pairing code into a
 * session key and an optional commitment. For an ECIC credential, the code injects the commitment
 * into a server-side security protocol and posts the protocol's first message as a JSON challenge
 * to the handshake URL. It then feeds the reply's data back into the same protocol instance. If
 * the protocol ends ready, the remote principal is opened as a credential and exposed through
 * RemoteIdentity. Input, Response and RemoteIdentity are overwritten on each Authenticate call.
 */
using DORLERIA;
using DORLERIA.Security;
using Common;
using Communication.Server.DIGID.Messages;
using Newtonsoft.Json;
using Security;
using Security.Context;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    /// <summary>
    /// Represents a client-side DCSM authentication handshake.
    /// </summary>
    public class CubeAuthenticationHandshake
    {
        #region Internals

        /// <summary>
        /// Indented output with nulls omitted, so request fields left unset are not sent at all.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        #endregion
        #region Public properties

        public PairingToken Input { get; private set; }
        /// <summary>
        /// Must be set before Authenticate; only an ECICSecurityCredential is accepted, anything
        /// else (including null) throws NotSupportedException.
        /// </summary>
        public ISecurityContext ServiceSecurity { get; set; }
        public string ServiceName { get; set; }
        /// <summary>
        /// Set as soon as the server's reply is parsed, so it can hold a failed reply when
        /// Authenticate throws afterwards.
        /// </summary>
        public HandshakeResponse Response { get; private set; }
        public ISecurityContext RemoteIdentity { get; private set; }

        /// <summary>
        /// Decoded form of the pairing code; HandshakeURL is filled in separately from the caller's
        /// argument.
        /// </summary>
        public class PairingToken
        {
            public byte[] SessionKey;
            public string Code;
            public byte[] Commitment;
            public string HandshakeURL;
        }

        #endregion
        #region Public methods

        public override string ToString()
        {
            return GetType().Name;
        }

        private void Trace(string message, params object[] data)
        {
            // The header pads the ToString value, the type name, to 30 characters so log columns
            // line up.
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        public async Task Authenticate(string hsurl, string code)
        {
            // Cleared first so results from an earlier call never survive a call that fails.
            Response = null;
            RemoteIdentity = null;

            Input = ParsePairingCode(code);
            Input.HandshakeURL = hsurl;

            switch (ServiceSecurity)
            {
                case ECICSecurityCredential credential:
                    await AuthenticateECIC(Input, credential);
                    break;
                default:
                    throw new NotSupportedException("E4549-10: service credential [" + ServiceSecurity + "] was not supported.");
            }
        }

        private async Task AuthenticateECIC(PairingToken input, ECICSecurityCredential credential)
        {
            var actor = credential.Principal;
            var protocol = actor.GetService<ISecurityProtocolServerFactory>().CreateServer();

            // The commitment has to be injected before the first Process call, which produces the
            // challenge from a null input.
            SetProtocolCommitment(protocol, actor, input.Commitment);
            var challenge = (byte[])protocol.Process(null);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(input.HandshakeURL);
                // A GET to the base address comes first; its response is not examined.
                await client.GetAsync(string.Empty);

                var request = new HandshakeRequest();
                request.op = HandshakeOpCode.challenge.ToString();
                request.code = input.Code;
                request.data = challenge;
                request.hsurl = input.HandshakeURL;
                request.service = ServiceName;
                request.wanttoken = true;
                request.wantsepl = true;

                var jsontext = JsonConvert.SerializeObject(request, JsonSettings);
                var content = new StringContent(jsontext, Encoding.UTF8, "application/json");

                // The pairing code is masked with "***" in the logged request unless it is empty.
                Trace("M4649-13: <==== AUTH", string.IsNullOrEmpty(input.Code) ? jsontext : jsontext.Replace(input.Code, "***"));

                var response = await client.PostAsync("", content);
                jsontext = await response.Content.ReadAsStringAsync();

                var handshakeresponse = JsonConvert.DeserializeObject<HandshakeResponse>(jsontext);
                Response = handshakeresponse;
                Trace("M4649-13: ====> AUTH", ObjectDebugFormatter.ToDebugString(Response));

                // Failure here happens before the protocol sees any reply data, so no remote
                // identity is set.
                if (!Response.success)
                {
                    throw new ApplicationException("E4549-14: handshake unsuccessful: " + Response.message);
                }

                var m = Response.data;
                // The server's data completes the protocol exchange; only the ready disposition
                // counts as success.
                m = (byte[])protocol.Process(m);

                if (protocol.Disposition != SecurityProtocolDisposition.ready)
                {
                    throw new ApplicationException("E4649-15: handshake security protocol failed.");
                }

                // Anything other than an ISecurityPrincipal under "Remote" is treated as
                // unavailable and throws.
                var remoteidentity = protocol.GetResult("Remote") as ISecurityPrincipal;

                if (remoteidentity != null)
                {
                    RemoteIdentity = DeviceCertificateManager.Instance.OpenCredential(remoteidentity);
                }
                else
                {
                    throw new ApplicationException("E4651-03: remote identity unavailable.");
                }
            }

            Log.Create(LogSeverity.success)
                .WithHeader("M4649-17: CUBE device authentication handshake successful.")
                .WithFormattedData(new { RemoteIdentity.UserName, RemoteIdentity.KeyIdentifier, input.HandshakeURL })
                .Submit();
        }

        private void SetProtocolCommitment(ISecurityProtocolTerminal protocol, ISecurityPrincipal identity, byte[] commitment)
        {
            // The commitment bytes are used as the identifier for loading a key from the
            // principal's key store.
            var storage = identity.GetService<IKeyStoreLoad>();
            var key = storage.LoadKey(commitment);

            protocol.SetParameter("InjectedCommitment", key);
        }

        #endregion
        #region Internals

        private PairingToken ParsePairingCode(string code)
        {
            var pt = new PairingToken();
            // The code is Base32; for example, 40 decoded bytes give a 32-byte session key and an
            // 8-byte commitment.
            var ba = Common.Base32Encoding.GetBytes(code);

            pt.SessionKey = ba.Extract(0, 32);

            // With 32 bytes or fewer, Commitment stays null.
            if (32 < ba.Length)
            {
                pt.Commitment = ba.Extract(32, ba.Length - 32);
            }

            pt.Code = code;

            return pt;
        }

        #endregion
    }
}
