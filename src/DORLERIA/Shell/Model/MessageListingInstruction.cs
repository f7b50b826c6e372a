/*
 * Implements the message-listing command (alias ml), which takes no arguments. It reads messages
 * from the collection manager with default reading parameters, prints them and keeps them in
 * Result.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
	[CommandName("message-listing", "ml")]
	public class MessageListingInstruction : InstructionModelAsync
	{
		public MessageResultCollection Result { get; private set; }

		public static MessageListingInstruction Parse(
			IEnumerable<string> tokens)
		{
			var state = 1;
			var rt = new MessageListingInstruction();

			foreach (var token in tokens)
			{
				// state never leaves 1, so every token is rejected: dash tokens as unsupported
				// options, any other token as an unsupported argument.
				if (1 == state)
				{
					if (token.StartsWith("-"))
					{
						switch (token)
						{
							default:
								throw new System.ArgumentException(
									"E4530-09: option " +
									$"{ token.Quote() } " +
									$"was not supported.");
						}
					}
					throw new ArgumentException(
						$"E4530-10: argument not supported.");
				}
			}

			return rt;
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			var readParams = new MessageReadingParameters();
			var messages = await ic.Collections.Messages.Read(readParams);

			await ic.PrintMessages(messages);
			// Result is assigned only after printing, so it stays unset if reading or printing
			// throws.
			this.Result = messages;

			return;
		}
	}
}
