// Stand-in for R2API's networking: message types are registered by type, and Send refuses one
// that never was. A sent message is written with Serialize and read back into a new instance with
// Deserialize, then OnReceived runs where it lands. This process is the host, so a message for
// the server or for every client lands here; one for another player's client is printed instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Utils
{
	public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

	public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
	public class NetworkCompatibility : Attribute
	{
		public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
		{
			CompatibilityLevel = compatibility;
			VersionStrictness = versionStrictness;
		}

		public CompatibilityLevel CompatibilityLevel { get; }
		public VersionStrictness VersionStrictness { get; }
	}
}

namespace R2API.Networking
{
	public enum NetworkDestination
	{
		Clients = 1,
		Server = 2
	}

	public static class NetworkingAPI
	{
		static readonly HashSet<Type> _messageTypes = new HashSet<Type>();

		public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => _messageTypes.Add(typeof(TMessage));

		// Writes the message out and reads it back as its receiver would.
		internal static INetMessage Transmit(INetMessage message)
		{
			Type type = message.GetType();
			if (!_messageTypes.Contains(type))
			{
				throw new InvalidOperationException($"{type.Name} is not a registered message type");
			}
			var writer = new NetworkWriter();
			message.Serialize(writer);
			var received = (INetMessage)Activator.CreateInstance(type, true);
			received.Deserialize(new NetworkReader(writer.ToArray()));
			return received;
		}
	}
}

namespace R2API.Networking.Interfaces
{
	public interface ISerializableObject
	{
		void Serialize(NetworkWriter writer);
		void Deserialize(NetworkReader reader);
	}

	public interface INetMessage : ISerializableObject
	{
		void OnReceived();
	}

	public static class NetMessageExtensions
	{
		public static void Send(this INetMessage message, NetworkDestination destination)
		{
			NetworkingAPI.Transmit(message).OnReceived();
		}

		public static void Send(this INetMessage message, NetworkConnection target)
		{
			INetMessage received = NetworkingAPI.Transmit(message);
			if (target.isLocal)
			{
				received.OnReceived();
				return;
			}
			IEnumerable<string> fields = received.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
				.Select(field => $"{field.Name}={field.GetValue(received)}");
			Console.WriteLine($"[to {target.playerName}] {received.GetType().Name} {string.Join(" ", fields)}");
		}
	}
}
