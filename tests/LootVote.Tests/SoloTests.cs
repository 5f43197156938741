/*
 * Checks the solo test mode, in which function keys drop pickups into a run so one player can
 * exercise the vote and the teleporter split alone. Each test starts a fresh game with Game.Start
 * and drives it with scripted Game.Do commands. Lying reads the pickups on the ground, in the
 * order the tests expect them dropped, and Inventory reads a player's master inventory.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace LootVote.Tests
{
	public class SoloTests
	{
		/// <summary>
		/// Maps every pickup controller in the scene to its PickupDef so tiers and equipment can be
		/// asserted; the tests compare these as ordered sequences.
		/// </summary>
		static PickupDef[] Lying() => EngineHost.FindAll<GenericPickupController>().Select(p => PickupCatalog.GetPickupDef(p.pickup.pickupIndex)).ToArray();

		/// <summary>
		/// Goes through the player's master, so the count is what the game credits to that player.
		/// </summary>
		static Inventory Inventory(string player) => Game.Player(player).master.inventory;

		[Fact]
		public void SoloF5RunsABossVoteThenASplitForTheOnePlayer()
		{
			Game.Start("Alice");
			// With the mode on, F5 lays out a teleporter-style batch of three greens and a boss
			// yellow, and the yellow goes to a vote first.
			Game.Do("set SoloTestMode true", "press F5", "wait 2");
			Assert.Equal(new[] { ItemTier.Tier2, ItemTier.Tier2, ItemTier.Tier2, ItemTier.Boss }, Lying().Select(def => def.itemTier));
			Assert.Contains("0/1 voted", Game.Screen());

			// Alice is the only voter, so her key press and the countdown settle the yellow; only
			// then does the split card for the three greens appear.
			Game.Do("press Alpha1", "wait 3");
			Assert.Equal(1, Inventory("Alice").GetTotalItemCountOfTier(ItemTier.Boss));
			Assert.Contains("TELEPORTER DROPS  3 items", Game.Screen());

			Game.Do("click Take my share");
			// Her share of the whole batch of 4 is 4, less the one yellow she won, which leaves
			// all 3 greens.
			Assert.Equal(3, Inventory("Alice").GetTotalItemCountOfTier(ItemTier.Tier2));
			Assert.True(Game.Said("Teleporter split: Alice got"));
			Assert.Empty(Lying());
		}

		[Fact]
		public void EachDropKeyDropsItsKindToBeVotedOnSolo()
		{
			Game.Start("Alice");
			// One key a frame: F2 and F3 together drop only the green.
			Game.Do("set SoloTestMode true", "set White true", "press F2+F3", "press F3", "press F4", "press F6", "wait 2");
			PickupDef[] dropped = Lying();
			// F2 dropped the green and F3 the white, which needs the White switch on to be voted
			// on.
			Assert.Equal(new[] { ItemTier.Tier2, ItemTier.Tier1 }, dropped.Take(2).Select(def => def.itemTier));
			// F4 drops an equipment and F6 a void green.
			Assert.NotEqual(EquipmentIndex.None, dropped[2].equipmentIndex);
			Assert.Equal(ItemTier.VoidTier2, dropped[3].itemTier);

			// The first grab opens a vote and the other three wait behind it.
			Game.Do("grab Alice 1", "grab Alice 2", "grab Alice 3", "grab Alice 4");
			Assert.Contains("0/1 voted", Game.Screen());
			Assert.Contains("3 more queued", Game.Screen());
			Game.Do("press Alpha1", "wait 3");
			// The first vote was for the green, so settling it gives Alice exactly one green.
			Assert.Equal(1, Inventory("Alice").GetTotalItemCountOfTier(ItemTier.Tier2));
		}

		[Fact]
		public void KeysDoNothingWithSoloModeOffOnAClientOrOutsideARun()
		{
			Game.Start("Alice");
			// With the mode off, none of the keys drops anything, and F7 gives no equipment.
			Game.Do("press F2", "press F3", "press F4", "press F5", "press F6", "press F7", "wait 2");
			Assert.Empty(Lying());
			Assert.Equal(EquipmentIndex.None, Inventory("Alice").GetEquipmentIndex());
			// Nor is a lone player's pickup voted on.
			Game.Do("spawn Ember Ring", "grab Alice");
			Assert.Equal(1, Game.Count("Alice", "Ember Ring"));

			Game.Do("set SoloTestMode true");
			// Clearing the server flag makes the game act as a client for one key press; it is set
			// back so the rest of the test runs as host.
			NetworkServer.active = false;
			Game.Do("press F2", "wait 2");
			NetworkServer.active = true;
			Assert.Empty(Lying());

			// The host back in its lobby: no run to drop into.
			Game.Do("end");
			// With the server flag forced on, the missing run is the only thing that can stop the
			// drops.
			NetworkServer.active = true;
			Game.Do("press F2", "press F5", "wait 2");
			NetworkServer.active = false;
			Assert.Empty(Lying());
		}

		[Fact]
		public void F7PutsTheRecyclerInTheActiveSlotOverWhatWasHeld()
		{
			Game.Start("Alice");
			// Equipment votes are off, so Alice takes the Fire Bomb straight away; F7 then
			// overwrites it, and the empty ground shows the Fire Bomb was not dropped.
			Game.Do("set Equipment false", "spawn Fire Bomb", "grab Alice", "set SoloTestMode true", "press F7", "wait 2");
			Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Recycler"), Inventory("Alice").GetEquipmentIndex());
			Assert.Empty(Lying());
		}
	}
}
