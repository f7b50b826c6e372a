/*
 * Reports a client binding's availability and its service counts. Clone's shallow copy is
 * independent, because every field is a value or an immutable string.
 */
using MIBEVIA.Serialization;


namespace MIBEVIA.Data.Network
{
    public class ClientBindingStatus
    {
        public string Tag;
        public bool IsAvailable;
        public int NumberOfValidators;
        public int NumberOfMinters;
        public int UnavailableServices;

        public ClientBindingStatus Clone() => (ClientBindingStatus)MemberwiseClone();
    }
}
