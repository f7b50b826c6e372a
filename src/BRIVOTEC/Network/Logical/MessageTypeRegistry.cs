/*
 * Process-wide map from message TypeID to the serializer type that handles it, shared through
 * Instance and guarded by a lock. Four built-in message types are registered with
 * NetworkMessageSerializer when the instance is created.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Serialization;
using Common;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Logical
{
	public class MessageTypeRegistry
	{
		public static MessageTypeRegistry Instance { get; } = new MessageTypeRegistry();

		private readonly Dictionary<ushort, Type>	_typeidmap = new Dictionary<ushort, Type>();

		private MessageTypeRegistry()
		{
			// Register required types.
			Register(typeof(NetworkStatusMessage), typeof(NetworkMessageSerializer));
			Register(typeof(TransmissionStatusMessage), typeof(NetworkMessageSerializer));
			Register(typeof(AuthenticationMessage), typeof(NetworkMessageSerializer));
			Register(typeof(ServiceStatusMessage), typeof(NetworkMessageSerializer));
		}

		public void Register(Type messagetype, Type serializertype)
		{
			// Resolves the ID through MessageClass, which throws NotSupportedException when the
			// type lacks a ushort TypeID.
			Register(MessageClass.GetMessageType(messagetype).TypeID, serializertype);
		}

		public void Register(ushort typeid, Type serializertype)
		{
			lock (_typeidmap)
			{
				// The first registration for an ID wins; later ones for the same ID are silently
				// ignored.
				if (!_typeidmap.ContainsKey(typeid))
				{
					_typeidmap.Add(typeid, serializertype);
				}
			}
		}

		public Type Lookup(ushort typeid)
		{
			Type? result;
			lock (_typeidmap)
			{
				// Leaves result null for an unknown ID.
				_typeidmap.TryGetValue(typeid, out result);
			}
			return result;
		}
	}
}
