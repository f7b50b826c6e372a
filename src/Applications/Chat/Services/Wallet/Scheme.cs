/*
 * Base class for account schemes. Subclasses supply an identifying URI, a header resource id, the
 * derivation of an account URI from an owner's security context and a label, and the actual
 * opening of accounts. OpenAccount validates the parameters, stores the derived URI on them and
 * delegates to TryOpenAccount. A null result is reported as a missing account when creation is not
 * requested. Supported units come lazily from VoucherUnitFactory, and the default unit is the
 * first one listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Applications.Chat.Data.Wallet;
using Common;
using Security.Context;
using Applications.Chat.Diagnostics;

namespace Applications.Chat.Services.Wallet
{
	public abstract class Scheme
	{
		private readonly Lazy<VoucherUnitCollection> _voucherkinds;
		private readonly Lazy<string> _defaultunit;


		public Scheme()
		{
			// Both values are computed on first access, and DefaultUnit reads VoucherKinds, so
			// asking for the default builds the kinds list first.
			_defaultunit = new(ValidateDefaultUnit);

			// For every kind of unit we want to support in 
			// SyroTix wallet we have to find the respective 
			// MibeVia label voucher declatation.
			_voucherkinds = new(() => VoucherUnitFactory.GetDefaultVoucherUnits());
		}

		public override string ToString() =>
			this.GetType().Name;

		protected virtual bool ShowVerbose =>
			ClassTrace.IsTraceEnabled(typeof(SchemeVerboseTraceFlag));

		public string DefaultUnit => _defaultunit.Value;

		public VoucherUnitCollection VoucherKinds => _voucherkinds.Value;

		public abstract string HeaderRID { get; }

		public WalletManager Wallet { get; set; }

		public abstract string SchemeURI { get; }

		public abstract Task<ReceiveDecodeResult> TryDecodeReceive(object transfer);

		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data).Submit()
					;
			}
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.CreateWarning()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data).Submit()
					;
			}
		}
		
		protected void Check(bool condition, string message = null)
		{
			if (!condition)
			{
				throw new System.ApplicationException(message ?? "E4597-17: CHAT scheme check.");
			}
		}

		protected virtual Applications.Chat.Data.Wallet.VoucherUnitCollection ValidateVoucherKinds()
		{
			var result = new VoucherUnitCollection();

			result.Kinds = new List<VoucherUnitDescriptor>()
			{
				new VoucherUnitDescriptor()
				{
					Unit = "vCHF",
					HeaderRID = "{CHAT.R.VoucherKind.CHF}",
				}, 

				new VoucherUnitDescriptor()
				{
					Unit = "vEUR",
					HeaderRID = "{CHAT.R.VoucherKind.EUR}",
				},
			};

			return result;
		}
		
		private string ValidateDefaultUnit()
		{
			// First throws on an empty list, so a scheme needs at least one unit. With the
			// factory's list the default is "CHF".
			return this.VoucherKinds.Kinds.Select(k => k.Unit).First();
		}

		/// <summary>
		/// Throws ArgumentException, before any derivation, when the security context is null or
		/// the label is null or empty.
		/// </summary>
		public string GetAccountIdentifier(AccountOpenParameters p)
		{
			string result;
			ISecurityContext owner;

			if ((owner = p.Security) == null)
			{
				throw new ArgumentException("E4590-07: account scheme security required.");
			}
			if (String.IsNullOrEmpty(p.AccountLabel))
			{
				throw new System.ArgumentException("E5124-13: account label required.");
			}

			result = DeriveAccountURI(owner, p.AccountLabel);

			Trace(this.ShowVerbose, "M5100-03: account-uri " + result.Quote() + " derived from:", p.ToDebugString());

			return result;
		}
		
		protected abstract string DeriveAccountURI(ISecurityContext owner, string label);

		public async Task<Account> OpenAccount(IAccountEntry entry, AccountOpenParameters p)
		{
			// Scheme does not overload ==, so this demands the very same scheme instance that the
			// entry holds.
			Check(this == entry.Scheme);
			p = p ?? throw new ArgumentNullException(nameof(p));

			var accounturi = GetAccountIdentifier(p);

			// The derived URI overwrites any value the caller set, and TryOpenAccount reads it
			// from the parameters.
			p.AccountURI = accounturi;

			if (await TryOpenAccount(entry, p) is Account account)
			{
				return account;
			}

			if (!p.CreateIf)
			{
				throw new System.IO.FileNotFoundException(
					"E4590-09: account " + accounturi.Quote() + " does not exist.");
			}

			throw new System.NotImplementedException("E4590-10: TODO: establish account!");
		}

		/// <summary>
		/// Uses exact, case-sensitive comparison, so "chf" is not supported when the list holds
		/// "CHF".
		/// </summary>
		public bool IsUnitSupported(string unit)
		{
			return this.VoucherKinds.Kinds.Any(e => e.Unit == unit);
		}

		/// <summary>
		/// The default throws. When an override returns null, OpenAccount treats the account as
		/// absent.
		/// </summary>
		protected virtual Task<Account> TryOpenAccount(IAccountEntry entry, AccountOpenParameters p)
		{
			throw new NotImplementedException(
				"E4590-10: scheme [" + this + "] does not implement @TryOpenAccount.");
		}

		#region Receive

		protected virtual Task TryDecodeReceive(ReceiveDecodeResult result, Byte[] transfer)
			=> throw new NotImplementedException(
				"E4595-02: scheme [" + this + "] does not implement @TryDecodeReceive.");

		#endregion
	}
}
