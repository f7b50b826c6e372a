/*
 * Keeps twelve security component types, covering PFX protection and credentials, certificate
 * managers, the authority client and request, validators and key utilities, in a static read-only
 * array that is shared by all instances.
 */
using System;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Publications;
using DORLERIA.Exceptions;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_SECURITY_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(PfxProtectionService)
											, typeof(PfxSecurityCredential)
											, typeof(DORLERIACertificateManager)
											, typeof(DeviceCertificateManager)
											, typeof(PfxCredentialExtensions)
											, typeof(SecurityContainerResult)
											, typeof(P4671AuthorityClient)
											, typeof(P4671CertificateRequest)
											, typeof(PfxCertificateValidator)
											, typeof(X509ValidatorFactory)
											, typeof(X509KeyExtensions)
											, typeof(PrivateKeyUtility)
											};
		/// <summary>
		/// The constructor does nothing, because the type list belongs to the class rather than to
		/// any instance.
		/// </summary>
		public DORLERIA_SECURITY_ComponentTypeSet()
			{}
		}
	}
