/*
 * Intercepts pickup grabs on the server so that items and equipment go to a vote instead of
 * straight to whoever touched them. A grab falls through to the game's own grant, is ignored
 * because the pickup is already queued or held for a teleporter split, or is handed to
 * VoteManager.Enqueue with the grabbing user. The same pending-or-held check disables interaction,
 * so locked pickups stay on the ground until they are resolved. Recycling is tracked by comparing
 * each locked pickup's index before and after the original call, and changed pickups are reported
 * to whichever manager holds them.
 */
using System.Collections.Generic;
using R2API.Networking;
using LootVote.Networking;
using LootVote.SoftReserve;
using On;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
    internal static class PickupHooks
    {
        public static void Init()
        {
            // Each call to Init adds another handler to every hook, so it must run only once.
            On.RoR2.GenericPickupController.AttemptGrant += OnAttemptGrant;
            On.RoR2.GenericPickupController.GetInteractability += OnGetInteractability;
            On.RoR2.EquipmentSlot.FireRecycle += OnFireRecycle;
        }

        private static void OnAttemptGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig,
            GenericPickupController self, CharacterBody body)
        {
            // Only server logic should be affected
            if (!NetworkServer.active || ItemDelivery.Delivering)
            {
                // Clients, and grants made while ItemDelivery.Delivering is set, take the game's
                // normal path, so such a grant is never itself queued for a vote.
                orig(self, body);
                return;
            }

            // Lock picked up pickups that are in the pending queue until after the vote
            if (VoteManager.IsPending(self) || TeleporterSplitManager.IsHeld(self))
            {
                // Returning without calling orig leaves the pickup where it is; nothing is granted
                // and nothing new is queued.
                return;
            }

            // Get user of player that is trying to grab the pickup
            var user = body ? Util.LookUpBodyNetworkUser(body) : null;
            // With no network user (for example a null body), or a pickup that ShouldVote rejects,
            // the grab is granted normally.
            if (!user || !ShouldVote(self))
            {
                orig(self, body);
                return;
            }

            // A player may claim their own sole soft-reservation outright, unless another connected player reserved it too.
            var pickupIndex = self.pickup.pickupIndex;
            var reservers = SoftReserveManager.ConnectedReservers(pickupIndex);
            // Example: if only this user reserved the pickup, they get it and the claim is
            // announced; if two connected players reserved it, Count is 2 and it goes to a vote
            // like any other pickup.
            if (reservers.Count == 1 && reservers[0] == user)
            {
                AnnounceOwnReserve(user, pickupIndex);
                orig(self, body);
                return;
            }

            // Lock the picked-up pickup until the vote ends
            VoteManager.Enqueue(self, user);
        }

        private static void AnnounceOwnReserve(NetworkUser user, PickupIndex pickupIndex)
        {
            // The user name is escaped so that rich-text tags inside it can't change the
            // broadcast's styling.
            var notice = new Chat.SimpleChatMessage
            {
                baseToken = "<style=cEvent>{0} took their soft-reserved {1}.</style>",
                paramTokens = new[] { Util.EscapeRichTextForTextMeshPro(user.userName), VoteManager.ColoredPickupName(pickupIndex) }
            };
            Chat.SendBroadcastChat(notice);
        }

        private static Interactability OnGetInteractability(
            On.RoR2.GenericPickupController.orig_GetInteractability orig,
            GenericPickupController self,
            Interactor activator)
        {
            // Make pickups non interactible while in vote queue
            if (NetworkServer.active && (VoteManager.IsPending(self) || TeleporterSplitManager.IsHeld(self)))
            {
                // The check runs only on the server; on clients the game's own result is always
                // used.
                return Interactability.Disabled;
            }
            return orig(self, activator);
        }

        private static bool OnFireRecycle(On.RoR2.EquipmentSlot.orig_FireRecycle orig, EquipmentSlot self)
        {
            // Snapshot the held pickups before orig recycles any of them.
            var snapshot = new Dictionary<GenericPickupController, PickupIndex>();
            // A controller in both lists keeps one dictionary entry, holding the index read last.
            AddHeld(snapshot, VoteManager.Pending());
            AddHeld(snapshot, TeleporterSplitManager.Held());
            if (!orig(self))
            {
                // If orig reports that nothing was recycled, the snapshot is discarded and no
                // manager is notified.
                return false;
            }

            var body = self.characterBody;
            // owner is null when the slot has no body or the body has no user, and is still passed
            // on to OnRecycled.
            var owner = body ? Util.LookUpBodyNetworkUser(body) : null;
            foreach (var entry in snapshot)
            {
                var pickupController = entry.Key;
                // Destroyed controllers are skipped. An entry counts as recycled only when its
                // index now differs from the snapshot, and the old index is handed on so the
                // manager knows what was replaced.
                if (!pickupController || pickupController.pickup.pickupIndex == entry.Value)
                {
                    continue; // the recycler left this one alone
                }
                // VoteManager is checked first, so a pickup that is both pending and held is
                // handled only as a vote.
                if (VoteManager.IsPending(pickupController))
                {
                    VoteManager.OnRecycled(pickupController, entry.Value, owner);
                }
                else if (TeleporterSplitManager.IsHeld(pickupController))
                {
                    TeleporterSplitManager.OnRecycled(pickupController, entry.Value, owner);
                }
            }
            return true;
        }

        private static void AddHeld(Dictionary<GenericPickupController, PickupIndex> snapshot,
            IEnumerable<GenericPickupController> pickupControllers)
        {
            foreach (var pickupController in pickupControllers)
            {
                if (pickupController)
                {
                    // Unity's boolean check drops destroyed controllers before their pickup is
                    // read.
                    snapshot[pickupController] = pickupController.pickup.pickupIndex;
                }
            }
        }

        /// <summary>
        /// Returns false for anything that is neither item nor equipment, for temporary or rental
        /// pickups, for exempt controllers, and when fewer than two players are connected unless
        /// SoloTestMode is on; past those checks, the tier toggle or a connected player's
        /// reservation decides.
        /// </summary>
        public static bool ShouldVote(GenericPickupController pickupController)
        {
            var pickup = pickupController.pickup;
            var pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (pickupDef == null || (pickupDef.itemIndex == ItemIndex.None && pickupDef.equipmentIndex == EquipmentIndex.None))
            {
                return false;     // neither item nor equipment
            }
            if (pickup.isTempItem || pickup.isRental)
            {
                return false;     // temporary and rental pickups aren't voted on
            }

            if (ExemptionTracker.IsExempt(pickupController))
            {
                return false;
            }

            // Example: with one connected player and SoloTestMode off, every pickup is granted
            // directly without a vote.
            if (Players.ConnectedCount() < 2 && !LootVoteConfig.SoloTestMode.Value)
            {
                return false;     // single player has nothing to vote on
            }

            // A pickup someone soft-reserved still warrants a vote even when its tier is off.
            return LootVoteConfig.IsTierEnabled(pickupDef) || SoftReserveManager.IsReservedByConnectedPlayer(pickup.pickupIndex);
        }
    }
}
