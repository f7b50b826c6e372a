/*
 * A validator service whose initialization registers it with the scheme and refuses to start
 * unless the registration is accepted. The constructor stores the scheme URI and credential
 * without null checks.
 */
using System;
using System.Threading.Tasks;
using MIBEVIA.Services.Abstract;
using MIBEVIA.Security;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Exceptions;

namespace MIBEVIA.Network.Services
{
    public class VxValidatorService : ValidatorService
    {
        public override ICredential Credential
        {
            get;
        }

        public override string SchemeURI
        {
            get;
        }

        public override ServiceKind Kind => ServiceKind.validator;

        public VxValidatorService(string schemeuri, ICredential credential)
        {
            SchemeURI = schemeuri;
            Credential = credential;
        }

        /// <summary>
        /// (SVCOIN) VxValidator::onInitialize
        /// </summary>
        protected override async Task InitializeOverride()
        {
            var disposition = await ServiceRegistration();

            // Any disposition other than Accepted fails initialization, and the disposition is
            // included in the exception message.
            if (disposition != ServiceDisposition.Accepted)
            {
                throw new ServiceNotEnabledException("E5085-19: service NOT enabled (" + disposition + ").");
            }
        }

        protected override bool ShowEvents => (true);
    }
}
