/*
 * Catches chat input that starts with /sr, empties the input so it never goes out as chat, and
 * turns it into reserve requests for the server. A command is split into a verb and the rest, and
 * any verb it doesn't recognize is read as an item name. Item text is matched by normalizing the
 * query and every candidate name to lowercase letters, digits and single spaces. Exact, prefix and
 * substring matches are then tried in turn. Requests carry only an action and a pickup index. The
 * server decides the outcome and answers in chat, so nothing here changes local reserve state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;

namespace LootVote.SoftReserve
{
    // Handles /sr typed in chat.
    static class SoftReserveCommands
    {
        private const string _command = "/sr";
        private const int _maxSuggestions = 5;

        // Rich text counts for nothing when we're matching a name someone typed.
        private static readonly Regex _richTextTags = new Regex(@"<.*?>", RegexOptions.Compiled);

        public static void Init()
        {
            // Hooks the chat box's submit so /sr is seen before the text leaves the client.
            On.RoR2.UI.ChatBox.SubmitChat += OnSubmitChat;
        }

        private static void OnSubmitChat(On.RoR2.UI.ChatBox.orig_SubmitChat orig, ChatBox self)
        {
            // A null input text becomes empty, so the checks below never see null.
            string text = self.inputField.text?.Trim() ?? "";
            if (IsSoftReserveCommand(text))
            {
                // Never sent as a message.
                self.inputField.text = "";
                // A failure in the command is logged, not thrown, so the original submit below
                // still runs.
                try
                {
                    HandleCommand(text.Substring(_command.Length).Trim());
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
            // For /sr, the original runs with the input field already emptied.
            orig(self);
        }

        // /srsomething isn't us. Other plugins can have commands like it.
        private static bool IsSoftReserveCommand(string text)
        {
            // "/sr" and "/SR list" match. "/srlist" does not, because the character after the
            // prefix must be a space.
            return text.StartsWith(_command, StringComparison.OrdinalIgnoreCase)
                && (text.Length == _command.Length || text[_command.Length] == ' ');
        }

        private static void HandleCommand(string args)
        {
            if (!Run.instance)
            {
                Say("Soft reserves can only be made during a run.");
                return;
            }

            // "remove 2" gives verb "remove" and rest "2". "list" alone gives an empty rest.
            int space = args.IndexOf(' ');
            string verb = (space < 0 ? args : args.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : args.Substring(space + 1).Trim();

            switch (verb)
            {
                case "":
                case "help":
                    ShowHelp();
                    break;
                case "list":
                    ShowList();
                    break;
                case "clear":
                    SendRequest(SoftReserveAction.Clear, PickupIndex.none);
                    break;
                case "remove":
                    Remove(rest);
                    break;
                default:
                    // Any other verb is the start of an item name, so the whole argument string is
                    // matched, not just the rest. "/sr soldier's syringe" searches for "soldier's
                    // syringe".
                    Add(args);
                    break;
            }
        }

        private static void ShowHelp()
        {
            Say("/sr <item> reserves an item: it is always voted on, and you win ties.");
            Say("/sr list  ·  /sr remove <item or slot #>  ·  /sr clear");
        }

        private static void ShowList()
        {
            bool anyReserves = false;
            foreach (SoftReserveEntry entry in SoftReserveClientState.Entries)
            {
                // Players with empty lists are left out of the listing.
                if (entry.PickupIndices.Length == 0)
                {
                    continue;
                }
                anyReserves = true;

                var items = new List<string>();
                for (int i = 0; i < entry.PickupIndices.Length; i++)
                {
                    var pickupIndex = new PickupIndex(entry.PickupIndices[i]);
                    // Slots are numbered from 1, the same numbers /sr remove accepts.
                    items.Add($"{i + 1}. {VoteManager.ColoredPickupName(pickupIndex)}");
                }

                // The name is escaped so tags in a player name show as text, not formatting. The
                // count shows used slots against the host's slot count.
                Say($"{Util.EscapeRichTextForTextMeshPro(entry.Name)} " +
                    $"({entry.PickupIndices.Length}/{SoftReserveClientState.SlotsPerPlayer}): " +
                    string.Join(", ", items));
            }

            if (!anyReserves)
            {
                Say("Nobody has soft-reserved anything yet.");
            }
        }

        private static void Add(string query)
        {
            if (TryResolve(query, AllReservablePickups(), out PickupIndex pickupIndex))
            {
                SendRequest(SoftReserveAction.Add, pickupIndex);
            }
        }

        private static void Remove(string query)
        {
            // The list comes from the last sync, so slot numbers match what /sr list showed.
            List<PickupIndex> reserves = SoftReserveClientState.GetMyReserves();

            if (query.Length == 0)
            {
                Say("Usage: /sr remove <item or slot #>");
                return;
            }
            if (reserves.Count == 0)
            {
                Say("You have no soft reserves.");
                return;
            }

            // A number is read as a slot. With three reserves, "2" removes the second entry and
            // "4" is rejected.
            if (int.TryParse(query, out int slot))
            {
                if (slot < 1 || slot > reserves.Count)
                {
                    Say($"Pick a slot from 1 to {reserves.Count}.");
                    return;
                }
                SendRequest(SoftReserveAction.Remove, reserves[slot - 1]);
                return;
            }

            // Only what's reserved can be removed, so match against that.
            var named = reserves.Select(ToNamedPickup).ToList();
            if (TryResolve(query, named, out PickupIndex pickupIndex))
            {
                SendRequest(SoftReserveAction.Remove, pickupIndex);
            }
        }

        private static void SendRequest(SoftReserveAction action, PickupIndex pickupIndex)
        {
            // Without a local network user, no request is sent and nothing is said.
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user)
            {
                return;
            }

            // Only the raw pickup value travels; the server rebuilds the PickupIndex from it.
            new SoftReserveRequestMessage
            {
                UserNetId = user.netId,
                Action = action,
                PickupIndex = pickupIndex.value,
            }.Send(NetworkDestination.Server);
        }

        // Letters, digits and single spaces, for either side to compare.
        private static string Normalize(string text)
        {
            // Tags are stripped before the character scan, so "<color=red>Bison</color>" compares
            // as "bison".
            text = _richTextTags.Replace(text, "");

            var builder = new StringBuilder(text.Length);
            bool pendingSpace = false;
            // Punctuation is dropped without adding a space, so "Soldier's  Syringe!" becomes
            // "soldiers syringe".
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (pendingSpace)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(char.ToLowerInvariant(c));
                    pendingSpace = false;
                }
                else if (char.IsWhiteSpace(c))
                {
                    // Whitespace only marks a pending space, which is written before the next
                    // letter or digit. Runs of spaces therefore collapse to one, and trailing
                    // spaces are dropped. Leading whitespace sets nothing because the builder is
                    // still empty.
                    pendingSpace = builder.Length > 0;
                }
            }
            return builder.ToString();
        }

        private static void Say(string text)
        {
            // These lines go only to the local chat, in the event style.
            Chat.AddMessage($"<style=cEvent>{text}</style>");
        }

        /// <summary>
        /// Pairs a pickup with its normalized display name, so each name is normalized once per
        /// lookup.
        /// </summary>
        private class NamedPickup
        {
            public PickupIndex PickupIndex;
            public string NormalizedName;
        }

        /// <summary>
        /// Builds the list of every item and equipment a player may name. It is rebuilt on every
        /// call.
        /// </summary>
        private static List<NamedPickup> AllReservablePickups()
        {
            var pickups = new List<NamedPickup>();

            foreach (ItemIndex itemIndex in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(itemIndex);
                // Items that are hidden, have no tier or have no name token are left out.
                if (def && !def.hidden && def.tier != ItemTier.NoTier && !string.IsNullOrEmpty(def.nameToken))
                {
                    pickups.Add(ToNamedPickup(PickupCatalog.FindPickupIndex(itemIndex)));
                }
            }

            foreach (EquipmentIndex equipmentIndex in EquipmentCatalog.equipmentList)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
                // Equipment that can't drop is left out.
                if (def && def.canDrop && !string.IsNullOrEmpty(def.nameToken))
                {
                    pickups.Add(ToNamedPickup(PickupCatalog.FindPickupIndex(equipmentIndex)));
                }
            }

            // Drops entries whose pickup index isn't valid or whose name normalizes to nothing.
            return pickups.FindAll(p => p.PickupIndex.isValid && p.NormalizedName.Length > 0);
        }

        private static NamedPickup ToNamedPickup(PickupIndex pickupIndex)
        {
            return new NamedPickup
            {
                PickupIndex = pickupIndex,
                NormalizedName = Normalize(VoteManager.PickupName(pickupIndex)),
            };
        }

        // Exact name first, then starts with the query, then anything that contains it.
        // When that still isn't one item, list a few options instead of guessing.
        private static bool TryResolve(string query, List<NamedPickup> pickups, out PickupIndex pickupIndex)
        {
            // Set first, so every false return leaves the out value as none.
            pickupIndex = PickupIndex.none;
            string normalizedQuery = Normalize(query);
            // A query made only of symbols or tags normalizes to empty and shows help instead.
            if (normalizedQuery.Length == 0)
            {
                ShowHelp();
                return false;
            }

            var matches = pickups.FindAll(p => p.NormalizedName == normalizedQuery);
            if (matches.Count == 0)
            {
                // Each wider test runs only when the stricter ones found nothing, so an exact name
                // wins even when it is also the start of other names.
                matches = pickups.FindAll(p => p.NormalizedName.StartsWith(normalizedQuery));
            }
            if (matches.Count == 0)
            {
                matches = pickups.FindAll(p => p.NormalizedName.Contains(normalizedQuery));
            }

            // Pickups that share a name are offered once.
            matches = matches
                .GroupBy(p => p.NormalizedName)
                .Select(g => g.First())
                .ToList();

            // All three passes came up empty, so nothing is sent.
            if (matches.Count == 0)
            {
                Say($"No item called \"{Util.EscapeRichTextForTextMeshPro(query)}\".");
                return false;
            }
            if (matches.Count > 1)
            {
                var options = matches.Take(_maxSuggestions)
                    .Select(p => VoteManager.ColoredPickupName(p.PickupIndex));
                // With eight matches, five are listed followed by " and 3 more".
                string more = matches.Count > _maxSuggestions ? $" and {matches.Count - _maxSuggestions} more" : "";
                Say("Did you mean: " + string.Join(", ", options) + more + "?");
                return false;
            }

            // Exactly one distinct name remains at this point.
            pickupIndex = matches[0].PickupIndex;
            return true;
        }
    }
}
