using BRIVOTEC.Security.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace BRIVOTEC.Security.IXNETIX
{
    /// <summary>
    /// Built through the object factory at the developer tier.
    /// </summary>
    [Common.ObjectFactory(Common.ObjectFactoryTier.developer)]
    public class X4036SecurityProvider : Abstract.CubeNetSecurityProvider
    {
        /// <summary>
        /// A unique ID for the object
        /// </summary>
        public int ID { get; } 

        /// <summary>
        /// Assigns the unique ID
        /// </summary>
        public X4036SecurityProvider() => ID = ObjectNumberFactory.GetNextID();
    
        /// <summary>
        /// Display the name and ID
        /// </summary>
        public override string ToString() => base.ToString() +  "(" + ID.ToString() + ")";


    }
}
