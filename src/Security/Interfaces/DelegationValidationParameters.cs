/*
 * Carries the context, the interacting principal, the requested name and the original credential
 * bytes that a delegation check uses.
 */
namespace Security.Interfaces
{
    public class DelegationValidationParameters
    {
        public object Context;
        public ISecurityPrincipal Interactor;
        public string NameRequested;
        public byte[] OriginalCredential;
    }
}
