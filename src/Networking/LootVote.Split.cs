/*
 * Carries a teleporter split between host and clients. The host sends the start with items,
 * candidates and yellows won, then progress after choices, then the end. Each client sends its
 * choice back to the host. Every Serialize writes its fields in a fixed order, and the matching
 * Deserialize must read them in exactly that order. Client-side messages go to SplitClientState;
 * choices reach TeleporterSplitManager only on the server.
 */
using LootVote.Ui;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace LootVote.Networking
{
    // A teleporter batch ready to be split.
    internal class SplitStartMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Carried by every later message of this split, so receivers can tell which split a
        /// message belongs to.
        /// </summary>
        public int SplitId;
        public int[] PickupIndices;
        public VoteCandidate[] Candidates;
        public int[] YellowsWon;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SplitId);
            MessageArrays.Write(writer, PickupIndices, writer.Write);
            // Each candidate writes its own fields after the array's length; Deserialize rebuilds
            // them in that order.
            MessageArrays.Write(writer, Candidates, candidate => candidate.Serialize(writer));
            MessageArrays.Write(writer, YellowsWon, writer.Write);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
            PickupIndices = MessageArrays.Read(reader, reader.ReadInt32);
            Candidates = MessageArrays.Read(reader, () => VoteCandidate.Deserialize(reader));
            YellowsWon = MessageArrays.Read(reader, reader.ReadInt32);
        }

        public void OnReceived()
        {
            SplitClientState.OnSplitStarted(this);
        }
    }

    // A player's take, give or reject, sent to the host.
    internal class SplitChoiceMessage : INetMessage, ISerializableObject
    {
        public int SplitId;
        public NetworkInstanceId VoterNetId;
        public SplitChoice Choice;
        public int TargetIndex;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SplitId);
            writer.Write(VoterNetId);
            // The choice travels as one byte, so SplitChoice values must stay within 0 to 255 to
            // arrive unchanged.
            writer.Write((byte)Choice);
            writer.Write(TargetIndex);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
            VoterNetId = reader.ReadNetworkId();
            Choice = (SplitChoice)reader.ReadByte();
            TargetIndex = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // The message reaches the manager only where a server is running; on a pure client it
            // is dropped.
            if (NetworkServer.active)
            {
                TeleporterSplitManager.ReceiveChoice(SplitId, VoterNetId, Choice, TargetIndex);
            }
        }
    }

    // Everyone's choices so far, and the items as they now are.
    internal class SplitProgressMessage : INetMessage, ISerializableObject
    {
        public int SplitId;
        public SplitChoice[] Choices;
        public int[] Targets;
        public int[] PickupIndices;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SplitId);
            // Written as bytes to match the single-byte cast in SplitChoiceMessage; Deserialize
            // casts each byte back.
            MessageArrays.Write(writer, Choices, choice => writer.Write((byte)choice));
            MessageArrays.Write(writer, Targets, writer.Write);
            MessageArrays.Write(writer, PickupIndices, writer.Write);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
            Choices = MessageArrays.Read(reader, () => (SplitChoice)reader.ReadByte());
            Targets = MessageArrays.Read(reader, reader.ReadInt32);
            PickupIndices = MessageArrays.Read(reader, reader.ReadInt32);
        }

        public void OnReceived()
        {
            SplitClientState.OnSplitProgress(this);
        }
    }

    // The split is over, dealt or cancelled.
    internal class SplitEndedMessage : INetMessage, ISerializableObject
    {
        public int SplitId;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SplitId);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
        }

        public void OnReceived()
        {
            SplitClientState.OnSplitEnded(this);
        }
    }
}
