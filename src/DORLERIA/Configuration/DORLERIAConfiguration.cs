using DORLERIA.Management;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace DORLERIA.Configuration
	{///<summary>Common settings for DORLERIA container and host services.</summary>
	///<remarks>Not thread-safe.</remarks>
	public static class DORLERIAConfiguration
		{///<summary>ManifestFileName represents the default entry-point for DORLERIA items.</summary>
		/// <summary>
		/// A const is compiled into calling assemblies, so changing it requires rebuilding them as
		/// well.
		/// </summary>
		public const string ManifestFileName = "manifest.xml";
		
		///<summary>BodyFileName represents the default body content file name.</summary>
		public static string BodyFileName;
		
		///<summary>_givensecuritydirectory represents the settings directory.</summary>
		private static string _givensecuritydirectory;
		
		///<summary>_securitydirectory represents the security directory settings evaluator.</summary>
		private static Lazy<string> _securitydirectory;
		
		///<summary>_givencontainerdirectory represents the containier directory settings.</summary>
		private static string _givencontainerdirectory;
		
		///<summary>_containerdirectory represents the container directory settings evaluator.</summary>
		private static Lazy<string> _containerdirectory;
		
		///<summary>_givensettingsdirectory represents the settings directory.</summary>
		private static string _givensettingsdirectory;
		
		///<summary>_settingsdirectory represents the settings directory settings evaluator.</summary>
		private static Lazy<string> _settingsdirectory;

		///<summary>ApplicationDefaultPort represents the application defined default port.</summary>
		///<value>The port number.</value>
		public static int ApplicationDefaultPort{get{return 55555;}}
		
		///<summary>ContainerLocation represents the location of the container file.</summary>
		///<value>The top-level directory.</value>
		///<exception cref="InvalidOperationException">Invalid attempt to change settings that
		///were already evaluated.</exception>
		public static string ContainerLocation
			{get {return _containerdirectory.Value;}
			// The setter only succeeds before the first read; after that it throws, because the
			// Lazy has already fixed the value.
			set	{SetContainerDirectory(value);}
			}

		///<summary>WasContainerDirectoryEvaluated represents whether the container directory
		///was evaluated by the system.</summary>
		public static bool WasContainerDirectoryEvaluated => _containerdirectory.IsValueCreated;
		
		///<summary>CredentialDirectory represents the directory where the PFX files are stored.</summary>
		public static string CredentialDirectory => EnsureDirectoryExists(Path.Combine(SecurityDirectory, "PFX"));

		///<summary>TrustedRootsDirectory represents the trusted root certificate directory.</summary>
		///<value>The directory name.</value>
		public static string TrustedRootsDirectory => EnsureDirectoryExists(Path.Combine(SecurityDirectory, "TrustedRoots"));

		///<summary>CertificateCacheDirectory represents the certificate cache directory.</summary>
		///<value>The directory name.</value>
		public static string CertificateCacheDirectory => EnsureDirectoryExists(Path.Combine(SecurityDirectory,"CertificateCache"));

		///<summary>SecurityDirectory represents where the security objects are hosted.</summary>
		public static string SecurityDirectory{get{return _securitydirectory.Value;}set{SetSecurityDirectory(value);}}
		
		///<summary>SettingsDirectory represents where the settings are hosted.</summary>
		///<value>The directory path string instance.</value>
		public static string SettingsDirectory{get{return _settingsdirectory.Value;}set{SetSettingsDirectory(value);}}
		
		///<summary>DisableNotificationsGlobally indicates that the application generally
		///disabled notifications from occurring.</summary>
		public static bool DisableNotificationsGlobally {get;set;}
		
		///<summary>DisableSharedContainer indicates that the application should disable the
		///persistent cache and generate a unique container for every user account and collection.</summary>
		///<value><c>true</c> to disable; otherwise, <c>false</c>.</value>
		public static bool DisableSharedContainer {get;set;}
		
		///<summary>DefaultLogDestinationURL represents the URL for communication of diagnostics data for
		///the application.</summary>
		public static string DefaultLogDestinationURL => "https://logup.vendor.example:42102/";
		
		///<summary>ProjectDirectory represents the project directory.</summary>
		public static string ProjectDirectory {get;set;}
		
		///<summary>BasicUIVirtualPath represents the virtual path of the basic user interface.</summary>
		public static string BasicUIVirtualPath {get;set;}

		///<summary>DefaultRSAKeySize represents the default RSA key size (2048).</summary>
		///<value>The key size.</value>
		public static int DefaultRSAKeySize		=> 2048;

		///<summary>AdvertisementLocations represents the advertisement locations for identifying the repository
		///instance by need.</summary>
		public static string[] AdvertisementLocations {get;set;}

		///<summary>DefaultResourceAssembly represents the assembly for resolving default resources.</summary>
		public static Assembly DefaultResourceAssembly {get;set;}

		///<summary>DeviceCertificateNameDefault represents the device certificate's common name.</summary>
		///<value>The device certificate's common name.</value>
		///<remarks>Certificate names must be uppercase LATIN-1 alphanumeric 
		///including the dash symbol.</remarks>
		public static string DeviceCertificateNameDefault	=> "DEVICE-4649-03";
		
		///<summary>DeviceCertificateDirectory represents the device credentials directory.</summary>
		///<value>The DORLERIA device certificate directory value.</value>
		public static string DeviceCertificateDirectory	=> EnsureDirectoryExists(Path.Combine(SecurityDirectory,"DeviceCredentials"));

		///<summary>DeviceCertificateKeyStoreName represents the container name for
		///the device certificate.</summary>
		///<value>The default key container name.</value>
		public static string DeviceCertificateKeyStoreName	=> "SyroTix4987";
		
		///<summary>CatalogServiceName represents the name of the Catalog Service.</summary>
		///<value>The service name string instance.</value>
		public static string CatalogServiceName => "quasadex:publishing:p4953-03";

		///<summary>ManifestCertificateFileName represents the name of the certificate file
		///that should be downloaded with a definition.</summary>
		public static string ManifestCertificateFileName => "certificate.cer";

		///<summary>ManifestCertificateChainFileName represents the name of the certificate chain file
		///that should be downloaded with a definition.</summary>
		public static string ManifestCertificateChainFileName => "certificate.p7b";

		///<summary>The static constructor initializes the static settings of the class.</summary>
		static DORLERIAConfiguration()
			{BodyFileName	= "body.html";
			//....The class constructor resets settings to default.
			Invalidate();
			
			// These are set after Invalidate because Reset calls Invalidate and must not overwrite
			// them.
			BasicUIVirtualPath = ".basic-4645-resources";
			// ToArray evaluates the iterator once here, so the platform check runs only during
			// static construction.
			AdvertisementLocations = ValidateAdvertisementLocations().ToArray();
			}
		
		///<summary>Invalidate resets this class to default.</summary>
		private static void Invalidate()
			{_securitydirectory	= new Lazy<string>(ValidateSecurityDirectory);
			// Each evaluator reads its given field when it is first used, not when it is created
			// here, so a value set before the first read takes effect.
			_containerdirectory	= new Lazy<string>(ValidateContainerDirectory);
			// With no given value, the settings directory follows the security directory, and
			// reading it also fixes the security directory.
			_settingsdirectory	= new Lazy<string>(ValidateSettingsDirectory);
			}

		///<summary>GetDefaultContainerFile creates the default container file for the specified
		///user account in local application settings.</summary>
		///<param name="collectionuri">The collection URI.</param>
		///<param name="username">The user account.</param>
		///<returns>The default container file with the disambiguation result.</returns>
		public static string GetDefaultContainerFile(string collectionuri, string username)
			{string file; //final container file-name
			
			//get the file name
			string filename = GetCollectionContainerFileName(collectionuri, username);
			
			//get the container file
			 file = Path.Combine( ContainerLocation, filename );

			 // The path is combined with the container location but not created; only the
			 // container directory itself is ensured to exist.
			 return file;
			}
		
		///<summary>GetCollectionContainerFileName gets the container file that should be used
		///for the specified collection and username account.</summary>
		///<param name="collectionuri">The collection URI.</param>
		///<param name="username">The username.</param>
		///<returns>The container file.</returns>
		public static string GetCollectionContainerFileName(string collectionuri, string username)
			{string fn;
			List<string> argument = new List<string>();
			
			// The fixed prefix and username always take part in the hash. The collection URI is
			// added only when sharing is disabled, which gives one container per user and
			// collection instead of one per user.
			argument.Add("quasadex:container:R4534-19:");
			argument.Add(username);
			if (DisableSharedContainer) argument.Add(collectionuri);
			// Parts are joined with ':' and hashed, so the same inputs always give the same file
			// name, and any change to the prefix moves users to a new container.
			fn	= ((IEnumerable<string>) argument)
					.ToSeparatorList(":")
					.ToSHA256().To20String();
			
			return fn;
			}
		
		///<summary>GetDefaultDirectory gets a default directory based on the specified relative path.</summary>
		///<param name="subpath">The sub path.</param>
		///<returns>The home directory concatenated with subpath.</returns>
		public static string GetDefaultDirectory(params string[] subpath)
			{string base_path = Environment.GetFolderPath(
					Environment.SpecialFolder.LocalApplicationData);
			// The directory is created on first use, so reading a default directory has a side
			// effect on disk.
			base_path			= Path.Combine(base_path, subpath.ToPlatformPath());
			// CreateDirectory also creates missing parent directories.
			if (!Directory.Exists(base_path)) Directory.CreateDirectory(base_path);
			return base_path;
			}
		
		///<summary>Reset resets the assembly.</summary>
		///<remarks>This API resets all native application information such as security and container
		///disk location to its default state.</remarks>
		public static void Reset()
			{_givensecuritydirectory	= null;
			_givencontainerdirectory	= null;
			_givensettingsdirectory	= null;
			Invalidate();
			}
		
		///<summary>ValidateContainerDirectory gets the container directory.</summary>
		///<returns>The container directory.</returns>
		private static string ValidateContainerDirectory()
			=> _givencontainerdirectory ?? GetDefaultDirectory("QUASADEX", "DORLERIA");
		
		///<summary>ValidateSettingsDirectory evaluates the containing directory of the settings.</summary>
		///<returns>The settings directory name.</returns>
		private static string ValidateSettingsDirectory()
			=> _givensettingsdirectory ?? SecurityDirectory;
		
		///<summary>ValidateSecurityDirectory evaluates the settings for the security directory..</summary>
		///<returns>The effective security directory.</returns>
		private static string ValidateSecurityDirectory()
			{string eval = _givensecuritydirectory ?? GetDefaultDirectory("QUASADEX", "Security");

			// An explicitly given path is returned without being created, unlike the default path.
			return eval;
			}
		
		///<summary>ValidateAdvertisementLocations evaluates the run-time settings from advertisement
		///locations.</summary>
		///<returns>The sequence of advertisement locations.</returns>
		private static IEnumerable<string> ValidateAdvertisementLocations()
			{bool isdebug	= false;

			// Because isdebug is always false, the development location is never yielded and the
			// preview location is always used.
			bool iswindows	= Environment.OSVersion.Platform == PlatformID.Win32NT;
			
			// The local settings entry comes first, so callers that go in order try it before the
			// remote one.
			yield return "settings:repository-advertisement.xml";
			
			if (isdebug && iswindows)
				yield return "https://devel.vendor.example/repository-advertisement.xml";
			else
				yield return "https://preview.vendor.example/repository-advertisement.xml";
			}
		
		///<summary>SetContainerDirectory sets the container directory settings.</summary>
		///<param name="value">The value to set.</param>
		///<exception cref="InvalidOperationException">The settings engine was evaluated and cannot be changed.</exception>
		private static void SetContainerDirectory(string value)
			{if (!_containerdirectory.IsValueCreated) _givencontainerdirectory = value;
			else	throw new InvalidOperationException("E4584-01: container directory was already evaluated.");
			}
		
		///<summary>SetSecurityDirectory sets the security directory settings.</summary>
		///<param name="value">The value to set.</param>
		///<exception cref="InvalidOperationException">The settings engine was evaluated and cannot be changed.</exception>
		private static void SetSecurityDirectory(string value)
			{if (!_securitydirectory.IsValueCreated) _givensecuritydirectory = value;
			else	throw new InvalidOperationException("E4584-04: security directory was already evaluated.");
			}
		
		///<summary>SetSettingsDirectory sets the settings directory settings.</summary>
		///<param name="value">The value to set.</param>
		///<exception cref="InvalidOperationException">The settings engine was evaluated and cannot be changed.</exception>
		private static void SetSettingsDirectory(string value)
			{if (!_settingsdirectory.IsValueCreated) _givensettingsdirectory = value;
			else	throw new InvalidOperationException("E4584-02: settings directory was already evaluated.");
			}
				
		///<summary>EnsureDirectoryExists ensures the directory exists.</summary>
		///<param name="argument">The directory to check.</param>
		///<returns>The directory name.</returns>
		private static string EnsureDirectoryExists(string argument)
			{if (!Directory.Exists(argument)) Directory.CreateDirectory(argument);
			// The directory is created on every read of the property that calls this, so removing
			// it on disk does not break later reads.
			return argument;
			}
		}
	}
