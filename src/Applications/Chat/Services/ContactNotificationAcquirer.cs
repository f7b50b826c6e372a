/*
 * Answers dispatcher requests for notification details. The link kind is parsed into a
 * discriminator and query string, and the discriminator selects which kind of info object to build
 * from the query parameters. Each info object fills in a header, body and action name as bracketed
 * resource keys, and exposes the parsed parameters for the action that handles it. The result
 * array holds one entry for a recognized discriminator and none otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    using DORLERIA;
    using DORLERIA.Extensions;
    using DORLERIA.Notifications;
    using DORLERIA.Notifications.Abstract;
    using Applications.Chat.Data;
    using Common;

    /// <summary>
    /// Turns links whose kind matches the "quasadex:*" pattern into user notifications. It registers
    /// itself on construction and unregisters on Dispose, so every instance must be disposed.
    /// </summary>
    internal class ContactNotificationAcquirer : 
        INotificationAcquirer, IDisposable
    {
        public ContactNotificationAcquirer()
        {
            NotificationDispatcher.RegisterAcquirer(this, "quasadex:*", false);
        }
        public override string ToString() => GetType().Name;

        public void Dispose()
        {
            NotificationDispatcher.RegisterAcquirer(this, "quasadex:*", true);
        }
        public Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
        {
            // A null Kind throws at once instead of being parsed.
            string text = args.Kind ?? throw new ArgumentNullException("Kind");
            var kind = new UriDiscriminator(text);
            var kindext = kind.Discriminator;

            var result = new List<INotificationInfo>();

            Trace(true, LogSeverity.error, "M5118-05: get-info (" + kindext + ") ...", kind.QueryString?.ToDebugString());

            // An unknown discriminator is logged as a warning and yields an empty array rather
            // than an error.
            switch (kindext)
            {
                case "c5115-13":
                    result.Add(new CredentialNotificationInfo(args, kind.QueryString));
                    break;

                case "c5117-03":
                    result.Add(new ContactNotificationInfo(args, kind.QueryString));
                    break;

                default:
                    Log.Warning(("R5113-03: contact notification " + text.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) 
                                                        + " was not handled."));
                    break;
            }
            // The work is synchronous, so the result is returned as an already completed task.
            return Task.FromResult(result.Cast<INotificationInfo>().ToArray());
        }

        void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // The header pads the instance name left-aligned to 30 characters, so messages
                // from different sources line up.
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        void Warning(string message) => Trace(true, LogSeverity.warning, message);


        private class ContactNotificationInfo : NotificationInfoBase
        {
            readonly ContactImportParameters _parameters;
            public ContactNotificationInfo(NotificationEventArgs args, NameValueCollection qs) : base(args)
            {
                // The user name is read from "UserName", falling back to "u"; if both are missing
                // it stays null and the body ends with a trailing space after the resource key.
                _parameters = new ContactImportParameters()
                {
                    UserName = qs["UserName"] ?? qs["u"],
                    Location = qs["l"],
                };
                Header = "{CHAT.R.Contact.Notification.Header}";
                Body = "{CHAT.R.Contact.Notification.Body} " + _parameters.UserName;
                Actions = "ContactAdd";
            }

            public override string Header { get; }
            public override string Body { get; }
            public override string Actions { get; }
            /// <summary>
            /// Only contact notifications set ShouldCapture to true; the credential info below
            /// keeps the base behavior.
            /// </summary>
            public override bool ShouldCapture { get => true; }
            public override object Parameters { get => _parameters; }
        }

        private class CredentialNotificationInfo : NotificationInfoBase
        {
            readonly CredentialTransferParameters _parameters;
            public CredentialNotificationInfo(NotificationEventArgs args, NameValueCollection qs) : base(args)
            {
                // Same user-name fallback as the contact info, plus a transfer code taken from
                // "c".
                _parameters = new CredentialTransferParameters()
                {
                    UserName = qs["UserName"] ?? qs["u"],
                    TransferCode = qs["c"],
                    Location = qs["l"],
                };
                Body = "{CHAT.R.Credential.Notification.Body} " + _parameters.UserName;
                Actions = "CredentialImport";
            }

            /// <summary>
            /// The header is a fixed resource key returned on each read, while body and actions are
            /// set once in the constructor.
            /// </summary>
            public override string Header { get => "{CHAT.R.Credential.Notification.Header}"; }
            public override string Body { get; }
            public override string Actions { get; }
            public override object Parameters { get => _parameters; }
        }
    }
}
