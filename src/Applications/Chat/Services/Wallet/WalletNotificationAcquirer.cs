/*
 * Registers with the notification dispatcher under the kind filter "mibevia". When asked for info,
 * it treats the notification instance as a receive URI: it initializes the wallet manager, decodes
 * the receive through it and returns one info object with fixed texts. A notification whose
 * instance is not a string produces a warning and an empty array.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Notifications;
using DORLERIA.Notifications.Abstract;
using Applications.Chat.Data.Wallet;
using Common;
using Common.Stateful;

namespace Applications.Chat.Services.Wallet
{
	internal class WalletNotificationAcquirer : StatefulObject, INotificationAcquirer
	{
		public IWalletManager Manager { get; }

		public const string KindFilter = "mibevia";

		public WalletNotificationAcquirer(WalletManager manager)
		{
			this.Manager = manager; 

			NotificationDispatcher
				.RegisterAcquirer(this, WalletNotificationAcquirer.KindFilter, false)
				;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Repeats the constructor's RegisterAcquirer call, with the final flag set to true
			// instead of false.
			NotificationDispatcher
				.RegisterAcquirer(this, WalletNotificationAcquirer.KindFilter, true)
				;
		}

		public async Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
		{
			var result = new List<INotificationInfo>();

			var argument = args.Instance;

			if (argument is string uri)
			{
				// Initialize is awaited before each decode, ahead of calling the manager.
				await this.Manager.Initialize();

				var decode = await this.Manager.TryDecodeReceive(uri);

				Trace(true, "M5094-14: wallet notification info for " + uri.Quote() + ":", decode.ToDebugString());

				result.Add(new WalletNotificationInfo(decode, args));
			}
			else
			{
				Warning(true, "W5095-05: notification " + args.Kind.Quote() + " did not include an instance-uri.");
			}

			return result.ToArray();
		}

		private class WalletNotificationInfo : NotificationInfoBase
		{
			public override string Header { get; }
			public override string Body { get; }
			public override string Actions { get; }

			public override bool ShouldCapture => true;

			/// <summary>
			/// Header and body are resource identifiers, and Actions names the AccountReceive
			/// action. All three are the same for every receive.
			/// </summary>
			public WalletNotificationInfo(ReceiveStatus status, NotificationEventArgs args) : base(args)
			{
				this.Header = "{CHAT.R.Wallet.Notification.Receive.Header}";
				this.Body = "{CHAT.R.Wallet.Notification.Receive.Content}";
				this.Actions = "AccountReceive";
			}
		}
	}
}
