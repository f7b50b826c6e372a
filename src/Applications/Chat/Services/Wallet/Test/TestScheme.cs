using System;
using System.IO;
using System.Threading.Tasks;

using DORLERIA.FileSystems;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Converters;
using Applications.Chat.Services.Wallet.Test.Data;
using Common;
using Security;
using Security.Context;

namespace Applications.Chat.Services.Wallet.Test
{
   /// <summary>
   /// Implementation of the test voucher scheme.
   /// </summary>
   /// <remarks>
   /// This object provides an in-memory implementation of a voucher scheme.
   /// </remarks>
   public class TestScheme
      : Scheme
      , ITS4590Minter
   {
      #region Type-specific operations

      /// <summary>
      /// Gets the root for the local scheme file storage: "testscheme" in the user's temporary
      /// directory (c:\temp would not exist on every machine).
      /// </summary>
      public static readonly string StoragePath = Path.Combine(Path.GetTempPath(), "testscheme");

      /// <summary>
      /// Derives the account URI from the given security context.
      /// </summary>
      /// <param name="owner">The security context to use in deriving the URI.</param>
      protected override string DeriveAccountURI(ISecurityContext owner, string label)
      {
         // Example: with key id K, common name N and label L the URI is "testscheme.local:K:N:L".
         return string.Join(":", SchemeURI, owner.KeyIdentifier, owner.CommonName, label);
      }

      /// <summary>
      /// Opens an existing account with the given URI or throws a NativeAccountNotFoundException if not found.
      /// </summary>
      /// <param name="entry">The account's registry entry.</param>
      /// <param name="p">Account open parameters.</param>
      /// <returns>The opened account.</returns>
      protected override Task<Account> TryOpenAccount(IAccountEntry entry, AccountOpenParameters p)
      {
         TestAccount account = new TestAccount(entry, p);
         return Task.FromResult<Account>(account);
      }

      #endregion
      #region Internal operations

      /// <summary>
      /// Gets the scheme's file system projector.
      /// </summary>
      protected IFileSystemProjector Projector => _projector.Value;

      #endregion
      #region ITS4590Minter

      Task ITS4590Minter.RegisterAccount(TestAccount account)
      {
         // create a stub file to indicate that it exists.
         using ( Stream stream = Projector.OpenFile(GetAccountFileName(account), FileMode.OpenOrCreate, FileAccess.ReadWrite))
         {
            // Writes the stub only into an empty file, so registering an account twice leaves the
            // first file unchanged.
            if (stream.Length == 0)
            {
               using ( StreamWriter sw = new StreamWriter(stream) )
               {
                  sw.WriteLine("created: #####");
               }
            }
            else
            {
               // already exists, do nothing
            }
         }

         return Task.FromResult(0);
      }

      Task<TS4590MintResult> ITS4590Minter.Mint(TestAccount account, VoucherAmount amount)
      {
         TS4590MintParameters p = new TS4590MintParameters();

         p.AccountURI = account.URI;
         // Carries the account's latest block key so the mint is chained after it.
         p.PreviousBlockKey = account.LastBlockKey;
         p.Amount = amount;

         return Repository.Mint(p);
      }

      Task<TS4590CoinConsumeResult> ITS4590Minter.ConsumeCoin(TestAccount account, string coin)
      {
         TS4590CoinParameters p = new TS4590CoinParameters(account.URI, coin);

         return Repository.ConsumeCoin(p);
      }

      Task<TS4590CoinInquiryResult> ITS4590Minter.InquireCoin(TestAccount account, string coin)
      {
         TS4590CoinParameters p = new TS4590CoinParameters(account.URI, coin);

         return Repository.InquireCoin(p);
      }

      #endregion

      #region Scheme overrides

      /// <summary>
      /// Decodes the given transfer object data.
      /// </summary>
      /// <param name="transfer">The voucher data to decode.</param>
      /// <returns>The decode operation result.</returns>
      public override Task<ReceiveDecodeResult> TryDecodeReceive(object transfer)
      {
         // convert string to bytes (UTF8)
         if (transfer is string text)
         {
            // Text is taken as UTF-8 so both string and byte input reach the converter as bytes.
            transfer = text.ToUTF8();
         }

         ReceiveDecodeResult result;

         try
         {
            // Any other non-byte input fails this cast and ends up as the result's Error, not a
            // thrown exception.
            result = TS4590Converter.TryDecodeReceive(this, (byte[])transfer);
         }
         catch (Exception e)
         {
            Warning(true, $"W5069-22: transfer decoding error: {e.Message}", e);
            
            // Failures never escape; the caller gets a result carrying the exception instead.
            result = new ReceiveDecodeResult();
            result.Error = e;
         }  

         return Task.FromResult(result);
      }

      #endregion

      #region Attributes & construction

      /// <summary>
      /// The Test voucher scheme.
      /// </summary>
      public static string DefaultSchemeRID => "{CHAT.R.VoucherScheme.TestScheme.Title}";

      /// <summary>
      /// Gets feature header resource.
      /// </summary>
      public override string HeaderRID => DefaultSchemeRID;

      /// <summary>
      /// Gets the default scheme URI.
      /// </summary>
      public const string DefaultSchemeURI = "testscheme.local";

      /// <summary>
      /// Gets the scheme's URI.
      /// </summary>
      public override string SchemeURI => DefaultSchemeURI;

      public TestScheme()
      {
         // Both are lazy, so the storage directory and repository are only created on first use.
         _projector = new Lazy<IFileSystemProjector>(ValidateProjector);
         _repository = new Lazy<TestSchemeRepository>(ValidateRepository);
      }

      internal TestSchemeRepository Repository => _repository.Value;

      /// <summary>
      /// Gets the local file system projector.
      /// </summary>
      private IFileSystemProjector ValidateProjector()
      {
         // CreateDirectory would also succeed on an existing directory; the check only skips the
         // call.
         if (!System.IO.Directory.Exists(StoragePath))
         {
            System.IO.Directory.CreateDirectory(StoragePath);
         }

         IFileSystemProjector fsp = new LocalFileSystemProjector(StoragePath);
         return fsp;
      }

      private TestSchemeRepository ValidateRepository()
      {
         return new TestSchemeRepository(StoragePath);
      }

      #endregion

      #region inner elements
      /// <summary>
      /// Performs the wallet registration check for the given account.
      /// </summary>
      /// <param name="account">The account with which to perform the check.</param>
      /// <returns>Task completion.</returns>
      internal Task<bool> RegistrationCheck(TestAccount account)
      {
         // The account counts as registered when its ".regstat" stub file exists, as written by
         // RegisterAccount.
         bool exists = (Projector.Stats(GetAccountFileName(account)) != null);
         return Task.FromResult(exists);
      }

      private string GetAccountFileName(TestAccount account)
      {
         return account.FileName + ".regstat";
      }

      private readonly Lazy<IFileSystemProjector> _projector;
      private readonly Lazy<TestSchemeRepository> _repository;
      #endregion
   }
}
