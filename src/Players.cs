/*
 * Finds the players whose character masters are connected, turns a network user into the
 * VoteCandidate record that votes use, and works out a player's body index even while they have no
 * live body.
 */
using System.Collections.Generic;
using LootVote.Networking;
using RoR2;

namespace LootVote
{
    /// <summary>Looks up the connected players.</summary>
    internal static class Players
    {
        /// <summary>
        /// Builds a fresh list from PlayerCharacterMasterController.instances on every call, so
        /// callers may keep or change the result.
        /// </summary>
        public static List<NetworkUser> Connected()
        {
            var connectedUsers = new List<NetworkUser>();
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                if (IsConnected(player))
                {
                    connectedUsers.Add(player.networkUser);
                }
            }
            return connectedUsers;
        }

        public static int ConnectedCount()
        {
            // Allocates and fills a new list each time, just to count it.
            return Connected().Count;
        }

        public static bool IsConnected(NetworkUser user)
        {
            // Goes from the user through its master to the master's controller, so a user without
            // a master is never counted as connected.
            return user && user.master && IsConnected(user.master.playerCharacterMasterController);
        }

        /// <summary>
        /// Prefers the live body's index; while the player has no body it falls back to the
        /// master's body prefab, and it returns BodyIndex.None when neither exists.
        /// </summary>
        public static BodyIndex BodyIndexOf(NetworkUser user)
        {
            var master = user.master;
            var body = master ? master.GetBody() : null;
            if (body)
            {
                return body.bodyIndex;
            }
            return master && master.bodyPrefab ? BodyCatalog.FindBodyIndex(master.bodyPrefab) : BodyIndex.None;
        }

        /// <summary>
        /// BodyIndex is stored as an int cast of BodyIndexOf, so BodyIndex.None is carried as its
        /// integer value.
        /// </summary>
        public static VoteCandidate ToCandidate(NetworkUser user, bool isReserver)
        {
            return new VoteCandidate
            {
                UserNetId = user.netId,
                Name = user.userName,
                BodyIndex = (int)BodyIndexOf(user),
                IsReserver = isReserver
            };
        }

        private static bool IsConnected(PlayerCharacterMasterController player)
        {
            // A body-less master (waiting to respawn) still counts as connected.
            return player && player.isConnected && player.networkUser;
        }
    }
}
