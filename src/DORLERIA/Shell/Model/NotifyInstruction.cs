/*
 * Implements the notify command, which raises a notification through NotificationDispatcher with a
 * kind, an optional instance and optional content. Parse is a small state machine: -u makes the
 * next token the instance, -c makes the next token the content, and any other plain token replaces
 * the kind.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
	[CommandName("notify")]
	public class NotifyInstruction : InstructionModelAsync
	{
		public string Kind { get; set; }

		public string Instance { get; set; }

		public string Content { get; set; }

		public NotifyInstruction() : base()
		{
			// Default kind, kept when no plain token is given.
			this.Kind = "dorleria:notification:default";
		}

		public static NotifyInstruction Parse(
			IEnumerable<string> tokens)
		{
			var state = 1;
			var instr = new NotifyInstruction();

			foreach (var token in tokens)
			{
				switch (state)
				{
					case 1:
						if (token.StartsWith("-"))
						{
							switch (token)
							{
								case "-u":
									state = 2;
									break;
								case "-c":
									state = 3;
									break;
								default:
									throw new ArgumentException(
										$"E5096-18: option " +
										$"{ token.Quote() } " +
										$"was not supported.");
							}
							continue;
						}
						// With several plain tokens the last one wins, e.g. "notify a b" gives
						// Kind b.
						instr.Kind = token;
						break;
					case 2:
						instr.Instance = token;
						state = 1;
						break;
					case 3:
						instr.Content = token;
						state = 1;
						break;
				}
			}

			return instr;
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			await Notifications.NotificationDispatcher
				.Raise(
					this.Kind,
					this.Instance,
					this.Content);
		}
	}
}
