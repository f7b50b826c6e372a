using System.Security.Cryptography.X509Certificates;

using Security.P4536;
using Security.P4536.Data;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// Encodes and decodes group member certificates; the acting user signs with his own credential, the
    /// signatures of others are checked against the certificates the mapper resolves.
    /// </summary>
    internal class GroupCertificateSerializer : GroupCertificateSerializerBase
    {
        private readonly GroupSecurityMapper _mapper;

        public GroupCertificateSerializer(GroupSecurityMapper mapper)
        {
            _mapper = mapper;
        }

        protected override X509Certificate2 ResolveSigner(GroupSignerReference signer)
        {
            var security = (signer.UserName == _mapper.Actor?.UserName) ? _mapper.Actor : _mapper.ResolveSigner(signer.UserName);

            return security?.GetX509Certificate2();
        }
    }
}
