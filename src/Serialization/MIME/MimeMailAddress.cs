namespace Serialization.MIME
{
    /// <summary>
    /// Represents an address used in MIME according to RFC 2822 page 15.
    /// </summary>
    public class MimeMailAddress
    {
        /// <summary>
        /// Represents the mail address for the user.
        /// </summary>
        public string Address;
        /// <summary>
        /// Represents the "real name" the mail address belongs to.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Constructs an <see cref="MimeMailAddress"/>.
        /// </summary>
        public MimeMailAddress()
        {
        }
        /// <summary>
        /// Returns the address of the user encoded as the header expects it.
        /// </summary>
        /// <returns></returns>
        // from = address-list
        // address-list = ( address ) / ( address *("," address) )
        // address   =  mailbox / group
        // mailbox   =  name-addr / addr-spec
        // name-addr = [display-name] angle-addr
        // display-name = phrase
        // phrase      =  1*word / obs-phrase
        // angle-addr  =  [CFWS] "<" addr-spec ">" [CFWS] / obs-angle-addr
        // addr-spec      =  local-part "@" domain
        // local-part     = dot-atom / quoted-string / obs-local-part
        // domain         = dot-atom / domain-literal / obs-domain

        // obs-phrase  =  word *(word / "." / CFWS)
        // word        =  atom / quoted-string

        public string GetEncodedForHeader()
        {
            // With no display name only the bare address is written; otherwise the name is encoded
            // and the address put in angle brackets, for example Name <a@b>.
            return DisplayName == null ? Address : (HeaderEncoding.EncodeDisplayName(DisplayName) + " <" + Address + ">");
        }
    }
}
