/*
 * Marks pickups with the reason their spawn is exempt from voting. Hooks around game methods that
 * spawn loot each set the shared _scope to a reason for the length of the original call, and any
 * droplet enabled or pickup created meanwhile gets an ExemptMarker holding that reason. When a
 * marked droplet later turns into a pickup, its marker's reason is put back into scope so the
 * pickup inherits it. IsExempt then reads the marker and asks LootVoteConfig whether that reason
 * is switched on.
 */
using System;
using BepInEx;
using EntityStates.MealPrep;
using EntityStates.Scrapper;
using On;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
	// Works out whether a spawning pickup is exempt from votes. When an item is
	// bought from a printer, cauldron or Scrapper, dropped by a void potential or
	// Command essence pickup, or cooked by the Wandering Chef, it is remembered
	// against the spawn all the way through, so the vote can later be skipped for
	// it.
	internal static class ExemptionTracker
	{
		const float _exemptDropUpwardSpeed = 15f;

		/// <summary>
		/// Reason in force for whatever spawns during the current hooked call, and None outside any
		/// scope; RunInScope is what sets and restores it.
		/// </summary>
		static ExemptReason _scope = ExemptReason.None;

		/// <summary>
		/// Registers the hooks; until this runs, _scope is never set and no spawn is marked through
		/// it.
		/// </summary>
		public static void Init()
		{
			On.RoR2.ShopTerminalBehavior.DropPickup_bool += OnShopTerminalDropPickup;
			On.EntityStates.Scrapper.ScrappingToIdle.OnEnter += OnScrappingToIdleEnter;
			On.EntityStates.MealPrep.CookingToIdle.DropItem += OnMealPrepDropItem;
			On.RoR2.ChestBehavior.ItemDrop += OnChestItemDrop;
			On.RoR2.PickupPickerController.CreatePickup_UniquePickup += OnPickerCreatePickup;
			On.RoR2.PickupDropletController.OnEnable += OnDropletEnable;
			On.RoR2.PickupDropletController.CreatePickup += OnDropletCreatePickup;
			On.RoR2.GenericPickupController.CreatePickup += OnCreatePickup;
		}

		/// <summary>
		/// A pickup without a marker is never exempt; with one, the config decides, so AlreadyVoted
		/// always passes.
		/// </summary>
		public static bool IsExempt(GenericPickupController pickupController)
		{
			var marker = pickupController.GetComponent<ExemptMarker>();

			return marker && LootVoteConfig.IsExemptionEnabled(marker.Reason);
		}

		/// <summary>
		/// Reuses an existing marker, so marking twice keeps one component and the last reason
		/// wins.
		/// </summary>
		public static void Mark(GameObject gameObject, ExemptReason reason)
		{
			var marker = gameObject.GetComponent<ExemptMarker>();

			if (!marker)
			{
				marker = gameObject.AddComponent<ExemptMarker>();
			}

			marker.Reason = reason;
		}

		/// <summary>
		/// Throws the droplet straight up at 15 units per second, and creates it inside the
		/// reason's scope so the droplet hooks below can read that reason.
		/// </summary>
		public static void DropExempt(UniquePickup pickup, Vector3 position, ExemptReason reason)
		{
			var velocity = Vector3.up * _exemptDropUpwardSpeed;

			RunInScope(reason, () => PickupDropletController.CreatePickupDroplet(pickup, position, velocity, false));
		}

		/// <summary>
		/// Saves and restores the previous reason, so nested scopes unwind to the outer one and an
		/// exception thrown by action still resets it. A None reason clears an outer scope for the
		/// inner call.
		/// </summary>
		static void RunInScope(ExemptReason reason, Action action)
		{
			var previous = _scope;

			_scope = reason;

			try
			{
				action();
			}
			finally
			{
				_scope = previous;
			}
		}

		/// <summary>
		/// Item costs (such as a printer taking green items) give PrinterOrCauldron, lunar coins
		/// give LunarPurchase, and any other cost, such as money, gives None.
		/// </summary>
		static ExemptReason ReasonForCost(CostTypeIndex costType)
		{
			if (costType == CostTypeIndex.WhiteItem
				|| costType == CostTypeIndex.GreenItem
				|| costType == CostTypeIndex.RedItem
				|| costType == CostTypeIndex.Equipment
				|| costType == CostTypeIndex.LunarItemOrEquipment
				|| costType == CostTypeIndex.BossItem)
			{
				return ExemptReason.PrinterOrCauldron;
			}

			if (costType == CostTypeIndex.LunarCoin)
			{
				return ExemptReason.LunarPurchase;
			}

			return ExemptReason.None;
		}

		static void OnShopTerminalDropPickup(On.RoR2.ShopTerminalBehavior.orig_DropPickup_bool orig, ShopTerminalBehavior self, bool isDuplicated)
		{
			var purchaseInteraction = self.GetComponent<PurchaseInteraction>();
			var reason = purchaseInteraction ? ReasonForCost(purchaseInteraction.costType) : ExemptReason.None;

			RunInScope(reason, () => orig(self, isDuplicated));
		}

		static void OnScrappingToIdleEnter(On.EntityStates.Scrapper.ScrappingToIdle.orig_OnEnter orig, ScrappingToIdle self)
		{
			RunInScope(ExemptReason.Scrapper, () => orig(self));
		}

		static void OnMealPrepDropItem(On.EntityStates.MealPrep.CookingToIdle.orig_DropItem orig, CookingToIdle self)
		{
			RunInScope(ExemptReason.WanderingChef, () => orig(self));
		}

		static void OnChestItemDrop(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
		{
			var purchaseInteraction = self.GetComponent<PurchaseInteraction>();
			// Only chests paid for with lunar coins are exempt; every other chest runs its drop
			// under None.
			var reason = purchaseInteraction
				&& purchaseInteraction.costType == CostTypeIndex.LunarCoin ? ExemptReason.LunarPurchase : ExemptReason.None;

			RunInScope(reason, () => orig(self));
		}

		static void OnPickerCreatePickup(On.RoR2.PickupPickerController.orig_CreatePickup_UniquePickup orig, PickupPickerController self, UniquePickup pickup)
		{
			RunInScope(ExemptReason.PickerDrop, () => orig(self, pickup));
		}

		static void OnDropletEnable(On.RoR2.PickupDropletController.orig_OnEnable orig, PickupDropletController self)
		{
			orig(self);

			// Marks after orig has run; only the server marks, and only inside a non-None scope.
			if (NetworkServer.active && _scope != ExemptReason.None)
			{
				Mark(self.gameObject, _scope);
			}
		}

		static void OnDropletCreatePickup(On.RoR2.PickupDropletController.orig_CreatePickup orig, PickupDropletController self)
		{
			var marker = self.GetComponent<ExemptMarker>();
			// A droplet's own marker wins over the current scope, so a droplet marked at launch
			// passes its reason on to the pickup it creates, even if the scope it was launched in
			// has ended by then.
			var reason = marker ? marker.Reason : _scope;

			RunInScope(reason, () => orig(self));
		}

		static GenericPickupController OnCreatePickup(On.RoR2.GenericPickupController.orig_CreatePickup orig, ref GenericPickupController.CreatePickupInfo createPickupInfo)
		{
			var pickup = orig(ref createPickupInfo);

			// The returned pickup can be null, and it is marked only when a non-None reason is in
			// scope.
			if (pickup && _scope != ExemptReason.None)
			{
				Mark(pickup.gameObject, _scope);
			}

			return pickup;
		}
	}
}
