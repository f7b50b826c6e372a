/*
 * Service status reply: a status code and optional error text, selected by type id 0x0102.
 */
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Logical.Messages
{
    public class ServiceStatusMessage : Message
    {
        public const ushort TypeID = 0x0102;

        public ServiceStatusCode StatusCode;
        public string ErrorMessage;

        public ServiceStatusMessage() : base() { }
    }
}
