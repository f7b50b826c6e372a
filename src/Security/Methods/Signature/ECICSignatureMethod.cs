/*
 * Signature method with a public constructor and no members of its own.
 */
namespace Security.Methods.Signature
{
    public class ECICSignatureMethod : SignatureMethod
    {
        public ECICSignatureMethod() : base()
        {
        }
    }
}
