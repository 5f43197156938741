/*
 * Keeps each player's reserve list on the server and applies the add, remove and clear requests
 * that clients send. A request is checked against the host's slot count and the list is changed.
 * The result is announced to everyone or explained only to the sender, and after any change the
 * whole table is sent to all clients. The table is also resent when a run starts, when a network
 * user appears and when a stage begins, so every client ends up with the server's copy.
 * IsReservedBy and ConnectedReservers answer whether a pickup is reserved, for one player or
 * across connected players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace LootVote.SoftReserve
{
    // Server side of /sr. A reserved item goes to a vote, not to the player, and wins ties.
    static class SoftReserveManager
    {
        // Keyed by user id, cleared when a run starts.
        private static readonly Dictionary<NetworkUserId, List<PickupIndex>> _reserves = new Dictionary<NetworkUserId, List<PickupIndex>>();

        /// <summary>
        /// Read from config on every use, so a changed setting applies to the next check instead of
        /// being fixed for the run.
        /// </summary>
        private static int _slotsPerPlayer => LootVoteConfig.SoftReserveSlots.Value;

        public static void Init()
        {
            Run.onRunStartGlobal += OnRunStart;
            NetworkUser.onNetworkUserDiscovered += OnNetworkUserDiscovered;
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        // Whether this player has the item among their reserves.
        public static bool IsReservedBy(NetworkUser user, PickupIndex pickupIndex)
        {
            // With zero slots nothing counts as reserved, even pickups still held in lists from
            // before the setting changed.
            return _slotsPerPlayer > 0
                && _reserves.TryGetValue(user.id, out List<PickupIndex> list)
                && list.Contains(pickupIndex);
        }

        // Whether any connected player reserved it.
        public static bool IsReservedByConnectedPlayer(PickupIndex pickupIndex)
        {
            return ConnectedReservers(pickupIndex).Count > 0;
        }

        // The connected players who reserved it.
        public static List<NetworkUser> ConnectedReservers(PickupIndex pickupIndex)
        {
            var reservers = new List<NetworkUser>();
            foreach (NetworkUser user in Players.Connected())
            {
                if (IsReservedBy(user, pickupIndex))
                {
                    reservers.Add(user);
                }
            }
            return reservers;
        }

        public static void HandleRequest(NetworkInstanceId userNetId, SoftReserveAction action, int pickupIndexValue)
        {
            // Requests from an unknown net id, or made outside a run, are dropped without a reply.
            NetworkUser user = FindUser(userNetId);
            if (!user || !Run.instance)
            {
                return;
            }

            if (_slotsPerPlayer <= 0)
            {
                Reply(user, "Soft reserves are turned off by the host.");
                return;
            }

            // A player's list is created on their first request and stays afterwards, even when
            // empty, so they appear in later syncs.
            if (!_reserves.TryGetValue(user.id, out List<PickupIndex> list))
            {
                list = new List<PickupIndex>();
                _reserves[user.id] = list;
            }

            // The raw value from the message is rebuilt here. Add checks it against the catalog;
            // Remove checks it only against the list.
            var pickupIndex = new PickupIndex(pickupIndexValue);
            bool changed;
            switch (action)
            {
                case SoftReserveAction.Add:
                    changed = Add(user, list, pickupIndex);
                    break;
                case SoftReserveAction.Remove:
                    changed = Remove(user, list, pickupIndex);
                    break;
                case SoftReserveAction.Clear:
                    changed = Clear(user, list);
                    break;
                // An action value outside the known ones changes nothing and sends no reply.
                default:
                    changed = false;
                    break;
            }

            // Failed requests have already replied to the sender and send no sync.
            if (changed)
            {
                BroadcastSync();
            }
        }

        // A new run starts with no reserves.
        private static void OnRunStart(Run run)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // Clients get the empty table, so their copies drop any reserves from a previous run.
            _reserves.Clear();
            BroadcastSync();
        }

        private static void OnNetworkUserDiscovered(NetworkUser networkUser)
        {
            // Sent only during a run, so a player who connects mid-run receives the current table.
            if (NetworkServer.active && Run.instance)
            {
                BroadcastSync();
            }
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // There is no server check here because BroadcastSync returns early off the server.
            BroadcastSync();
        }

        private static NetworkUser FindUser(NetworkInstanceId userNetId)
        {
            // Finds the sender by scanning every network user and skipping destroyed ones. Returns
            // null when no user has that net id.
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user && user.netId == userNetId)
                {
                    return user;
                }
            }
            return null;
        }

        private static bool Add(NetworkUser user, List<PickupIndex> list, PickupIndex pickupIndex)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
            // Rejects indices the catalog doesn't know, and pickups that are neither an item nor
            // equipment.
            if (pickupDef == null || (pickupDef.itemIndex == ItemIndex.None && pickupDef.equipmentIndex == EquipmentIndex.None))
            {
                Reply(user, "That item can't be reserved.");
                return false;
            }

            if (list.Contains(pickupIndex))
            {
                Reply(user, $"You've already reserved {VoteManager.ColoredPickupName(pickupIndex)}.");
                return false;
            }
            // With 3 slots, a fourth add is refused until one is removed.
            if (list.Count >= _slotsPerPlayer)
            {
                Reply(user, $"All {_slotsPerPlayer} of your reserve slots are used. " +
                    "Use /sr remove first.");
                return false;
            }

            list.Add(pickupIndex);
            // The doubled braces come out of interpolation as {0} and {1}, which the broadcast
            // fills with the player's name and the pickup name, ending in a count such as "(2/3)".
            Announce($"{{0}} soft-reserved {{1}} ({list.Count}/{_slotsPerPlayer}).", user, pickupIndex);
            return true;
        }

        private static bool Remove(NetworkUser user, List<PickupIndex> list, PickupIndex pickupIndex)
        {
            if (!list.Remove(pickupIndex))
            {
                Reply(user, $"You haven't reserved {VoteManager.ColoredPickupName(pickupIndex)}.");
                return false;
            }

            Announce("{0} removed their reserve on {1}.", user, pickupIndex);
            return true;
        }

        private static bool Clear(NetworkUser user, List<PickupIndex> list)
        {
            if (list.Count == 0)
            {
                Reply(user, "You have no soft reserves.");
                return false;
            }

            list.Clear();
            // Clear builds its own message because it names no pickup, so Announce's two
            // parameters don't fit.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<style=cEvent>{0} cleared their soft reserves.</style>",
                paramTokens = new[] { Util.EscapeRichTextForTextMeshPro(user.userName) },
            });
            return true;
        }

        private static void Announce(string format, NetworkUser user, PickupIndex pickupIndex)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<style=cEvent>{format}</style>",
                paramTokens = new[]
                {
                    Util.EscapeRichTextForTextMeshPro(user.userName),
                    VoteManager.ColoredPickupName(pickupIndex),
                },
            });
        }

        private static void Reply(NetworkUser user, string text)
        {
            text = $"<style=cEvent>{text}</style>";
            // The host's own player gets the text directly in local chat. Everyone else gets it
            // through a message sent only on their connection.
            if (user.isLocalPlayer)
            {
                Chat.AddMessage(text);
                return;
            }
            new SoftReserveFeedbackMessage { Text = text }.Send(user.connectionToClient);
        }

        private static void BroadcastSync()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            var entries = new List<SoftReserveEntry>();
            // Every known user with a list gets an entry, even when the list is empty. Users who
            // never made a request are left out.
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !_reserves.TryGetValue(user.id, out List<PickupIndex> list))
                {
                    continue;
                }

                var pickupIndices = new int[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    pickupIndices[i] = list[i].value;
                }

                entries.Add(new SoftReserveEntry
                {
                    UserNetId = user.netId,
                    Name = user.userName,
                    PickupIndices = pickupIndices,
                });
            }

            new SoftReserveSyncMessage
            {
                // The host's current slot count goes out with the table, and /sr list shows it as
                // the limit.
                SlotsPerPlayer = _slotsPerPlayer,
                Entries = entries.ToArray(),
            }.Send(NetworkDestination.Clients);
        }
    }
}
