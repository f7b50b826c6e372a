/*
 * Validation outcomes run from Unvalidated at zero to SignaturesValidated at 7. Values 1 to 4 name
 * missing parts, followed by pending and invalid signature.
 */
namespace BRIVOTEC.Security.Data
{
    public enum CertificateValidationResult
    {
        Unvalidated = 0,
        PublicKeyMissing = 1,
        SubjectMissing = 2,
        NetworkNameMissing = 3,
        NoSignatures = 4,
        ValidationPending = 5,
        InvalidSignature = 6,
        SignaturesValidated = 7,
        /// <summary>
        /// Another name of SignaturesValidated.
        /// </summary>
        accepted = SignaturesValidated,
    }
}
