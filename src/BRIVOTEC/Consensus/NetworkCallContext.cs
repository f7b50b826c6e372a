/*
 * Implements the function-call context as a plain set of settable properties, with no logic or
 * checks.
 */
using DORLERIA.Streams.Abstract;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using DRATAVEL.Network.Abstract;
using Common;
using DRATAVEL.Data;


namespace BRIVOTEC.Consensus
{
  /// <summary>
  /// Every property stays null until a caller assigns it; the object only carries these values.
  /// </summary>
  internal class NetworkCallContext : DRATAVEL.Network.Abstract.IFunctionCallContext
  {
    public DRATAVEL.IDRATAVELDA DA { get; set; }
    public DORLERIA.Streams.Abstract.ILocalStreamRepository LSR { get; set; }

    public DRATAVEL.Security.IAuthorizationTicket Ticket { get; set; }

    public DRATAVEL.Network.INotificationManager Notifications { get; set; }

    public object HC { get; set; }

    public DRATAVEL.Network.Abstract.IWebDispatcher Dispatcher { get; set; }
  }
}
