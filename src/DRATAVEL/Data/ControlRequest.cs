/*
 * Carries one control action, named by a string.
 */
using System;

namespace DRATAVEL.Data
{
	public class ControlRequest
	{
		public string Action;

		public ControlRequest() { }
	}
}
