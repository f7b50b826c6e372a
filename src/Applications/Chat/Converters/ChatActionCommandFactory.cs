/*
 * Builds action-command descriptors and space-separated command ID lists; the enum overload of
 * CreateActionCommand hands the enum member name to the string overload.
 */
using Applications.Chat.Data;
using QUASADEX.Commands.Workspace;
using Common;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Converters
{
	static class ChatActionCommandFactory
	{
		public static ActionCommandDescriptor CreateActionCommand(ChatCommandID id, string tag = null)
		{
			return CreateActionCommand(id.ToString(), tag);
		}

		public static ActionCommandDescriptor CreateActionCommand(string key, string tag = null)
		{
			return new ActionCommandDescriptor()
			{
				Identifier = key,
				DebugTag = tag
			};
		}

		public static ActionCommandIDList CreateActionCommandIDList(IEnumerable<ChatCommandID> actions)
		{
			// Separator becomes a single hyphen; every other ID is written as its enum name.
			IEnumerable<string> names = from e in actions
										select e == ChatCommandID.Separator ? "-" : e.ToString();

			return new ActionCommandIDList() { SList = names.ToSeparatorList(" ") };
		}
	}
}
