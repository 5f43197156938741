/*
 * Holds the client's copy of the reserve table. OnSync replaces both fields whenever the server
 * sends one, and the copy is emptied when a run is destroyed. GetMyReserves narrows that copy to
 * the local player's pickups, kept in the server's order, which is the order slot numbers refer
 * to.
 */
using System.Collections.Generic;
using LootVote.Networking;
using RoR2;
using UnityEngine;

namespace LootVote.SoftReserve
{
    // The player list's view of who reserved what, as the server last sent it.
    static class SoftReserveClientState
    {
        public static SoftReserveEntry[] Entries = new SoftReserveEntry[0];
        public static int SlotsPerPlayer;

        public static void Init()
        {
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }

        public static void OnSync(SoftReserveSyncMessage message)
        {
            SlotsPerPlayer = message.SlotsPerPlayer;
            Entries = message.Entries;
        }

        // The pickups we've reserved, for the /sr commands.
        public static List<PickupIndex> GetMyReserves()
        {
            var reserves = new List<PickupIndex>();

            // With no local network user there is nothing to match, so the result is an empty
            // list, not null.
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user)
            {
                return reserves;
            }

            foreach (SoftReserveEntry entry in Entries)
            {
                if (entry.UserNetId != user.netId)
                {
                    continue;
                }

                foreach (int pickupIndex in entry.PickupIndices)
                {
                    reserves.Add(new PickupIndex(pickupIndex));
                }
            }

            return reserves;
        }

        private static void OnRunDestroyed(Run run)
        {
            Entries = new SoftReserveEntry[0];
        }
    }
}
