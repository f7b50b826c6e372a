using System;
using System.Threading.Tasks;
using DORLERIA.Interfaces;
using Applications.Chat.Data.Wallet;
using Common;
using Applications.Chat.Diagnostics;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	///  Represents one individual account. 
	///  What an "account" semantically is is 
	///  dependent on the specific scheme.
	/// </summary>
	/// <remarks>
	///  An account can have an associated storage location in a local file-system, 
	///  or a physical or virtual repository on the Internet / Web this instance 
	///  is tied to. 
	/// </remarks>
	internal partial class AccountEntry : IAccountEntry
	{
		/// <summary>
		/// Created lazily so the scheme is asked to open the account only on first access of
		/// Account; later callers share the same task, including a faulted one.
		/// </summary>
		private readonly Lazy<System.Threading.Tasks.Task<Account>> _account;
		private readonly Lazy<string> _filename;
		private AccountXmlDocument _document;

		/// <summary>
		///  Holds this instance's synchronization root.
		/// </summary>
		private readonly object _syncroot = new object();

		/// <summary>
		///    Initializes and constructs a new instance of the <see cref="AccountEntry"/> class.
		/// </summary>
		public AccountEntry(
			WalletManager manager,
			Scheme scheme,
			string uri,
			AccountOpenParameters p,
			IFileAccessor accessor
		)
		{
			// IDs come from a shared counter, so ToString output such as "AccountEntry(12)" tells
			// instances apart in trace headers.
			ID = ObjectNumberFactory.GetNextID();

			this.Manager = manager ?? throw new ArgumentNullException();
			this.Scheme = scheme ?? throw new ArgumentNullException();
			this.AccountURI = uri ?? throw new ArgumentNullException();
			this.Parameters = p ?? throw new ArgumentNullException();
			this.Accessor = accessor ?? throw new ArgumentNullException();

			this.AccountLabel = p.AccountLabel;
			// An explicit voucher unit in the open parameters wins over the scheme's default,
			// which is the first unit the scheme lists.
			this.Unit = p.VoucherUnit ?? scheme.DefaultUnit;

			this._account = new Lazy<System.Threading.Tasks.Task<Account>>(this.ValidateAccount);
			this._filename = new Lazy<string>(this.ValidateFileName);
		}

		protected bool ShowValidation =>
			ClassTrace.IsTraceEnabled(typeof(WalletValidationTraceFlag));

		protected bool ShowSynchronization =>
			ClassTrace.IsTraceEnabled(typeof(WalletAccountSynchronizationTraceFlag));

		/// <summary>
		///   Gets the locking access profile that tracks locks 
		///   taken on-top of this account entry.
		/// </summary>
		public IFileAccessor Accessor { get; }

		/// <summary>
		/// Every caller awaits the same task, so the scheme's OpenAccount runs at most once per
		/// entry.
		/// </summary>
		public Task<Account> Account => _account.Value;
		public string AccountLabel { get; }
		public string AccountURI { get; }
		public int ID { get; }

		public Scheme Scheme { get; }

		public AccountOpenParameters Parameters { get; }

		public WalletManager Manager { get; }

		public string FileName => Accessor.FileName;

		public string Unit { get; }

		public override string ToString() =>
			GetType().Name + "(" + ID.ToString() + ")";

		/// <summary>
		/// Calls to this method are removed entirely unless DEBUG is defined, so no argument
		/// expression is evaluated in release builds.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, String message, params Object[] data)
		{
			if (condition)
			{
			}
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, LogSeverity severity, String message, params Object[] data)
		{
			if (condition)
			{
				Common.Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		protected void Check(bool condition, string message = null)
		{
			if (!condition)
			{
				throw new System.ApplicationException(message ?? "E4597-08: CHAT account-entry check.");
			}
		}
		
		internal void Close()
		{

		}

		private async System.Threading.Tasks.Task<Account> ValidateAccount()
		{
			// The scheme derives the account URI and opens the account; Open then runs on the
			// result before it is handed out.
			var account = await this.Scheme.OpenAccount(this, this.Parameters);
			await account.Open();
			return account;
		}

		#region IAccountEntry

		/// <summary>
		/// The document exists only between Lock and UnLock; reading it outside that window throws.
		/// </summary>
		AccountXmlDocument IAccountEntry.Document => _document ?? throw
			new InvalidOperationException("E4597-18: document unavailable.");

		async Task IAccountEntry.Lock(bool exclusive)
		{
			// The accessor is opened before the document is built, because the document reads the
			// accessor's content stream.
			await this.Accessor.Open(exclusive);

			_document = new (this.Accessor.Content);
		}
		
		async Task IAccountEntry.UnLock()
		{
			await this.Accessor.Close();

			// Cleared after closing so a stale document over a closed stream cannot be used.
			_document = null;
		}

		#endregion
	}
}
