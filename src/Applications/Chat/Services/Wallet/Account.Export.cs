using System.Threading.Tasks;
using System.Xml;

namespace Applications.Chat.Services.Wallet
{
	public abstract partial class Account
	{
		#region Export

		/// <summary>
		/// An export is a query: it runs in Ready and alongside a transaction in Working, and waits
		/// while the history is loading.
		/// </summary>
		private void ProcessExport(ExportEvent e)
		{
			DispatchQuery(e, ExportWork);
		}

		/// <summary>
		/// Writes the account book (every document of the account's file, under one AccountBook
		/// root) to the caller's stream, which stays open.
		/// </summary>
		private async Task ExportWork(ExportEvent e)
		{
			try
			{
				await OpenDocument();

				using (XmlWriter writer = XmlWriter.Create(e.Destination, new XmlWriterSettings()
				{
					Indent = true,
					CloseOutput = false,
				}))
				{
					Document.CopyTo(writer);
				}

				Trace(Verbose, "M5127-16: account [" + ToString() + "] exported.");
			}
			finally
			{
				await CloseDocument();
			}
		}

		#endregion
	}
}
