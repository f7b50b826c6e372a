/*
 * Carries an extension this code does not decode, keeping its OID and raw bytes so they are
 * written back unchanged; assigning RawData is ignored.
 */
using Serialization.BER;

namespace Security.X509.Extensions
{
    class UnknownExtension : ExtensionBase
    {
        ObjectIdentifier _oid;
        byte[] _rawdata;
        public override ObjectIdentifier ID => _oid;

        public UnknownExtension(ObjectIdentifier oid, byte[] rawdata)
        {
            _oid = oid;
            _rawdata = rawdata;
        }

        public override byte[] RawData
        {
            get { return _rawdata; }
            set { }
        }
    }
}
