using System;
using Security.Exceptions;
using Security.Foundation;
using Security.Interfaces.KeyStores;
using Security.Methods.Asymmetric;
using Security.Serialization;
using Common;
using System.Text;
using System.Numerics;
using Security.Methods;
using Serialization.BER;
#if SX_DOTNET
#else
using System.Collections.Concurrent;
#endif

namespace Security.KeyStores.Managed
{
	/// <summary>
	/// elliptic curve key-store
	/// </summary>
	class ECManagedKeyStore : KeyStore,
		IKeyStoreImplementation, IKeyStoreInitializeLabel, IKeyStoreInitializeCatalog,
		IKeyStoreDiagnostics, IKeyStoreService, IKeyStoreSecret, IKeyStoreLoad,
		IKeyStoreTrust, IKeyStoreAttributes, IKeyStoreEncryption, IKeyStoreInfo,
		IKeyStorePassword, IPasswordStore, IDSASigner,
		IECIC, IHCDCSPS, IAP2
	{
		readonly ECDomainParameters _domain;

		public ECDomainParameters Domain { get { return _domain; } }

		readonly SignatureCache _signaturecache;

		public ECManagedKeyStore()
		{
			_domain = ECDomainParameters.Create("P256");

			_signaturecache = new SignatureCache();
		}

		public Key CreateEphemeral()
		{
			using (new MethodContext(this))
				return CreateNewKey();
		}

		public Key CreateStatic(string label)
		{
			using (new MethodContext(this))
			{
				if (!TryFindByLabel(label, out var seo))
				{
					seo = CreateNewKey();

					seo.IsPersisted = true;

					seo.AddLabel(label);
				}

				return seo;
			}
		}

		public Key CalculateSecret(Key selfin, Key peerin)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(selfin);
				var key2in = ImportKey(peerin);

				var cpoint = keyin.Private * key2in.Public;

				var xend = Domain.E2H((BigInteger)cpoint.X);

				return new ECKeyObject(this, DeriveKeyFromData(xend), null);
			}
		}

		public byte[] DeriveSessionKey(Key sephin, byte[] tweak)
		{
			using (new MethodContext(this))
			{
				if (!(ImportKey(sephin) is ECKeyObject key) || !key.HasPrivate)
					throw new ArgumentException("E2625-25: key-store invalid shared-secret parameter.");

				var pb = BigIntegerEncoding.EncodeOctetString(key.Private);

				if (tweak == null)
					return pb.ToSHA256();
				else
					return tweak.Concat(pb).ToSHA256();
			}
		}


		public void EncryptKey(Key xin, Key ain, out byte[] rout, out byte[] cout)
		{
			using (new MethodContext(this))
			{
				var key = CreateNewKey();

				key.IsTemporary = true;

				var aki = ImportKey(xin);
				var bki = ImportKey(ain);

				var ba = key.Private * bki.Public;

				var md = (Domain.H2E(ba.Compress(false)));

				var ca = aki.Private * md;

				// return the cipher public-key component.
				rout = key.Public.Compress(false);
				// return the encoded cipher-text component.
				cout = BigIntegerEncoding.EncodeOctetString(ca);
			}
		}

		public Key DecryptKey(Key ain, byte[] rin, byte[] cin)
		{
			using (new MethodContext(this))
			{
				var key = ImportKey(ain);

				var ra = ECPoint.Uncompress(key.Domain, rin);
				var sa = key.Private * ra;

				var pa = new FieldElement(Domain.Group, Domain.H2E(sa.Compress(false)));
				var pi = pa.modularInverse();
				BigInteger caint;

				{
					caint = BigIntegerEncoding.DecodeOctetString(cin);
				}

				var cx = pi * caint;

				return new ECKeyObject(this, cx.ToBigInteger());
			}
		}

		public Key Open(byte[] keyid)
		{
			using (new MethodContext(this))
			{
				if (TryFindByKeyIdentifier(keyid, out var seo))
					return seo;

				throw new Exception("key not found.");
			}
		}

		public Key OpenStatic(string label)
		{
			ECKeyObject seo;

			using (new MethodContext(this))
				TryFindByLabel(label, out seo);

			if (seo != null)
				return seo;
			else
				return null;
		}

		public Key LoadKey(object argument)
		{
			using (new MethodContext(this))
			{
				if (argument is byte[])
					return MImportKey(null, (byte[])argument);
				else if (argument is Key)
					return MImportKey(null, ((Key)argument).RawData);
				else
					throw new ArgumentException("E2142-01: cannot import key from [" + argument + "].");
			}
		}

		public Key Import(Key hkey)
		{
			return LoadKey(hkey);
		}

		public byte[] Export(Key key, object format)
		{
			using (new MethodContext(this))
			{
				var seo = ImportKey(key);

				format = format ?? new CompressedECPublicKey();

				if (format is UncompressedECPublicKey)
					return seo.Public.Compress(false);
				else if (format is CompressedECPublicKey)
					return seo.Public.Compress(true);
				else
					throw new ArgumentException("[ECManagedKeyStore] format " + format + " is not supported.");
			}
		}

		public void Delete(Key key)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(key);
				keyin.Delete();
			}
		}

		public void Save(Key kin, string label)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);
				keyin.AddLabel(label);
			}
		}

		public bool HasLabel(Key kin, string label)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);
				return keyin.HasLabel(label);
			}
		}

		public void RemoveLabel(Key kin, string label)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);
				throw new NotImplementedException("R4083-11: TODO: ECManagedKeyStore.RemoveLabel is not implemented.");
			}
		}

		public bool IsTrusted(Key kin)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);
				return keyin.IsTrusted;
			}
		}

		public void SetTrusted(Key kin, bool trusted)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);
				keyin.IsTrusted = trusted;
			}
		}

		public byte[] GetKeyAttribute(Key kin, KeyAttribute attr)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);

				return keyin.GetAttribute((int)attr);
			}
		}

		public void SetKeyAttribute(Key kin, KeyAttribute attr, byte[] value)
		{
			using (new MethodContext(this))
			{
				var keyin = ImportKey(kin);

				keyin.SetAttribute((int)attr, value);
			}
		}

		/// <summary>
		/// find a ECIES-keyobject by label.
		/// </summary>
		/// <param name="label">label</param>
		/// <param name="seo">keyobject returned</param>
		/// <returns>true if found</returns>
		private bool TryFindByLabel(string label, out ECKeyObject seo)
		{
			var existing = this.GetKeyObjectByLabel(label);

			return ValidateKeyObject(existing, out seo);
		}

		/// <summary>
		/// find a keyobject by key-identifier.
		/// </summary>
		/// <param name="keyid">key-identifier</param>
		/// <param name="seo">keyobject returned</param>
		/// <returns>true if found</returns>
		private bool TryFindByKeyIdentifier(byte[] keyid, out ECKeyObject seo)
		{
			var existing = GetKeyObjectByKeyIdentifier(keyid);

			return ValidateKeyObject(existing, out seo);
		}

		private static bool ValidateKeyObject(KeyObject existing, out ECKeyObject seo)
		{
			if (existing is ECKeyObject)
				seo = (ECKeyObject)existing;
			else if (existing == null)
				seo = null;
			else
				throw new Exception("incompatible key object.");

			return seo != null;
		}

		private ECKeyObject CreateNewKey()
		{
			var dp = RandomSource.GetRandomInRange(1, Domain.Group.P);
			var key = new ECKeyObject(this, dp);
			return key;
		}

		/// <summary>
		/// create local KeyObject from foreign key object.
		/// </summary>
		/// <param name="key">
		/// ECIES public key object.
		/// </param>
		/// <returns>
		/// local key object represented by the foreign one.
		/// </returns>
		private ECKeyObject ImportKey(Key key)
		{
			MethodContext.Current.TranslateKey<ECKeyObject>(key, out var seo);
			return seo;
		}

		private ECPoint ImportPoint(ECDomainParameters domain, Key key)
		{
			return ECPoint.Uncompress(domain, key.RawData);
		}

		protected override KeyObject OImportKey(object what, byte[] rawdata)
		{
			if (what is IAsymmetricPrivateKey)
			{
				if (PrivacyProtection != null)
				{
					try
					{
						rawdata = PrivacyProtection.UnProtect(rawdata);
					}
					catch (Exception e)
					{
						throw new KeyStoreProtectionException("E3464-10: failed to decrypt protected key store data.", e);
					}
				}

				var bytes = Rfc5915Encoding.DecodePrivateKey(rawdata, out ObjectIdentifier domainoid);

				return new ECKeyObject(this, BigIntegerEncoding.DecodeOctetString(bytes));
			}
			else
			{
				var point = ECPoint.Uncompress(Domain, rawdata);

				return new ECKeyObject(this, point);
			}
		}

		private BigInteger DeriveKeyFromData(
			byte[] data)
		{
			BigInteger kin;

            while(true)
			{
				var kind = DigestFactory.CreateSHA256().ComputeHash(data);

				kin = Domain.HashToInteger(kind);

				if ((kin <= 0)||(kin >= Domain.Group.P))
				{
					data = DigestFactory.CreateSHA256().ComputeHash(kind);
				}
				else
					return kin;
            }
		}

		/// <summary>
		/// return the DSA signature for the given message and key context.
		/// </summary>
		/// <param name="m">message to sign</param>
		/// <param name="key">key-identifier for key for signing.</param>
		/// <param name="rout">signature parameter returned</param>
		/// <param name="sout">signature parameter returned.</param>
		public void DSASign(
			byte[] m, Key key,
			out byte[] rout, out byte[] sout)
		{
			using (new MethodContext(this))
			{
				var seo = ImportKey(key);

				DSASignCore.Sign(m, Domain, seo.Private, out rout, out sout);
			}
		}

		public bool DSAVerify(
			byte[] m, Key key,
			byte[] rin, byte[] sin)
		{
			bool retval;

			using (new MethodContext(this))
			{
				if (!_signaturecache.TryGetValidationResult(out retval,
					key.ID, m, rin, sin))
				{
					// resolve key
					var keyout = ImportKey(key);

					// verify signature
					retval = DSASignCore.Verify(m, keyout.Public, rin, sin);

					_signaturecache.SetValidationResult(retval,
						key.ID, m, rin, sin);
				}
			}

			return retval;
		}

		public Key LoadCertificate(
			Key issuerin, byte[] gammain, byte[] data)
		{
			using (new MethodContext(this))
			{
				var cs = ImportKey(issuerin);

				var h2 = Domain.H2E(data);

				// exponent implicitly certified
				var s = new FieldElement(Domain.Group, h2);

				// public key implicitly certified.
				var caip = ECPoint.Uncompress(Domain, gammain);

				// implicitly certified public key
				var p = s * caip + cs.Public;

				return MergeKeyObject(new ECKeyObject(this, p));
			}
		}

		/// <summary>
		/// begin generate certificate to issuer device key
		/// </summary>
		/// <param name="ccin">public key of the issuer device</param>
		/// <param name="gammaout">implicit certificate</param>
		/// <param name="kout">private transient key</param>
		public void BeginCertificate(Key ccin, out Key gammaout, out Key kout)
		{
			using( var m = new MethodContext( this ) )
			{
				var cc = ImportKey(ccin);

				var key = CreateNewKey();

				key.IsTemporary = true;

				var k = cc.Public + key.Public;

				kout = key;

				gammaout = new ECKeyObject(this, k);
			}
		}

		public byte[] IssueCertificate(byte[] data, Key kin, Key cain)
		{
			using( var m = new MethodContext( this ) )
			{
				var ki = ImportKey(kin);
				var cai = ImportKey(cain);

				var hd = this.Domain.H2E(data);

				var u = new FieldElement(this.Domain.Group, hd);

				var s = (u * ki.Private + cai.Private);

				return BigIntegerEncoding.EncodeOctetString(s);
			}
		}

		public Key ReceiveCertificate(byte[] data, Key ccin, byte[] sin)
		{
			using( var m = new MethodContext( this ) )
			{
				var cc = ImportKey(ccin);

				var hd = Domain.H2GE(data);

				var ssignedby = BigIntegerEncoding.DecodeOctetString(sin);
				var su = new FieldElement(Domain.Group, hd * cc.Private + ssignedby);

				var b = new ECKeyObject(this, su);

				b.IsPersisted = true;

				return MergeKeyObject(b);
			}
		}

		public byte[] AcceptCertificate(byte[] data, Key kin)
		{
			using( var m = new MethodContext( this ) )
			{
				var sl = ImportKey(kin);

				byte[] r2i;
				byte[] s2i;

				DSASignCore.Sign(data, sl.Domain, sl.Private, out r2i, out s2i);

				return r2i.Concat(s2i);
			}
		}

		public bool VerifySignature(byte[] data, Key kin, byte[] signature)
		{
			bool retval;

			using (new MethodContext(this))
			{
				if (!_signaturecache.TryGetValidationResult(out retval, kin.ID, data, signature))
				{
					var keyin = ImportKey(kin);

					var rlength = signature.Length / 2;

					var r = signature.Extract(0, rlength);
					var s = signature.Extract(rlength, rlength);

					retval = DSASignCore.Verify(data, keyin.Public, r, s);

					_signaturecache.SetValidationResult(retval, kin.ID, data, signature);
				}
			}

			return retval;
		}

		#region IP

		public byte[] CreateChallenge(Key r1in, Key cin, byte[] data, Key r2in)
		{
			using( var m = new MethodContext( this ) )
			{
				var c = ImportKey(cin);
				var r2 = ImportKey(r2in);

				if (!c.HasPrivate)
					throw new KeyStorePrivateKeyException("store [" + this + "] key " + c.KeyID.To20String() + " private missing.");

				var r1 = ImportPoint(c.Domain, r1in);

				var kmac = Domain.H2E(data);

				var st = kmac + r1.X.ToBigInteger() + r2.Public.X.ToBigInteger() * (c.Private.ToBigInteger() + r2.Private.ToBigInteger());

				return BigIntegerEncoding.EncodeOctetString(new FieldElement(c.Domain.Group, st));
			}
		}

		public bool VerifyChallenge(Key r1in, Key r2in, Key cin, byte[] data, byte[] s2)
		{
			using(new MethodContext(this))
			{
			var c = ImportKey(cin);
			var g = c.Domain.G;
			var r1 = ImportPoint(c.Domain, r1in);
			var r2 = ImportPoint(c.Domain, r2in);
			var h = Domain.H2E(data);
			var z2 = (h + r1.X.ToBigInteger()) * g + r2.X.ToBigInteger() * c.Public + r2.X.ToBigInteger() * r2;

			var y2 = BigIntegerEncoding.DecodeOctetString(s2);
			if (z2 != y2 * g)
				throw new Exception("challenge signature is invalid.");

			return true;
			}
		}

		public byte[] CreateResponse(Key r1in, Key r2in, Key cin, byte[] data, byte[] s2in)
		{
			using( var m = new MethodContext( this ) )
			{
				var c = ImportKey(cin);
				var r1 = ImportKey(r1in);
				var r2 = ECPoint.Uncompress(c.Domain, r2in.RawData);

				var kmac = Domain.H2E(data);

				var s2 = BigIntegerEncoding.DecodeOctetString(s2in);

				var s3 = (kmac + s2 + r2.X.ToBigInteger() +
					r1.Public.X.ToBigInteger() * (c.Private.ToBigInteger() + r1.Private.ToBigInteger()));

				return BigIntegerEncoding.EncodeOctetString(new FieldElement(c.Domain.Group, s3));
			}
		}

		public bool VerifyResponse(Key r1in, Key r2in, Key cin, byte[] data, byte[] s2in, byte[] s3in)
		{
			using(new MethodContext(this))
			{
			var c = ImportKey(cin);
			var g = c.Domain.G;
			var r1 = ImportPoint(c.Domain, r1in);
			var r2 = ImportPoint(c.Domain, r2in);
			var kmac = Domain.H2E(data);

			var s2 = BigIntegerEncoding.DecodeOctetString(s2in);
			var s3 = BigIntegerEncoding.DecodeOctetString(s3in);

			var z3 = (s2 + kmac + r2.X.ToBigInteger()) * g +
				r1.X.ToBigInteger() * c.Public + r1.X.ToBigInteger() * r1;

			if (z3 != s3 * g)
				throw new Exception("invalid response signature");

			return true;
			}
		}

		#endregion

		#region IIS

		public void CalculateSignature(Key secretin, Key signerin,
			byte[] m, out byte[] rout, out byte[] sout)
		{
			using( var mc = new MethodContext( this ) )
			{
				var xi = ImportKey(secretin);
				var qi = ImportKey(signerin);

				var G = this.Domain.G;

				var p = this.Domain.Group.P;

				BigInteger n = this.Domain.H2E(m);

				BigInteger s, r;

				do
				{
					FieldElement k;
					ECPoint k1;
					do
					{
						k = this.Domain.Group.GetRandom(1);

						k1 = (BigInteger)k * G;

						r = k1.X.ToBigInteger() % p;
					}
					while (r == 0);

					var y = k.modularInverse() * (n + r * qi.Private + r * xi.Private);

					s = y;
				}
				while (s == 0);

				rout = BigIntegerEncoding.EncodeOctetString(r, this.Domain.Group);

				sout = BigIntegerEncoding.EncodeOctetString(s, this.Domain.Group);
			}
		}

		public bool VerifySignature(Key secretin, Key signerin, byte[] m, byte[] rin, byte[] sin)
		{
			using( var mc = new MethodContext( this ) )
			{
				var xi = ImportKey(secretin);
				var qi = ImportKey(signerin);

				var G = this.Domain.G;

				var p = this.Domain.Group.P;

				var r = BigIntegerEncoding.DecodeOctetString(rin);
				var s = BigIntegerEncoding.DecodeOctetString(sin);

				if (r <= 0 || r >= p || s <= 0 || s >= p)
				{
					throw new SecuritySignatureException("signature parameters are invalid.");
				}

				var n = this.Domain.H2E(m);
				var v = new FieldElement(this.Domain.Group, s).modularInverse();

				var y = (BigInteger)(v * n) * G + (BigInteger)(v * r) * xi.Public + (BigInteger)(v * r) * qi.Public;

				return r == (y.X.ToBigInteger() % p);
			}
		}

		#endregion

		private byte[] CalculatePasswordSalt(string upn, byte[] salt, int n)
		{
			var x = new byte[n];

			for (var i = 0; i < n; i++)
				x[i] = salt[i];

			var bufin = Encoding.UTF8.GetBytes(upn);

			for( var i = 0; i < bufin.Length; i++ )
			{
				var u = i % n;

				x[u] ^= bufin[i];
			}

			return x;
		}

		#region IHCD

		/// <summary>
		/// load log in password and user credential to determine K
		/// </summary>
		public Key LoadPasswordSecret(string upn, string password, byte[] a)
		{
			using (new MethodContext(this))
			{
				var l = Domain.LBytes;

				var salt = a.Extract(0, l);

				var ba = a.Extract(l, l);

				var kd = CalculatePasswordSalt(upn, salt, l);

				var qd = DigestFactory.DeriveBytesRfc2898(password, kd, 1000);

				var mask =qd.GetBytes(l);

				var bb = new byte[l];

				for (var i = 0; i < l; i++)
				{
					bb[i] = (byte)(ba[i] ^ mask[i]);
				}

				var keyout = new ECKeyObject(this, BigIntegerEncoding.DecodeOctetString(bb));

				return keyout;
			}
		}

		FieldElement DeriveAC(string ac)
		{
			ac = ac.ToUpper();

			var uhvalue = Domain.H(ac);
			var dhvalue = Domain.HashToInteger(uhvalue);

			var pvalue = new FieldElement(Domain.Group, dhvalue);

			return pvalue;
		}

		BigInteger DeriveVerificationValue(byte[] ph1)
		{
			var a1 = BigIntegerEncoding.DecodeOctetString(ph1);
			var pp = a1 * Domain.G;
			var v = (BigInteger)pp.X;

			return v;
		}

		public void BeginPasswordActivation(byte[] ph1,
			Key cin, Key sephin, out byte[] rout, out byte[] sout)
		{
			using (new MethodContext(this))
			{
				var sephi = ImportKey(sephin);
				var cui = ImportKey(cin);
				var G = Domain.G;

				var q = cui.Public;

				var alpha = DeriveVerificationValue(ph1);

				var y = (BigInteger)Domain.Group.GetRandom(1);

				var yP = y * G;

				var szpoint = (sephi.Private * y) * q;

				var szvalue = szpoint.X.ToBigInteger() * alpha;

				rout = yP.Compress(false);

				sout = BigIntegerEncoding.EncodeOctetString(
					new FieldElement(Domain.Group, szvalue));
			}
		}

		public Key DecryptPasswordActivation(Key cin, Key sephin, byte[] rin, byte[] sin)
		{
			using (new MethodContext(this))
			{
				var cui = ImportKey(cin);
				var sephi = ImportKey(sephin);

				var mv = ECPoint.Uncompress(Domain, rin);

				var x = (cui.Private * sephi.Private) * mv;

				var casit = BigIntegerEncoding.DecodeOctetString(sin);
				var c = (new FieldElement(cui.Domain.Group, x.X.ToBigInteger()).modularInverse()) * casit;

				var keyout = new ECKeyObject(this, c.ToBigInteger());

				keyout.IsPersisted = true;

				return keyout;
			}
		}

		public Key Decrypt(Key keyin, byte[] c1, byte[] c2)
		{
			using (new MethodContext(this))
			{
				var keyi = ImportKey(keyin);
				var w1 = ECPoint.Uncompress(Domain, c1);

				var zpoint = (keyi.Private * w1);

				var z2 = new FieldElement(Domain.Group, zpoint.X.ToBigInteger()).modularInverse();

				var c2o = BigIntegerEncoding.DecodeOctetString(c2);
				var f2 = z2 * c2o;

				var keyo = new ECKeyObject(this, f2);
				keyo.IsPersisted = true;
				return keyo;
			}
		}

		/*
		 * nvck derivation
		 */

		public void ContinuePasswordActivation(
			byte[] ph1, Key cin, Key sephin, string ac, out byte[] rout)
		{
			using (new MethodContext(this))
			{
				var cui = ImportKey(cin);
				var sephi = ImportKey(sephin);

				var g = DeriveAC(ac);
				var alpha = DeriveVerificationValue(ph1);

				var G = Domain.G;

				var nvckpoint = ((g + sephi.Private) * alpha) * G;

				rout = nvckpoint.Compress(false);
			}
		}

		public bool VerifyPasswordActivation(
			Key cin, Key keyin, Key sephin, string ac, byte[] ver)
		{
			using (new MethodContext(this))
			{
				var keyi = ImportKey(keyin);
				var sephi = ImportKey(sephin);

				var verpoint = ECPoint.Uncompress(Domain, ver);

				var g = DeriveAC(ac).ToBigInteger();

				ECPoint z2;

				z2 = (g + sephi.Private) * keyi.Public;

				return verpoint == z2;
			}
		}

		public void CreatePasswordVerifier(
			byte[] ph1, Key qin, Key sephin, out byte[] rout, out byte[] sout)
		{
			using (new MethodContext(this))
			{
				var cui = ImportKey(qin);
				var sephi = ImportKey(sephin);

				var G = Domain.G;

				var cuipoint = cui.Public;

				var alpha = DeriveVerificationValue(ph1);

				var qpoint = alpha * G;

				var lbytes = (BigInteger)Domain.Group.GetRandom(1);
				
				var qrpoint = lbytes * G;

				var a = new FieldElement(cui.Domain.Group,
					lbytes).modularInverse();

				var csitpoint = (lbytes + alpha) * cuipoint;

				var casit = (BigInteger)(a *
					(alpha * qrpoint.X.ToBigInteger() +
					lbytes * csitpoint.X.ToBigInteger()));

				rout = qrpoint.Compress(false);

				sout = BigIntegerEncoding.EncodeOctetString(
					new FieldElement(Domain.Group, casit));
			}
		}

		public bool VerifyPasswordLogin(Key cin,
			Key keyin, byte[] r, byte[] s)
		{
			using (new MethodContext(this))
			{
				var cui = ImportKey(cin);
				var cu = cui.Public;
				var keyi = ImportKey(keyin);

				var keyipoint = keyi.Public;
				var rpoint = ECPoint.Uncompress(Domain, r);
				var casit = BigIntegerEncoding.DecodeOctetString(s);
				var cuqr = cui.Private * rpoint + cui.Private * keyipoint;
				var tau = rpoint.X * keyipoint + ((BigInteger)cuqr.X) * rpoint;

				tau = (BigInteger)new FieldElement(
					cui.Domain.Group, casit).modularInverse() * tau;

				if (tau != rpoint)
					return false;

				return true;
			}
		}

		public Key ComputePasswordVerificationKey(Key c, byte[] ph1)
		{
			using (new MethodContext(this))
			{
				var v = DeriveVerificationValue(ph1);

				var keyo = new ECKeyObject(this, v);

				return keyo;
			}
		}

		#endregion

	}


}
