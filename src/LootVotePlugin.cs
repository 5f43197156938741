/*
 * Loads the mod. Awake sets up logging and config, registers the network message types, runs every
 * subsystem's Init, and then hooks stage exit. On the host, Update drives the vote and split
 * managers once a frame while a run is active. In solo test mode it also reads debug keys that
 * spawn pickups in front of the local player.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using LootVote.Networking;
using LootVote.SoftReserve;
using LootVote.Ui;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
	/// <summary>
	/// Networking must be present, Risk of Options is used only if it is installed, and every
	/// player needs this mod at the same version.
	/// </summary>
	[BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency(RiskOfOptionsCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
	[R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public class LootVotePlugin : BaseUnityPlugin
	{
		public const string PluginGuid = "Velsalin.LootVote";
		public const string PluginAuthor = "Velsalin";
		public const string PluginName = "LootVote";
		public const string PluginVersion = "1.2.1";

		/// <summary>
		/// Debug drops start 2 units above the player and are thrown at these speeds; the sideways
		/// speed is scaled by DropRandom's sideways value.
		/// </summary>
		const float _debugDropHeight = 2f;
		const float _debugDropForwardSpeed = 20f;
		const float _debugDropUpwardSpeed = 10f;
		const float _debugDropSidewaysSpeed = 8f;

		// The greens dropped as part of the fake teleporter reward.
		const int _fakeTeleporterGreens = 3;

		public void Awake()
		{
			// Comes first because every Log method uses the source set here.
			Log.Init(Logger);

			LootVoteConfig.Init(Config);

			// The message types are all registered here, before any subsystem Init runs.
			NetworkingAPI.RegisterMessageType<VoteStartMessage>();
			NetworkingAPI.RegisterMessageType<VoteCastMessage>();
			NetworkingAPI.RegisterMessageType<VoteProgressMessage>();
			NetworkingAPI.RegisterMessageType<VoteEndedMessage>();
			NetworkingAPI.RegisterMessageType<SoftReserveRequestMessage>();
			NetworkingAPI.RegisterMessageType<SoftReserveSyncMessage>();
			NetworkingAPI.RegisterMessageType<SoftReserveFeedbackMessage>();
			NetworkingAPI.RegisterMessageType<SplitStartMessage>();
			NetworkingAPI.RegisterMessageType<SplitChoiceMessage>();
			NetworkingAPI.RegisterMessageType<SplitProgressMessage>();
			NetworkingAPI.RegisterMessageType<SplitEndedMessage>();

			ExemptionTracker.Init();
			TeleporterDropTracker.Init();
			PickupHooks.Init();
			VoteManager.Init();
			TeleporterSplitManager.Init();
			SoftReserveManager.Init();
			SoftReserveClientState.Init();
			SoftReserveCommands.Init();
			VoteClientState.Init();
			SplitClientState.Init();
			ItemCounts.Init();
			LootVoteHud.Init();

			SceneExitController.onBeginExit += OnBeginStageExit;

			// Risk of Options is a soft dependency, so its setup runs only when BepInEx has loaded
			// that plugin.
			if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.PluginGuid))
			{
				RiskOfOptionsCompat.Init();
			}
		}

		// On the host, ends any open votes and splits as the stage ends, so none
		// of them carries over into the next stage.
		static void OnBeginStageExit(SceneExitController sceneExitController)
		{
			if (NetworkServer.active)
			{
				VoteManager.ForceEndAll();
				TeleporterSplitManager.ForceResolveAll();
			}
		}

		void Update()
		{
			// Clients and the menu skip all of this; the Tick calls run only on the host during a
			// run.
			if (!NetworkServer.active || !Run.instance)
			{
				return;
			}

			VoteManager.Tick();
			TeleporterSplitManager.Tick();

			if (LootVoteConfig.SoloTestMode.Value)
			{
				UpdateDebugKeys();
			}
		}

		static void UpdateDebugKeys()
		{
			// An else-if chain, so at most one debug action fires per frame even if several keys
			// go down together.
			if (Input.GetKeyDown(KeyCode.F2))
			{
				DropRandom(Run.instance.availableTier2DropList);
			}
			else if (Input.GetKeyDown(KeyCode.F3))
			{
				DropRandom(Run.instance.availableTier1DropList);
			}
			else if (Input.GetKeyDown(KeyCode.F4))
			{
				DropRandom(Run.instance.availableEquipmentDropList);
			}
			else if (Input.GetKeyDown(KeyCode.F5))
			{
				TeleporterDropTracker.DropAsBatch(DropFakeTeleporterRewards);
			}
			else if (Input.GetKeyDown(KeyCode.F6))
			{
				DropRandom(Run.instance.availableVoidTier2DropList);
			}
			else if (Input.GetKeyDown(KeyCode.F7))
			{
				GiveRecycler();
			}
		}

		// Gives the local player a Recycler in their active equipment slot.
		static void GiveRecycler()
		{
			var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;

			if (body && body.inventory)
			{
				var inventory = body.inventory;
				var equipmentIndex = RoR2Content.Equipment.Recycle.equipmentIndex;
				var location = body.inventory.activeEquipmentLocation;

				inventory.SetEquipmentIndex(equipmentIndex, ref location);
			}
		}

		static void DropFakeTeleporterRewards()
		{
			for (int i = 0; i < _fakeTeleporterGreens; i++)
			{
				// i - 1 gives sideways values of -1, 0 and 1, so the three greens land left,
				// centre and right; the boss item, at 2, goes further right.
				DropRandom(Run.instance.availableTier2DropList, i - 1);
			}
			DropRandom(Run.instance.availableBossDropList, 2f);
		}

		// Drops one random pickup from a drop list in front of the local player.
		//
		// A positive sideways value spreads drops to the player's right and a
		// negative one to their left, so they don't land on top of each other.
		static void DropRandom(List<PickupIndex> dropList, float sideways = 0f)
		{
			var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;

			// With no local body or an empty drop list, nothing is dropped.
			if (!body || dropList.Count == 0)
			{
				return;
			}

			// Unity's integer Random.Range excludes its upper bound, so the index stays between 0
			// and Count - 1.
			var pickupIndex = dropList[UnityEngine.Random.Range(0, dropList.Count)];
			var bodyTransform = body.transform;
			var position = bodyTransform.position + Vector3.up * _debugDropHeight;
			// For a sideways value of -1, the drop gets 20 forward, 8 to the left and 10 up.
			var velocity = bodyTransform.forward * _debugDropForwardSpeed + bodyTransform.right * sideways * _debugDropSidewaysSpeed + Vector3.up * _debugDropUpwardSpeed;

			PickupDropletController.CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity, false);
		}
	}
}
