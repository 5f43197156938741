/*
 * Wire formats for the soft-reserve messages. A client sends a request to the server, the server
 * answers only the sender with feedback text, and it sends every client the full reserve table.
 * Each message writes its fields in a fixed order and reads them back in that same order, so any
 * change on one side must be matched on the other. SoftReserveEntry is not a message itself: the
 * sync message writes a count and then each entry in turn.
 */
using System;
using LootVote.SoftReserve;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace LootVote.Networking
{
    /// <summary>
    /// One player's row of the reserve table. Pickups travel as raw int values, and whoever reads
    /// them turns them back into a PickupIndex.
    /// </summary>
    internal class SoftReserveEntry
    {
        public NetworkInstanceId UserNetId;
        public string Name;
        public int[] PickupIndices;

        /// <summary>
        /// Reads the net id, then the name, then a length-prefixed list. The length sizes the array
        /// before the loop fills it, so two reserves arrive as 2 followed by two ints.
        /// </summary>
        public static SoftReserveEntry Deserialize(NetworkReader reader)
        {
            var entry = new SoftReserveEntry
            {
                UserNetId = reader.ReadNetworkId(),
                Name = reader.ReadString(),
                PickupIndices = new int[reader.ReadInt32()],
            };
            for (int i = 0; i < entry.PickupIndices.Length; i++)
            {
                entry.PickupIndices[i] = reader.ReadInt32();
            }
            return entry;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(UserNetId);
            writer.Write(Name);
            // The length goes first so Deserialize can size its array. An empty list writes only a
            // zero.
            writer.Write(PickupIndices.Length);
            foreach (int pickupIndex in PickupIndices)
            {
                writer.Write(pickupIndex);
            }
        }
    }

    // Everyone's reserves, as the server holds them.
    internal class SoftReserveSyncMessage : INetMessage, ISerializableObject
    {
        public SoftReserveEntry[] Entries;

        // The host's slot count, not the local setting.
        public int SlotsPerPlayer;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(SlotsPerPlayer);
            writer.Write(Entries.Length);
            foreach (SoftReserveEntry entry in Entries)
            {
                entry.Serialize(writer);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            // The slot count comes before the entries, matching the order Serialize writes.
            SlotsPerPlayer = reader.ReadInt32();
            Entries = new SoftReserveEntry[reader.ReadInt32()];
            for (int i = 0; i < Entries.Length; i++)
            {
                Entries[i] = SoftReserveEntry.Deserialize(reader);
            }
        }

        public void OnReceived()
        {
            // Runs on the receiving client and replaces its whole copy of the table.
            SoftReserveClientState.OnSync(this);
        }
    }

    internal class SoftReserveRequestMessage : INetMessage, ISerializableObject
    {
        public NetworkInstanceId UserNetId;
        public SoftReserveAction Action;
        public int PickupIndex;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(UserNetId);
            // The action travels as one byte and is cast back on arrival, so its values must fit
            // in a byte.
            writer.Write((byte)Action);
            writer.Write(PickupIndex);
        }

        public void Deserialize(NetworkReader reader)
        {
            UserNetId = reader.ReadNetworkId();
            Action = (SoftReserveAction)reader.ReadByte();
            PickupIndex = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // Only the server holds the reserve lists, so a request arriving anywhere else is
            // ignored.
            if (NetworkServer.active)
            {
                SoftReserveManager.HandleRequest(UserNetId, Action, PickupIndex);
            }
        }
    }

    // The server's reply to a request, shown only to the one who made it.
    internal class SoftReserveFeedbackMessage : INetMessage, ISerializableObject
    {
        public string Text;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(Text);
        }

        public void Deserialize(NetworkReader reader)
        {
            Text = reader.ReadString();
        }

        public void OnReceived()
        {
            // The text arrives already styled by the server and is added to this client's chat
            // unchanged.
            Chat.AddMessage(Text);
        }
    }
}
