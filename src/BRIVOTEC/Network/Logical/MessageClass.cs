/*
 * Extension helpers that read a message class's public static ushort TypeID by reflection and
 * decide whether a message should be answered with a transmission status.
 */
using BRIVOTEC.Network.Logical.Data;
using System;
using System.Reflection;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Network.Logical
{
	public static class MessageClass
	{
		public static bool ShouldTransmissionStatusBeSent(this Message message)
		{
			// Subclasses of TransmissionStatusMessage also return false, so status messages never
			// trigger further status messages.
			return (!(message is TransmissionStatusMessage));
		}

		public static MessageType GetMessageType(this Message message) => GetMessageType(message.GetType());

		public static MessageType GetMessageType(Type messagetype)
		{
			MessageType result;
			FieldInfo? field = messagetype.GetField("TypeID", BindingFlags.Public | BindingFlags.Static);
			object? value;
			// The field's value must be a boxed ushort; a field of any other type, or a property
			// named TypeID, leads to NotSupportedException.
			if (field != null && (value = field.GetValue(null)) is ushort typeid)
			{
				result = new MessageType { TypeID = typeid };
			}
			else
			{
				throw new NotSupportedException("E3966-06: message class [" + messagetype.Name + "] does not have [TypeID].");
			}
			return result;
		}
	}
}
