using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;

using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Security.Collections;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Validation;

using Security.Context;
using Security.P4536;
using Security.P4536.Data;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// One member of a group: as the group definition being applied names him (<see cref="InGroup"/>), as the
    /// member certificates published in the repository name him (<see cref="InRepository"/>), or both. What
    /// applying the definition does to him follows (<see cref="Action"/>).
    /// </summary>
    public class GroupCertificateEntry
    {
        private readonly GroupSecurityMapper _mapper;
        private readonly List<PublicationManifestHeader> _headers;
        private readonly Lazy<Task<ISecurityContext>> _security;
        private readonly Lazy<byte[]> _encoded;

        /// <summary>
        /// The certificate to publish for a participant of the group definition.
        /// </summary>
        public GroupCertificateEntry(GroupSecurityMapper mapper, SharingParticipant participant)
            : this(mapper, participant?.UserName)
        {
            Role = participant.Role;
            InGroup = true;
        }

        /// <summary>
        /// A member certificate found in the repository; the member is the publication's index.
        /// </summary>
        public GroupCertificateEntry(GroupSecurityMapper mapper, PublicationManifestHeader header)
            : this(mapper, header?.ContentIndex)
        {
            _headers.Add(header);
            PublicationTime = header.PublicationTime;
            InRepository = true;
        }

        private GroupCertificateEntry(GroupSecurityMapper mapper, string username)
        {
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            UserName = !string.IsNullOrWhiteSpace(username) ? username : throw new ArgumentException("E4535-11: group member name required.");
            _headers = new List<PublicationManifestHeader>();
            _security = new Lazy<Task<ISecurityContext>>(() => _mapper.GetSecurity(UserName));
            _encoded = new Lazy<byte[]>(EncodeCertificate);
        }

        public string UserName { get; }

        public SharingRole Role { get; private set; }

        public bool InGroup { get; private set; }

        public bool InRepository { get; private set; }

        /// <summary>
        /// The newest publication of the member's certificate.
        /// </summary>
        public DateTime PublicationTime { get; private set; }

        /// <summary>
        /// Every publication of the member's certificate, withdrawn together when he leaves the group.
        /// </summary>
        public IEnumerable<PublicationManifestHeader> AllHeaders => _headers;

        /// <summary>
        /// A new member is published, a member left out of the definition is concealed.
        /// </summary>
        internal GroupCertificateAction Action =>
            (InGroup && !InRepository) ? GroupCertificateAction.Publish :
            (!InGroup && InRepository) ? GroupCertificateAction.Conceal :
            (InGroup && InRepository) ? GroupCertificateAction.Unchanged :
            GroupCertificateAction.Unspecified;

        /// <summary>
        /// A group ("group:..."), a member of which is any member of that group.
        /// </summary>
        public bool IsGroup => UserNameValidator.IsValidGroupName(UserName);

        /// <summary>
        /// "public" or "anonymous": anyone, who gets the protection key itself instead of a cryptogram.
        /// </summary>
        public bool IsBuiltInGroup => UserName == "public" || UserName == "anonymous";

        /// <summary>
        /// The member's certificate, resolved once.
        /// </summary>
        public Task<ISecurityContext> Security => _security.Value;

        /// <summary>
        /// The group member certificate that admits the member with his role, signed by the acting user.
        /// </summary>
        public byte[] EncodedCertificate => _encoded.Value;

        /// <summary>
        /// Takes in what another entry of the same member knows.
        /// </summary>
        public void Merge(GroupCertificateEntry other)
        {
            if (other.UserName != UserName)
            {
                throw new ArgumentException("E4535-12: group member " + other.UserName.Quote() + " does not merge into " + UserName.Quote() + ".");
            }

            if (other.InGroup)
            {
                Role = other.Role;
                InGroup = true;
            }

            if (other.InRepository)
            {
                _headers.AddRange(other._headers.Where(h => !_headers.Contains(h)));
                PublicationTime = (other.PublicationTime > PublicationTime) ? other.PublicationTime : PublicationTime;
                InRepository = true;
            }
        }

        /// <summary>
        /// Reads the newest published certificate: its decoded data and, when the acting user can open it, the
        /// group's collection protection key.
        /// </summary>
        public async Task<IGroupMemberStatus> GetStatus()
        {
            var header = _headers.OrderByDescending(h => h.PublicationTime).FirstOrDefault();
            if (header == null)
            {
                return new GroupMemberStatus(GroupMemberDisposition.Unavailable);
            }

            ChangeSet cset = await Task.Run(() => header.LoadPublicationChangeSet(_mapper.Repository));

            byte[] encoded = ReadFile(cset, "certificate.bin") ?? throw new FileNotFoundException("E4535-13: group member certificate missing.");

            var result = new GroupMemberStatus(GroupMemberDisposition.Present);
            result.EncodedGMC = encoded;
            result.Data = new GroupCertificateSerializer(_mapper).DecodeGMC(encoded);
            result.CPK = TryReadProtectionKey(cset);

            return result;
        }

        private ICollectionProtectionKey TryReadProtectionKey(ChangeSet cset)
        {
            ICollectionProtectionKey result = null;

            try
            {
                if (ReadFile(cset, "cpk.bin") is byte[] key)
                {
                    result = CollectionProtectionKey.Load(new CryptogramContent() { Algorithm = CollectionProtectionKey.DefaultProtectionAlgorithm, KeyMaterial = key });
                }
                else if (UserName == _mapper.Actor?.UserName && ReadFile(cset, "cryptogram.bin") is byte[] cryptogram)
                {
                    result = CPK_4536.Decode(cryptogram, _mapper.Actor.GetX509Certificate2());
                }
            }
            catch (Exception x)
            {
                Log.CreateWarning().WithHeader("W4535-14: group member " + UserName.Quote() + " protection key unreadable.").WithExceptionData(x).Submit();
            }

            return result;
        }

        private byte[] EncodeCertificate()
        {
            var data = new GroupCertificateData()
            {
                GroupURI = _mapper.CollectionURI,
                Assertions = new List<GroupCertificateAssertion>()
                {
                    new GroupCertificateAssertion() { UserName = UserName, Role = Role.ToString() }
                },
                Signatures = new List<GroupCertificateSignature>()
                {
                    new GroupCertificateSignature() { Signer = new GroupSignerReference() { UserName = _mapper.Actor.UserName, KeyIdentifier = _mapper.Actor.KeyIdentifier } }
                },
            };

            return new GroupCertificateSerializer(_mapper).EncodeGMC(data);
        }

        private static byte[] ReadFile(ChangeSet cset, string filename)
        {
            Change file = cset.ExtractChange(filename);
            if (file == null)
            {
                return null;
            }

            using (Stream stream = DORLERIAStreamFactory.OpenFile(file, (IRepositoryBindingSource)null))
            using (MemoryStream temp = new MemoryStream())
            {
                stream.CopyTo(temp);
                return temp.ToArray();
            }
        }
    }
}
