using System;

namespace DRATAVEL.Network
{
	/// <summary>
	/// Client side receiver of the notifications a CUBE host pushes for the anchors subscribed to;
	/// Closed is raised once the connection to the host ends.
	/// </summary>
	public interface INotificationListener : IDisposable
	{
		event CubeNotificationEventHandler AnchorAttachment;
		event EventHandler Closed;
	}
}
