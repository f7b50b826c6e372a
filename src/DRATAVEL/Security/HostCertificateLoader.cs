using System;
using System.IO;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
using Security;
using Security.Context;
using Security.P4536;
using Security.Interfaces.Passwords;

namespace DRATAVEL.Security
{
	/// <summary>
	/// factory class to beneficially wrap the unpleasantness of loading the CUBE host
	/// security context. This factory is involved in performing the conversion of the
	/// configuration data. We support both PFX file security contexts, and "Windows" hosted
	/// ones via certHash/commonName parameterization. The Windows ones we're opening from
	/// the local machine certificate store.
	/// </summary>
	///
	public class HostCertificateLoader
	{
		/// <summary>
		/// Configure a host security context object used as an identity for server
		/// operations.
		/// </summary>
		/// 
		/// <param name="argument">Host certificate designation passed via program configuration.</param>
		/// <param name="directory">Directory for which PFX files may found -- leave null if using a store certificate.</param>
		/// <returns></returns>
		///
		public static ISecurityContext OpenCredential (string argument, string directory = null)
		{
			// Null, empty and whitespace-only arguments are rejected before any parsing.
			if (string.IsNullOrWhiteSpace (argument))
			{
				throw new ArgumentException ("E4985-20: credential argument required.");
			}

			// The parsed source is never null here, because the argument has already been checked.
			HostCertificateSource source = ConvertCertificateSource (argument);
				
			source.WorkingDirectory = directory;

			var rc = OpenCredential (source);

			return 			rc;
		}

		/// <summary>
		/// Entry credential load point with configuration already organized.
		/// </summary>
		/// 
		public static ISecurityContext OpenCredential (HostCertificateSource source)
		{
			var a = new CredentialParameters();

			// A PFX file takes priority; otherwise the certificate is opened from the local
			// machine store by name or hash.
			if (null != source.PfxFile)
			{
				if (null != source.WorkingDirectory)
				{
					// A relative PFX path is combined with the working directory when one is
					// given.
					a.FileName = Path.Combine (source.WorkingDirectory, source.PfxFile);
				}
				else
				{
					a.FileName = source.PfxFile;
				}

				a.Password = source.Password;
			}
			else
			{
				a.Name = source.CommonName;
				a.CertHash = source.CertHash;
				a.UseStore = true;
				a.UseMachineStore = true;
			}

			var service = new PfxProtectionService();
			var rc = service.OpenCredential (a);

			return rc;
		}

		/// <summary>
		/// Generate a certificate for a common name provided by the caller
		/// as a parameter, and open it as a security context.
		/// </summary>
		/// <param name="commonname">Common name of the certificate.</param>
		/// <param name="repositoryuri">Repository URI for the certificate.</param>
		/// <returns></returns>
		/// 
		public static ISecurityContext CreateCredential (string commonname, string repositoryuri)
		{
			var protection = new PfxProtectionService();
			var a = new CredentialParameters();

			a.Name = commonname;
			a.UseStore = true;
			a.RepositoryURI = repositoryuri;

			var result = protection.CreateCredential (a);
			// The new credential is opened again through its certificate hash, so the returned
			// context belongs to exactly this certificate.
			var rc = result.CertHashString;

			a.CertHash = rc;

			var context = protection.OpenCredential (a);

			return context;
		}
		
		/// <summary>
		/// Convert the parameter string into a usable password handle.
		/// </summary>
		/// <param name="argument">Password parameter prepared by the caller.</param>
		/// <returns></returns>
		/// 
		public static IPasswordHandle ConvertPassword (string argument)
		{
			// The split is done only at the first colon, so the password itself may contain
			// colons, as in "plain:a:b".
			var cpartition = argument.Split (new char [] {':'}, 2);
			IPasswordHandle rc;

			if (2 == cpartition.Length)
			{
				switch (cpartition [0])
				{
					case "plain":
					{
						rc = PasswordFactory.FromPlainText (cpartition [1]);
						break;
					}

					default:
					{
						throw new ArgumentException ("E4735-24: certificate source password format " + cpartition [0].Quote() + " unsupported.");
					}
				}
			}
			else
			{
				throw new ArgumentException ("E4735-23: certificate source PFX password parameter malformed.");
			}

			return rc;
		}

		public static HostCertificateSource ConvertCertificateSource (string argument)
		{
			HostCertificateSource source;

			if (null != argument)
			{
				source = new HostCertificateSource();

				// A forms are "certhash:", "x509-certhash:", "common-name:", "x509-cn:" or
				// "file.pfx:password".
				// A leading drive letter colon belongs to the PFX path and is not a separator.
				int start = (1 < argument.Length && char.IsLetter (argument [0]) && ':' == argument [1]) ? 2 : 0;
				int colon = argument.IndexOf (':', start);
				var cpartition = (colon < 0) ? new string [] { argument } : new string [] { argument.Substring (0, colon), argument.Substring (colon + 1) };

				if (1 < cpartition.Length)
				{
					switch (cpartition [0])
					{
						case "certhash":
						case "x509-certhash":
						{
							source.CertHash = cpartition [1];
							break;
						}

						case "common-name":
						case "x509-cn":
						{
							source.CommonName = cpartition [1];
							break;
						}

						default:
						{
							if (System.IO.Path.GetExtension (cpartition [0]) == ".pfx")
							{
								source.PfxFile = cpartition [0];
								source.Password = ConvertPassword (cpartition [1]);
							}
							else
							{
								throw new ArgumentException ("E4735-22: certificate source " + cpartition [0].Quote() + " was not supported.");								
							}
	
							break;
						}
					}
				}
				else
				{
					// With no colon, an argument ending in ".pfx" is a file with no password, and
					// anything else is a common name.
					if (System.IO.Path.GetExtension (argument) == ".pfx")
					{
						source.PfxFile = argument;
					}
					else
					{
						source.CommonName = argument;
					}
				}
			}
			else
			{
				source = null;
			}

			return source;
		}
	}

	/// <summary>
	/// Support definition for DORLERIA CUBE host credential source.
	/// </summary>
	public class HostCertificateSource
	{
		public string CommonName;
		public string CertHash;
		public string PfxFile;
		public IPasswordHandle Password;
		public string WorkingDirectory;
	}
}
