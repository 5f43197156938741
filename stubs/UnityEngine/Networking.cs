// Stand-in for Unity's old networking (UnityEngine.Networking): the server flag, network ids, a
// real binary writer and reader, connections and network behaviours. Nothing goes over a wire:
// this process is the host.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
	public static class NetworkServer
	{
		// True while this process hosts a game.
		public static bool active { get; set; }
	}

	public struct NetworkInstanceId
	{
		public NetworkInstanceId(uint value)
		{
			Value = value;
		}

		public uint Value { get; }

		public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
		public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;

		public override bool Equals(object obj) => obj is NetworkInstanceId other && other.Value == Value;
		public override int GetHashCode() => (int)Value;
		public override string ToString() => Value.ToString();
	}

	public class NetworkConnection
	{
		public int connectionId;

		// The stand-in's own: the player at the other end, for printing what is sent to them.
		public string playerName;

		// Connection 0 is the host's own client.
		public bool isLocal => connectionId == 0;
	}

	public class NetworkBehaviour : MonoBehaviour
	{
		public NetworkInstanceId netId { get; set; }
		public bool isLocalPlayer { get; set; }
		public NetworkConnection connectionToClient { get; set; }
	}

	public class NetworkWriter
	{
		readonly MemoryStream _stream = new MemoryStream();
		readonly BinaryWriter _writer;

		public NetworkWriter()
		{
			_writer = new BinaryWriter(_stream, Encoding.UTF8);
		}

		public void Write(int value) => _writer.Write(value);
		public void Write(byte value) => _writer.Write(value);
		public void Write(bool value) => _writer.Write(value);
		public void Write(float value) => _writer.Write(value);
		public void Write(string value) => _writer.Write(value ?? "");
		public void Write(NetworkInstanceId value) => _writer.Write(value.Value);

		public byte[] ToArray()
		{
			_writer.Flush();
			return _stream.ToArray();
		}
	}

	public class NetworkReader
	{
		readonly BinaryReader _reader;

		public NetworkReader(byte[] buffer)
		{
			_reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8);
		}

		public int ReadInt32() => _reader.ReadInt32();
		public byte ReadByte() => _reader.ReadByte();
		public bool ReadBoolean() => _reader.ReadBoolean();
		public float ReadSingle() => _reader.ReadSingle();
		public string ReadString() => _reader.ReadString();
		public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(_reader.ReadUInt32());
	}
}
