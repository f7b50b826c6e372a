/*
 * Status type for a channel; it declares no members.
 */
namespace DORLERIA.Publications.Data
{
    #region ChannelStatus

    public class ChannelStatus
    {
    }

    #endregion
}
