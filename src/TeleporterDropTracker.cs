/*
 * Tags every droplet spawned during a teleporter boss reward drop with one batch id and reports
 * each landed pickup to TeleporterSplitManager. DropAsBatch sets _droppingBatchId around the drop,
 * the droplet enable hook copies it onto a TeleporterDropMarker, and when the droplet lands its
 * marker id goes into _landingBatchId while the pickup is created, so that pickup can be
 * attributed. Both ids are restored after each call, so nested calls unwind correctly and anything
 * created outside a batch sees 0, meaning no batch.
 */
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
    /// <summary>
    /// Groups every item a single teleporter boss drop produces into one batch.
    /// </summary>
    internal static class TeleporterDropTracker
    {
        /// <summary>
        /// Nonzero only while DropAsBatch runs; the droplet enable hook reads it.
        /// </summary>
        private static int _droppingBatchId;
        private static int _landingBatchId;

        public static void Init()
        {
            On.RoR2.BossGroup.DropRewards += OnDropRewards;
            On.RoR2.PickupDropletController.OnEnable += OnDropletEnable;
            On.RoR2.PickupDropletController.CreatePickup += OnDropletCreatePickup;
            On.RoR2.GenericPickupController.CreatePickup += OnCreatePickup;
        }

        /// <summary>
        /// Only the current teleporter's boss group is split, on the server, with the option enabled, the Command
        /// artifact off, and at least two players connected (or solo test mode on).
        /// </summary>
        private static bool ShouldSplit(BossGroup bossGroup)
        {
            var teleporter = TeleporterInteraction.instance;
            return NetworkServer.active
                   && LootVoteConfig.SplitTeleporterDrops.Value
                   && !CommandArtifactManager.IsCommandArtifactEnabled
                   && teleporter && teleporter.bossGroup == bossGroup
                   && (Players.ConnectedCount() >= 2 || LootVoteConfig.SoloTestMode.Value);
        }

        #region Batch drops

        /// <summary>
        /// Runs <paramref name="dropItems"/> with every droplet it spawns tagged as part of one batch.
        /// </summary>
        public static void DropAsBatch(System.Action dropItems)
        {
            // The id comes from TeleporterSplitManager, which is told through EndBatchDrop once
            // every droplet of the batch has been spawned.
            int batchId = TeleporterSplitManager.BeginBatch();
            int previousDropping = _droppingBatchId;
            _droppingBatchId = batchId;
            try
            {
                dropItems();
            }
            finally
            {
                // Restored in finally so that an exception from the drop still leaves the previous
                // id; EndBatchDrop is then skipped.
                _droppingBatchId = previousDropping;
            }
            TeleporterSplitManager.EndBatchDrop(batchId);
        }

        private static void OnDropRewards(On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            if (ShouldSplit(self))
            {
                // The original drop runs inside the batch, so every droplet it spawns is tagged.
                DropAsBatch(() => orig(self));
                return;
            }

            orig(self);
        }
        #endregion

        #region Attribution

        private static void OnDropletEnable(On.RoR2.PickupDropletController.orig_OnEnable orig,
            PickupDropletController self)
        {
            orig(self);
            // Droplets enabled on clients or outside a batch get no marker and are not counted.
            if (NetworkServer.active && _droppingBatchId != 0)
            {
                var marker = self.gameObject.AddComponent<TeleporterDropMarker>();
                marker.BatchId = _droppingBatchId;
                TeleporterSplitManager.OnDropletCreated(_droppingBatchId);
            }
        }

        private static void OnDropletCreatePickup(On.RoR2.PickupDropletController.orig_CreatePickup orig,
            PickupDropletController self)
        {
            var marker = self.GetComponent<TeleporterDropMarker>();
            int previousLanding = _landingBatchId;
            // A droplet without a marker sets 0, so an outer batch id can't attach to the pickup
            // it creates.
            _landingBatchId = marker ? marker.BatchId : 0;
            try
            {
                orig(self);
            }
            finally
            {
                _landingBatchId = previousLanding;
            }
        }

        private static GenericPickupController OnCreatePickup(On.RoR2.GenericPickupController.orig_CreatePickup orig,
            ref GenericPickupController.CreatePickupInfo createPickupInfo)
        {
            var pickupController = orig(ref createPickupInfo);
            // Only pickups created while a marked droplet is landing are reported; pickups made
            // any other way see a landing id of 0.
            if (pickupController && _landingBatchId != 0)
            {
                TeleporterSplitManager.OnItemLanded(_landingBatchId, pickupController);
            }
            return pickupController;
        }
        #endregion
    }
}
