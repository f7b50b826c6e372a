using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;

using Common;
using Common.Xml;
using System;
using System.Globalization;
using System.Xml;
using static System.Enum;
using static System.String;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// Class <c>WalletXmlSerializer</c> converts wallet data to and from xml.
	/// </summary>

	static class WalletXmlSerializer
	{
		private const string Namespace = "urn:bralera.com:adf4591";

		#region ReadStatus

		/// <summary>
		/// Read a <see cref="WalletCoinStatus"/> object from its xml root.
		/// </summary>
		/// <param name="root">the wallet xml root element.</param>
		public static WalletCoinStatus ReadCoinStatus(XmlElement root)
		{
			// Timestamp is read back when present; otherwise the status keeps the default of a new
			// WalletCoinStatus.
			WalletCoinStatus status = new WalletCoinStatus();

			// Get the coin string to trace.

			status.Coin = root.GetAttribute("Coin");
			if (IsNullOrWhiteSpace(status.Coin))
			{
				throw new ArgumentException("E4603-03: coin argument was missing.");
			}


			// Get the trace disposition.

			string dispositionString = root.GetAttribute("Disposition");
			// Enum.TryParse is case-sensitive and also accepts numeric strings, so "3" parses even
			// if no member has that value.
			if (!TryParse(dispositionString, out status.Disposition))
			{
				throw new ArgumentException("E4603-02: disposition argument was not accepted.");
			}

			string timestampString = root.GetAttribute("Timestamp");
			if (!IsNullOrEmpty(timestampString))
			{
				status.Timestamp = DateTime.Parse(timestampString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}

			return status;
		}

		#endregion

		#region Write

		/// <summary>
		/// Create a wallet xml element.
		/// </summary>
		/// <param name="name">the element name.</param>

		private static XmlElement CreateWalletElement(string name)
		{
			// Each element gets its own new XmlDocument, so callers must import it before
			// appending it to another document.
			XmlDocument document = new XmlDocument();
			XmlElement result = document.CreateElement(name, Namespace);

			return result;
		}

		/// <summary>
		/// Serialize a wallet abstract element to an xml document element.
		/// </summary>
		/// <param name="argument">the wallet element to serialize.</param>

		public static XmlElement Serialize(WalletElement argument)
		{
			XmlElement result;

			switch (argument)
			{
				// Coin and Disposition are written without a check, while ReadCoinStatus rejects a
				// blank Coin, so a blank coin written here cannot be read back.
				case WalletCoinStatus status:
					result = CreateWalletElement("CoinStatus");
					result.SetAttribute("Coin", status.Coin);
					result.SetAttribute("Disposition", status.Disposition.ToString());
					// Round-trip format "O" keeps ticks and the kind of the DateTime, e.g.
					// 2000-01-02T03:04:05.0000000Z for a UTC value.
					result.SetAttribute("Timestamp", status.Timestamp.ToString("O"));
					break;

				case WalletTransferReport status:
					result = CreateWalletElement("WalletTransferReport");
					result.WriteAttributeString("PublicationIdentifier", status.PublicationIdentifier, true);
					result.WriteAttributeString("DestinationAccountURI", status.DestinationAccountURI, true);
					result.WriteAttributeDateTime("Timestamp", status.Timestamp);
					result.WriteAttributeString("Recipient", status.Recipient, true);
					result.WriteAttributeString("Coin", status.Coin, true);
					result.WriteAttributeString("Kind", status.Kind, true);
					break;

				default:
					throw new NotSupportedException("E4603-20: wallet argument [" + argument + "] was not serializable.");
			}

			return result;
		}

		/// <summary>
		/// Deserialize a wallet transfer report xml root into a report.
		/// </summary>
		/// <param name="root">the xml root object to deserialize.</param>

		public static WalletTransferReport DeserializeCoinSentTo(XmlElement root)
		{
			WalletTransferReport report = new WalletTransferReport();

			// Coin is the only attribute required on read; the rest may be absent.
			report.Coin = root.ReadAttributeString("Coin");
			report.Kind = root.ReadAttributeString("Kind", optional: true);
			report.PublicationIdentifier = root.ReadAttributeString("PublicationIdentifier", optional: true);
			report.DestinationAccountURI = root.ReadAttributeString("DestinationAccountURI", optional: true);
			report.Recipient = root.ReadAttributeString("Recipient", optional: true);
			report.Timestamp = root.ReadAttributeDateTime("Timestamp", optional: true);

			return report;
		}

		/// <summary>
		/// Deserialize a wallet abstract element from an xml root.
		/// </summary>
		/// <param name="root">the xml root to deserialize.</param>

		public static WalletElement Deserialize(XmlElement root)
		{
			WalletElement result;

			// Dispatch uses LocalName only, so the namespace of the root is not checked; any
			// element named CoinStatus or WalletTransferReport is accepted.
			switch (root.LocalName)
			{
				case "CoinStatus":
					result = ReadCoinStatus(root);
					break;

				case "WalletTransferReport":
					result = DeserializeCoinSentTo(root);
					break;

				default:
					// The name is quoted with escaping so odd element names stay readable in the
					// message.
					throw new NotSupportedException("E4604-09: wallet element " + root.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
			}

			return result;
		}

		#endregion
	}
}
