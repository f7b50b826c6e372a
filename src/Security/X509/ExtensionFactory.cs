/*
 * Maps certificate extension OIDs to ExtensionBase subclasses, registered once in the static
 * constructor. Load turns an OID, critical flag and raw bytes into an extension object;
 * unregistered OIDs become an UnknownExtension that keeps the OID and raw bytes.
 */
namespace Security.X509
{
	using Security.X500;
	using Security.X509.Extensions;
	using global::Serialization.BER;
	using System;
	using System.Collections.Generic;

	public static class ExtensionFactory
	{
		/// <summary>
		/// Only written from the static constructor, so it is fully populated before Load can run.
		/// Lookups rely on ObjectIdentifier equality and hashing.
		/// </summary>
		private static Dictionary<ObjectIdentifier, Type> _map;

		static ExtensionFactory()
		{
			_map = new Dictionary<ObjectIdentifier, Type>();

			//
			// Register known extension types.
			//
			RegisterExtensionType(ObjectIdentifiers.SubjectKeyIdentifierExtension, typeof(SubjectKeyIdentifierExtension));
			RegisterExtensionType(ObjectIdentifiers.AuthorityKeyIdentifierExtension, typeof(AuthorityKeyIdentifierExtension));
			RegisterExtensionType(ObjectIdentifiers.BasicConstraintsExtension, typeof(BasicConstraintsExtension));
			RegisterExtensionType(ObjectIdentifiers.CRLDistributionPointsExtension, typeof(CRLDistributionPointsExtension));
			RegisterExtensionType(ObjectIdentifiers.KeyUsageExtension, typeof(KeyUsageExtension));
			RegisterExtensionType(ObjectIdentifiers.ExtendedKeyUsageExtension, typeof(ExtendedKeyUsageExtension));
		}

		private static void Trace(string format, params object[] args)
		{
			Common.Log.Debug(format, args);
		}

		private static void RegisterExtensionType(ObjectIdentifier oid, Type type)
		{
			// Indexer assignment lets a second registration of the same OID replace the earlier
			// type rather than throw.
			_map[oid] = type;
		}

		public static ExtensionBase Load(ObjectIdentifier oid, Boolean critical, Byte[] rawdata)
		{
			Type extype;
			ExtensionBase extension;

			if (!_map.TryGetValue(oid, out extype))
			{
				extension = new UnknownExtension(oid, rawdata);
			}
			else
			{
				// Needs a public parameterless constructor on the registered type; otherwise
				// Activator throws.
				Object instance = Activator.CreateInstance(extype);

				if (!(instance is ExtensionBase))
				{
					Trace("oid {0} maps to incompatible type [{0}].", oid, extype.FullName);
					// Returns null rather than throwing, so callers must check the result before
					// using it.
					return null;
				}

				extension = (ExtensionBase)instance;
				extension.RawData = rawdata;
			}

			// Applies to both the known and the unknown-extension paths.
			extension.Critical = critical;
			return extension;
		}
	}
}
