// Stand-in for Photon's client core (namespace ExitGames.Client.Photon): the enums the chat uses and
// custom type registration. A registered type's pair of methods is kept, and chat messages of that
// type go through Serialize then Deserialize on their way, as over the wire.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public enum DebugLevel : byte { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }

	public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }

	public delegate byte[] SerializeMethod(object customObject);

	public delegate object DeserializeMethod(byte[] serializedCustomObject);

	public class PhotonPeer
	{
		class CustomType
		{
			public byte Code;
			public SerializeMethod Serialize;
			public DeserializeMethod Deserialize;
		}

		// A registered object as it travels: its type code and its bytes.
		class Wire
		{
			public byte Code;
			public byte[] Bytes;
		}

		static readonly Dictionary<Type, CustomType> customTypes = new Dictionary<Type, CustomType>();

		// Like Photon, a type or a code can be registered only once.
		public static bool RegisterType(Type customType, byte code, SerializeMethod serializeMethod, DeserializeMethod constructor)
		{
			foreach (KeyValuePair<Type, CustomType> t in customTypes)
				if (t.Key == customType || t.Value.Code == code)
					return false;
			customTypes[customType] = new CustomType { Code = code, Serialize = serializeMethod, Deserialize = constructor };
			return true;
		}

		internal static object ToWire(object message)
		{
			CustomType t;
			if (message != null && customTypes.TryGetValue(message.GetType(), out t))
				return new Wire { Code = t.Code, Bytes = t.Serialize(message) };
			return message;
		}

		internal static object FromWire(object message)
		{
			Wire w = message as Wire;
			if (w == null)
				return message;
			foreach (CustomType t in customTypes.Values)
				if (t.Code == w.Code)
					return t.Deserialize(w.Bytes);
			return w.Bytes;
		}
	}
}
