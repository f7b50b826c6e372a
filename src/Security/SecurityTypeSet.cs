/*
 * Lists, in a fixed order, the Security module types that an initial configuration script should
 * install. GetTypes is an iterator, so nothing runs until a caller enumerates it, and each new
 * enumeration starts again from the first entry; no state is cached or shared between calls. The
 * list mixes interfaces, factories, storage, protection methods, streams and X.509 helpers. The
 * same type may appear more than once, as AuthenticationFactory does.
 */
namespace Security
{
	using System;
	using System.Collections.Generic;

	using Security.Configuration;
	using Security.Interfaces;
	using Security.Interfaces.Authentication;
	using Security.Interfaces.Authorities;
	using Security.Interfaces.Certificates;
	using Security.Interfaces.Factory;
	using Security.Interfaces.KeyStores;
	using Security.Interfaces.Passwords;

	/// <summary>
	/// Defines the collection of types, used within the Security assembly, that
	/// should be installed as part of a configuration installation script.
	/// </summary>
	public class SecurityTypeSet
	{
		/// <summary>
		/// Returns an enumeration of type defined by the Security module
		/// that should be installed as part of an initial configuration script.
		/// </summary>
		/// <returns>
		/// An enumeration of <see cref="Type"/> defined by the Security module.
		/// </returns>
		public IEnumerable<Type> GetTypes()
		{
			// Every entry is a typeof expression resolved at compile time, so renaming or removing
			// any listed type stops this file from compiling. A type is only included in
			// installation if it is yielded here.
			yield return typeof(InterfaceTypeSet);
			yield return typeof(ISecurityPrincipal);
			yield return typeof(Security.ISecurityPrincipalExtensions);
			yield return typeof(Security.Interfaces.ISecurityProtocolFactory);
			yield return typeof(Security.ECAP.ECAProtocolFactory);
			yield return typeof(Security.ECIC.ECICertificateFactory);
			// AuthenticationFactory is yielded here and again further down, so a consumer that
			// needs each type only once must remove duplicates itself.
			yield return typeof(AuthenticationFactory);
			yield return typeof(AuthenticatedName);
			yield return typeof(ICertificateExtensions);
			yield return typeof(ICertificateCatalog);
			yield return typeof(IAuthenticationContext);
			yield return typeof(IAuthenticationSession);
			yield return typeof(IPasswordAuthenticationContext);
			yield return typeof(ITicket);
			yield return typeof(Security.Serialization.TicketSerializer);
			yield return typeof(Security.Tickets.TicketSigner);
			yield return typeof(Security.Tickets.TicketValidator);
			// The yield order is the order the consumer receives; GetTypes neither sorts nor
			// groups the sequence, so related types stay wherever they are written.
			yield return typeof(Security.Methods.Symmetric.OriginalDigestSymmetricKey);
			yield return typeof(Security.Methods.Symmetric.AesCbcHmacSha256ProtectionMethod);
			yield return typeof(Security.Methods.Symmetric.AesGcmProtectionMethod);
			yield return typeof(CertificateFactory);
			yield return typeof(ProtectionFactory);
			yield return typeof(AuthenticationFactory);
			yield return typeof(IActivationManager);
			yield return typeof(KeyStoreCollection);
			// FileStorage and DatabaseStorage are both yielded unconditionally. GetTypes takes no
			// input, so the sequence never varies between calls or environments.
			yield return typeof(Security.Persistence.FileStorage);
			yield return typeof(Security.Persistence.DatabaseStorage);
			yield return typeof(KeyStoreConfigurationEnumerator);
			yield return typeof(IKeyStoreSerializationCodeGenerator);
			yield return typeof(IAuthenticationContextExtensions);
			yield return typeof(IAccessControlCollection);
			yield return typeof(ISecurityKeySourceFactory);
			yield return typeof(Security.Protection.Rfc2898Service);
			yield return typeof(Security.Certificates.KeyStoreCertificateCollection);
			yield return typeof(IX509CertificateBuilder);
			yield return typeof(ISecurityPrincipalResolver);
			yield return typeof(ISecurityIdentificationService);
			yield return typeof(ICertificateValidator);
			yield return typeof(AccessControlCollection);
			yield return typeof(PrincipalFactory);
			yield return typeof(Security.PrincipalBuiltInNames);
			// IPasswordStore and IPasswordStore2 are distinct types, so each needs its own entry;
			// yielding one does not bring in the other.
			yield return typeof(Security.Interfaces.KeyStores.IPasswordStore);
			yield return typeof(Security.Interfaces.KeyStores.IPasswordStore2);
			yield return typeof(Security.Interfaces.Passwords.IPasswordService);
			yield return typeof(Security.Interfaces.Passwords.IPasswordContext);
			yield return typeof(Security.Interfaces.Authorities.ICertificateAuthority);
			yield return typeof(Security.Methods.Asymmetric.EllipticCurveMethod);
			yield return typeof(Security.Streams.SHA256DigestReadStream);
			yield return typeof(Security.Streams.SHA256DigestWriteStream);
			yield return typeof(AuthenticatedNameFactory);
			yield return typeof(Security.Principals.PrincipalRemotingHost);
			yield return typeof(Security.Principals.PrincipalRemotingProxy);
			yield return typeof(Security.Principals.SecurityRemotingClient);
			yield return typeof(Security.Principals.RemotePrincipal);
			yield return typeof(Security.Authorities.CertificateAuthority);
			// The key store configuration classes are listed one by one; yielding one
			// configuration type does not add any related or derived type.
			yield return typeof(Security.Configuration.PksLocalFileKeyStoreConfiguration);
			yield return typeof(Security.Methods.Passwords.PlainTextPasswordDerivedKey);
			yield return typeof(Security.Configuration.PscmKeyStoreConfiguration);
			yield return typeof(Security.Configuration.PscmLocalFileKeyStoreConfiguration);
			yield return typeof(Security.Configuration.PscmVolatileKeyStoreConfiguration);
			yield return typeof(Security.Interfaces.Authentication.IAuthenticationServer);
			yield return typeof(Security.Streams.NullWriteStream);
			yield return typeof(Security.Extensions.IKeyStoreProviderExtensions);
			yield return typeof(Security.Interfaces.ECICertificateClass);
			yield return typeof(Security.Extensions.IECICertificateExtensions);
			yield return typeof(SessionAuthenticationMode);
			yield return typeof(Security.Protection.Aes2532Protection);
			yield return typeof(Security.Protection.Aes3056Protection);
			yield return typeof(SecurityMonitor);
			yield return typeof(CertificateManager);
			yield return typeof(PKCS1);
			yield return typeof(PasswordFactory);
			yield return typeof(Security.P4661.P4661CertificateExtension);
			yield return typeof(Security.X509.X509Certificate2Extensions4771);
			// The sequence ends after this yield. Callers that count or cache the result see
			// exactly the entries written above, duplicates included.
			yield return typeof(Security.X509.X509ToUserNameConverter);
		}
	}
}
