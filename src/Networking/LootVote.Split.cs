using LootVote.Ui;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace LootVote.Networking
{
    // A teleporter batch ready to be split.
    internal class SplitStartMessage : INetMessage, ISerializableObject
    {
        public int SplitId;
        public int[] PickupIndices;
        public VoteCandidate[] Candidates;
        public int[] YellowsWon;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SplitId);
            MessageArrays.Write(writer, PickupIndices);
            VoteCandidate.WriteAll(writer, Candidates);
            MessageArrays.Write(writer, YellowsWon);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
            PickupIndices = MessageArrays.ReadInts(reader);
            Candidates = VoteCandidate.ReadAll(reader);
            YellowsWon = MessageArrays.ReadInts(reader);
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
            writer.Write(Choices.Length);
            foreach (SplitChoice choice in Choices)
            {
                writer.Write((byte)choice);
            }
            MessageArrays.Write(writer, Targets);
            MessageArrays.Write(writer, PickupIndices);
        }

        public void Deserialize(NetworkReader reader)
        {
            SplitId = reader.ReadInt32();
            Choices = new SplitChoice[reader.ReadInt32()];
            for (int i = 0; i < Choices.Length; i++)
            {
                Choices[i] = (SplitChoice)reader.ReadByte();
            }
            Targets = MessageArrays.ReadInts(reader);
            PickupIndices = MessageArrays.ReadInts(reader);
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
