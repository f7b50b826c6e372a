/*
 * Models WebDAV locks: DAVLockSpec holds a scope, owner and lock type, and DAVLockToken pairs a
 * spec with a string key and an opaque lock handle. A token gets either a freshly generated random
 * key, a caller-supplied key and handle, or a handle taken from lock information together with a
 * placeholder owner. Validate checks only the shape of a key.
 */
using System.Text;
using System.Xml.Serialization;
using Common;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Communication.Interfaces.DAV {
	public class DAVLockSpec {
		public DAVLockScope Scope { get; set; }
		public string Owner { get; set; }
		public DAVLockType LockType { get; set; }

		public DAVLockSpec () {
		}

		public DAVLockSpec (string owner) {
			this.Owner = owner;
		}
	}

	public class DAVLockToken : ILockToken {
		public DAVLockSpec Spec { get; }
		public string Key { get; }
		public object LockHandle { get; set; }

		/// <summary>
		/// 32 random bytes, Base32-encoded after the "quasadex:dav-lock:" prefix.
		/// </summary>
		public DAVLockToken (DAVLockSpec spec) {
			this.Spec = spec;
			var data = new byte [32];
			RandomNumberGenerator.Create().GetBytes (data);
			this.Key = "quasadex:dav-lock:" + data.ToBase32 ();
		}

		public DAVLockToken (DAVLockSpec spec, string token, object handle) {
			this.Spec = spec;
			this.Key = token;
			this.LockHandle = handle;
		}

		public DAVLockToken (IDAVLockInformation info) {
			this.Spec = new DAVLockSpec ("unspecified@somedomain.org");
			this.LockHandle = info.Handle;
		}

		public override string ToString () => "DAVLockToken(" + this.Key + ")";

		/// <summary>
		/// Accepts the keys this class makes: "quasadex:dav-lock:" followed by 52 uppercase letters or digits.
		/// </summary>
		public static bool Validate (string key) {
			// The pattern is anchored at both ends and allows no lowercase letters; a null key
			// makes IsMatch throw ArgumentNullException.
			return new Regex (@"^quasadex\:dav-lock\:[A-Z0-9]{52}$").IsMatch (key);
		}
	}
}
