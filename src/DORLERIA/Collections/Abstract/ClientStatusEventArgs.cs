/*
 * Event data that pairs an optional session-state string with a client status code.
 */
#nullable enable

using System;

namespace DORLERIA.Collections.Abstract;

public class ClientStatusEventArgs : EventArgs
{
	public string? SessionState;
	public ClientStatusCode StatusCode;
}
