/*
 * Merges key headers read from disk and caller credentials into one entry per key identifier, then
 * resolves a chain of cached lazy values. The selected entry supplies an opened container
 * protection key (CPK). Verifier slot 0 is unprotected with that key, or fresh material is made,
 * to give the file encryption key. That key builds the P4248 provider that OpenStream hands to
 * ProtectedFileStream. For writing, GenerateCryptograms wraps the CPK for entries lacking a
 * header, and CreateVerificationHeader builds the verifier blocks. Cached values are not
 * recomputed by later Add calls; only Invalidate, or an empty selection reset in
 * GenerateCryptograms, refreshes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.BlockDevices.Serialization;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using Security.P4363;

namespace SOLDATRA.BlockDevices.Protection
{
	internal class ContainerProtection
	{
		protected ProtectionProvider Provider
			=> this._provider.Value;
		
		protected ContainerKeyMaterial ContainerKeyMaterial
			=> this._keymaterial.Value;
		
		public IEnumerable<ProtectionEntry> Entries
			=> this._entries;

		/// <summary>
		/// Enabled as soon as any entry exists, whether it came from a disk header or from caller
		/// parameters.
		/// </summary>
		public bool IsEnabled
			=> (0 < this._entries.Count);
		
		private readonly List<ProtectionEntry> _entries;
		private readonly Dictionary<string,ProtectionEntry> _entrymap;
		private ProtectionVerificationHeader[] _verify;

		private Lazy<ContainerKeyMaterial> _keymaterial;
		private Lazy<ProtectionProvider> _provider;
		private Lazy<ProtectionEntry> _selectedentry;
		
		private readonly Lazy<IDatabaseProtectionService> _service;
		
		protected ProtectionManager PM
			=> Security.P4363.ProtectionManager.Instance;
		
		protected ProtectionEntry SelectedEntry
			=> this._selectedentry.Value;

		protected IDatabaseProtectionService Service
			=> this._service.Value;

		public ContainerProtection(string methodname = null)
		{
			// Without a method name, the service is looked up under "password"; the lookup itself
			// waits until the service is first used.
			methodname = methodname ?? "password";
			this._entries = new List<ProtectionEntry>();
			this._entrymap = new Dictionary<string, ProtectionEntry>();
			this._service = new Lazy<IDatabaseProtectionService>(() => this.PM.GetService(methodname));
			this.Invalidate();
		}

		public override string ToString()
		{
			return (this.GetType().Name);
		}
		
		protected void Trace(bool condition, string message, params object[] data)
		{
			if(condition)
			{
				Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}
		
		protected void Check(bool condition, string message = null)
		{
			RuntimeChecking.Check(condition, message);
		}
		
		/// <summary>
		/// Resets provider, key material and selection, and empties both verifier slots; entries
		/// and the map survive, so Clear keeps registered keys.
		/// </summary>
		private void Invalidate()
		{
			this._provider = new Lazy<ProtectionProvider>(this.ValidateProvider);
			this._keymaterial = new Lazy<ContainerKeyMaterial>(this.ValidateKeyMaterial);
			this._verify = new ProtectionVerificationHeader[2];
			this.InvalidateSelectedEntry();
		}
		
		private void InvalidateSelectedEntry()
		{
			this._selectedentry = new Lazy<ProtectionEntry>(this.ValidateSelectedEntry);
		}
		
		/// <summary>
		/// An entry already holding a CPK wins outright. Otherwise, entries with a cryptogram are
		/// tried in list order through the service, and the first that opens is kept. With no
		/// candidates the result is null and the container counts as unprotected. If candidates
		/// existed but none opened, it throws. Because Lazy caches exceptions in its default mode,
		/// SelectedEntry then keeps throwing until it is invalidated.
		/// </summary>
		private ProtectionEntry ValidateSelectedEntry()
		{
			var ignored = 0;
			var result = default(ProtectionEntry);
			
			// include inherited 1st (cryptogram already available) ..
			result = this._entries.Where(e => null != e.CPK).FirstOrDefault();
			
			if(null == result)
			{
				foreach(var entry in this._entries.Where(e => true == e.HasCryptogram))
				{
					entry.CPK = this.Service.OpenKeyCryptogram(entry.KeyIdentifier, entry.Header.EncodedCryptogram);
					if(null != entry.CPK)
					{
						result = entry;
						break;
					}
					ignored += 1;
				}
			}
			
			if(null != result)
			{
				this.Trace(true, $"M4247-07: using protection entry [{result}].");
				this.Check(null != result.CPK);
			}
			else
			if(ignored == 0)
			{
				this.Trace(true, "M4247-07: no protection entry selected.");
			}
			else
			{
				throw new BlockDeviceException(
					DB_STATUS.E_PROTECTION_APPLIES,
					"E4247-05: protection applies.",
					null);
			}
			
			return (result);
		}

		/// <summary>
		/// Null when no entry is selected. With a verifier in slot 0, the verifier is unprotected
		/// with the entry's CPK and parsed. Without one, new material gets a random 16-byte file
		/// encryption key.
		/// </summary>
		private ContainerKeyMaterial ValidateKeyMaterial()
		{
			var result = default(ContainerKeyMaterial);
			var entry = this.SelectedEntry;

			if(null != entry)
			{
				var verifier = this._verify[0];
				if(null != verifier)
				{
					var keydata = this.Service.UnProtect(entry.CPK, verifier.Data);
					result = BlockSerializer.DeserializeContainerKey(keydata);
				}
				else
				{
					result = new ContainerKeyMaterial();
					result.Algorithm = ContainerProtectionAlgorithm.P4248;
					result.FileEncryptionKey = this.Service.CreateRandom(16);
				}
			}

			// Only a SHA-256 digest of the key is logged, and only when material exists.
			this.Trace(null != result, $"M4249-21: using file encryption key (FEK) {result?.FileEncryptionKey.ToSHA256().To20String()}.");
			return (result);
		}
		
		private ProtectionProvider ValidateProvider()
		{
			return (new Protection.P4248.P4248ProtectionProvider(this.ContainerKeyMaterial.FileEncryptionKey));
		}

		public void Clear()
		{
			this.Invalidate();
		}
		
		/// <summary>
		/// A repeated identifier reuses its entry and replaces the header; the method from the
		/// first registration stays.
		/// </summary>
		public void Add(ProtectionKeyHeader keyheader)
		{
			if(null == keyheader.KeyIdentifier)
			{
				throw new ArgumentNullException("E4249-20: missing key-identifier.");
			}
			
			var entry = this.GetEntry(keyheader.KeyIdentifier, keyheader.MethodIdentifier);
			
			entry.Header = keyheader;
		}

		/// <summary>
		/// Registers the credential with the service and ensures an entry for the key identifier;
		/// it returns true or throws, never false.
		/// </summary>
		public bool Add(ProtectionParameters p)
		{
			var keyid = p.KeyIdentifier;

			if(string.IsNullOrWhiteSpace(keyid))
			{
				throw new ArgumentException($"E4281-01: key-identifier required.");
			}
			
			var cred = p.Credential ?? throw new ArgumentException($"E4281-04: credential required.");
			
			this.Service.AddCredential(cred);
			this.GetEntry(keyid, p.Method);
			return (true);
		}
		
		public void Add(ProtectionVerificationHeader verify, int step)
		{
			// The step is used directly as the index into the two-slot array; ValidateKeyMaterial
			// reads slot 0.
			this._verify[step] = verify;
		}
		
		/// <summary>
		/// The protected stream starts at the physical file's current position, so its offsets and
		/// tweaks are relative to that point.
		/// </summary>
		public ProtectedFileStream OpenStream(FileStream physicalfile)
		{
			return (new ProtectedFileStream(physicalfile, physicalfile.Position, this.Provider));
		}
		
		/// <summary>
		/// Reading SelectedEntry here can throw if existing cryptograms cannot be opened. One CPK,
		/// reused or newly created, is wrapped for every entry without a header, so all those
		/// identifiers unlock the same key.
		/// </summary>
		public void GenerateCryptograms()
		{
			var hcryptogram = default(byte[]);
			var count = 0;

			if(true == this.IsEnabled)
			{
				var cpk = this.SelectedEntry?.CPK;
			
				if(null == cpk)
				{
					cpk = this.Service.CreateKey();
					this.Trace(true, $"M4247-11: [{cpk}] => CPK created.");
				}

				foreach(var entry in this._entries)
				{
					if(null == entry.Header)
					{
						hcryptogram = this.Service.GenerateKeyCryptogram(cpk, entry.KeyIdentifier);
						entry.CPK = cpk;
						entry.Header = new ProtectionKeyHeader(entry.Method, entry.KeyIdentifier, hcryptogram);
						count += 1;
					}
				}

				this.Trace(true, $"M4247-19: generated {count} cryptograms.");
				// A null selection cached earlier is reset so the next read finds an entry that
				// now holds a CPK.
				if(null == this.SelectedEntry)
				{
					this.InvalidateSelectedEntry();
				}
			}
		}
		
		/// <summary>
		/// Step 1 needs a selected entry, whose CPK protects the serialized key material. Step 2
		/// yields a fixed marker. Any other step throws.
		/// </summary>
		public ProtectionVerificationHeader CreateVerificationHeader(int step)
		{
			var result = new ProtectionVerificationHeader();
			
			if(1 == step)
			{
				var datak = BlockSerializer.SerializeContainerKey(this.ContainerKeyMaterial);
				result.Data = this.Service.Protect(this.SelectedEntry.CPK, datak);
			}
			else
			if(2 == step)
			{
				result.Data = "$$$__VERF_2__$$$".ToUTF8();
			}
			else
			{
				throw new ArgumentException($"E4247-16: step invalid.");
			}
			
			this.Check(null != result.Data);
			return (result);
		}
		
		/// <summary>
		/// Looks up by key identifier only. A new entry is recorded in both the map and the ordered
		/// list, whose order ValidateSelectedEntry follows.
		/// </summary>
		private ProtectionEntry GetEntry(string keyid, string method)
		{
			if(false == this._entrymap.TryGetValue(keyid, out var result))
			{
				result = new ProtectionEntry(method, keyid);
				this._entrymap.Add(keyid, result);
				this._entries.Add(result);
			}

			return (result);
		}
	}
}
