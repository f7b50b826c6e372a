/*
 * Maps a MessageResult into the MessageHeader shown in chat. It copies identity and routing
 * fields, formats the time and content key, then derives recipient contacts, menu actions and
 * indicator resources from the filled header. GetIndicators reads MessageDisposition and
 * MessageIntent as strings from the header, not from the argument, so both must be set before it
 * runs.
 */
namespace Applications.Chat.Converters;

using System.Collections.Generic;
using System.Linq;

using Common;

using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using Applications.Chat.Data;




public static class MessageConverter
{

	public static MessageHeader ConvertMessage(MessageResult argument)
	{
		
			var result = new MessageHeader
			{
				DisplayName = argument.DisplayName,
				Sender = argument.SignerUserName,
				RecipientSList = argument.Recipient,

				PublicationTime = argument.PublicationTime.ToString("O"),

				PublicationIdentifier = argument.PublicationIdentifier,
				MessageIntent = argument.MessageIntent,

				CollectionURI = argument.CollectionURI,

                CollectionTemplate = argument.CollectionTemplate,

				WorkspaceURI = "~/" + argument.ContentKey.ToBase32(),

				MessageDisposition = argument.Disposition.ToString(),
				ContentKey20 = DigestFormatter.To20String(argument.ContentKey),
                PublicationContentKey = argument.ContentKey.ToBase32(),
				
				ConversationRoot = argument.ConversationRoot,
                InResponseTo = argument.InResponseTo,


                
				IconRID = "{CHAT.R.Message.Icon}",
            };

            // Built from the semicolon-separated recipient string; it is null when that string is
            // null or contains no names.
            result.Recipients = ParticipantConverter.GetParticipantsFromSeparatedList(result.RecipientSList);


            var itemMenu = new Applications.Chat.Data.ChatItemMenuFlags
            {
                ismessage = true,
				ismessagereceived = (argument.Disposition== MessageDisposition.Received),
                ismessagesent= (argument.Disposition == MessageDisposition.Sent),
                ischild=true,
                issharinginvitation = (null != result) && ( "SharingInvitation"==result.MessageIntent),
                iscointransfer = (null != result) && ("CoinTransfer" == result.MessageIntent),
                
            };
            
            // The menu flags select which actions ChatMenuFactory offers; ToList fixes them at
            // conversion time.
            result.Actions = ChatMenuFactory.GetActions(itemMenu).ToList();


            // ToList runs the lazy iterator now, so the indicators reflect the header exactly as
            // it was filled above.
            result.Indicators=  GetIndicators(result,argument.Disposition).ToList();

        return result;

	}




    /// <summary>
    /// Yields at most two resource ids: one for a Sent or Received disposition, then one for a
    /// SharingInvitation or CoinTransfer intent. For example, a sent coin transfer yields the Sent
    /// indicator, then the CoinTransfer indicator; other values add nothing.
    /// </summary>
    private static IEnumerable<string> GetIndicators(MessageHeader result, MessageDisposition disposition)
    {
        switch (result.MessageDisposition)
        {
            case "Sent":
                yield return "{CHAT.R.Message.Indicator.Sent}";

                break;

                case "Received":
                yield return "{CHAT.R.Message.Indicator.Received}";
                break;
        }
        
        switch (result.MessageIntent)
        {
            case "SharingInvitation":
                yield return "{CHAT.R.Message.Indicator.SharingInvitation}";

                break;

            case "CoinTransfer":
                yield return "{CHAT.R.Message.Indicator.CoinTransfer}";
                break;
        }
}

}
