/*
 * Holds the vote messages and the pieces the split messages share with them. VoteCandidate writes
 * one player, and MessageArrays writes an array as a length followed by its entries. The host
 * sends VoteStartMessage, then a VoteProgressMessage after each change, then VoteEndedMessage, all
 * to VoteClientState. Each client's VoteCastMessage goes to VoteManager, but only on the server.
 * Every Deserialize reads exactly the order its Serialize wrote, so a field added to one side must
 * be added at the same place on the other.
 */
using System;
using LootVote.Ui;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace LootVote.Networking
{
    // One player on a vote or split card, in the order the host fixed.
    internal class VoteCandidate
    {
        public NetworkInstanceId UserNetId;
        public string Name;
        public int BodyIndex;
        public bool IsReserver;

        /// <summary>
        /// Reads in the same order that Serialize writes: net id, name, body index, reserver flag.
        /// </summary>
        public static VoteCandidate Deserialize(NetworkReader reader)
        {
            return new VoteCandidate
            {
                UserNetId = reader.ReadNetworkId(),
                Name = reader.ReadString(),
                BodyIndex = reader.ReadInt32(),
                IsReserver = reader.ReadBoolean(),
            };
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(UserNetId);
            writer.Write(Name);
            writer.Write(BodyIndex);
            writer.Write(IsReserver);
        }
    }

    // Arrays are written as their length and then their entries.
    internal static class MessageArrays
    {
        /// <summary>
        /// The array [3, 5] with writer.Write goes out as 2, 3, 5. A null array cannot be written,
        /// since reading its Length throws, so senders must fill every array, even with an empty
        /// one.
        /// </summary>
        public static void Write<T>(NetworkWriter writer, T[] values, Action<T> writeOne)
        {
            writer.Write(values.Length);
            foreach (T value in values)
            {
                writeOne(value);
            }
        }

        public static T[] Read<T>(NetworkReader reader, Func<T> readOne)
        {
            // The length comes first and fixes the array's size. A negative length makes the array
            // creation throw OverflowException before any entry is read.
            var values = new T[reader.ReadInt32()];
            for (int i = 0; i < values.Length; i++)
            {
                // readOne is called once per slot and must consume exactly what one writeOne call
                // produced, or every later field is read out of place.
                values[i] = readOne();
            }
            return values;
        }
    }

    // A new vote, or a recycled pickup's vote starting again.
    internal class VoteStartMessage : INetMessage, ISerializableObject
    {
        public int VoteId;
        public int PickupIndex;
        public int InitiatorIndex;
        public bool IsReserved;
        public bool NeedsSelfVote;
        public int RecycledFromIndex;
        public int QueuedCount;
        /// <summary>
        /// Travels as a four-byte float and is read back with ReadSingle.
        /// </summary>
        public float DurationSeconds;
        public VoteCandidate[] Candidates;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(VoteId);
            writer.Write(PickupIndex);
            writer.Write(InitiatorIndex);
            writer.Write(IsReserved);
            writer.Write(NeedsSelfVote);
            writer.Write(RecycledFromIndex);
            writer.Write(QueuedCount);
            writer.Write(DurationSeconds);
            // The candidates come last, after all the fixed-size fields.
            MessageArrays.Write(writer, Candidates, candidate => candidate.Serialize(writer));
        }

        public void Deserialize(NetworkReader reader)
        {
            VoteId = reader.ReadInt32();
            PickupIndex = reader.ReadInt32();
            InitiatorIndex = reader.ReadInt32();
            IsReserved = reader.ReadBoolean();
            NeedsSelfVote = reader.ReadBoolean();
            RecycledFromIndex = reader.ReadInt32();
            QueuedCount = reader.ReadInt32();
            DurationSeconds = reader.ReadSingle();
            Candidates = MessageArrays.Read(reader, () => VoteCandidate.Deserialize(reader));
        }

        public void OnReceived()
        {
            VoteClientState.OnVoteStarted(this);
        }
    }

    // A player's vote, skip or decline, sent to the host.
    internal class VoteCastMessage : INetMessage, ISerializableObject
    {
        public int VoteId;
        public NetworkInstanceId VoterNetId;
        public int CandidateIndex;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(VoteId);
            writer.Write(VoterNetId);
            writer.Write(CandidateIndex);
        }

        public void Deserialize(NetworkReader reader)
        {
            VoteId = reader.ReadInt32();
            VoterNetId = reader.ReadNetworkId();
            CandidateIndex = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // Only the host tallies; a copy handled where no server is running is ignored.
            if (NetworkServer.active)
            {
                VoteManager.ReceiveVote(VoteId, VoterNetId, CandidateIndex);
            }
        }
    }

    // The tally so far, sent after every change.
    internal class VoteProgressMessage : INetMessage, ISerializableObject
    {
        public int VoteId;
        public int[] Counts;
        public bool[] Skipped;
        public bool[] Declined;
        public bool[] HasVoted;
        public int[] VotedFor;
        public int VotedCount;
        public int VoterCount;
        public int QueuedCount;

        // -1 when the vote has no timer.
        public float SecondsLeft;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(VoteId);
            MessageArrays.Write(writer, Counts, writer.Write);
            // The bool arrays are written one Boolean per entry, each with its own length prefix,
            // and read back with ReadBoolean in the same order.
            MessageArrays.Write(writer, Skipped, writer.Write);
            MessageArrays.Write(writer, Declined, writer.Write);
            MessageArrays.Write(writer, HasVoted, writer.Write);
            MessageArrays.Write(writer, VotedFor, writer.Write);
            writer.Write(VotedCount);
            writer.Write(VoterCount);
            writer.Write(QueuedCount);
            // Written as a float after the counts, so the -1 for "no timer" arrives unchanged.
            writer.Write(SecondsLeft);
        }

        public void Deserialize(NetworkReader reader)
        {
            VoteId = reader.ReadInt32();
            Counts = MessageArrays.Read(reader, reader.ReadInt32);
            Skipped = MessageArrays.Read(reader, reader.ReadBoolean);
            Declined = MessageArrays.Read(reader, reader.ReadBoolean);
            HasVoted = MessageArrays.Read(reader, reader.ReadBoolean);
            VotedFor = MessageArrays.Read(reader, reader.ReadInt32);
            VotedCount = reader.ReadInt32();
            VoterCount = reader.ReadInt32();
            QueuedCount = reader.ReadInt32();
            SecondsLeft = reader.ReadSingle();
        }

        public void OnReceived()
        {
            VoteClientState.OnVoteProgress(this);
        }
    }

    // The vote is over; WinnerIndex is -1 when nobody got the item.
    internal class VoteEndedMessage : INetMessage, ISerializableObject
    {
        public int VoteId;
        public int WinnerIndex;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(VoteId);
            writer.Write(WinnerIndex);
        }

        public void Deserialize(NetworkReader reader)
        {
            VoteId = reader.ReadInt32();
            WinnerIndex = reader.ReadInt32();
        }

        public void OnReceived()
        {
            VoteClientState.OnVoteEnded(this);
        }
    }
}
