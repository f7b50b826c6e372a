/*
 * Wraps a list of UI log messages so they travel as one object.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class UILogMessageCollection
	{
		public List<UILogMessage> Messages;
	}
}
