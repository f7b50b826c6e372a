/*
 * Lists the requested status actions by name.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class StatusRequest
	{
		public List<string> Actions;

		public StatusRequest() { }
	}
}
