/*
 * Checks the item vote: when two or more players are present, a pickup that is grabbed is held for
 * a vote instead of being given. Once everyone has voted, a short final countdown runs, or an
 * overall timer ends the vote, and the winner gets the item. A vote also ends when the stage
 * changes, and a run end drops it. Pickups grabbed during a vote queue behind it, and ties,
 * declines, self-vote rules, stale ids, leavers, joiners and exempt pickups are each checked.
 * Equipment reads a player's equipment display name so that results can be compared as text.
 */
using System.Collections.Generic;
using System.Linq;
using LootVote.Ui;
using RoR2;
using UnityEngine;
using Xunit;

namespace LootVote.Tests
{
	public class VoteTests
	{
		static List<GenericPickupController> Pickups() => EngineHost.FindAll<GenericPickupController>();

		/// <summary>
		/// Falls back to the string "none" when no equipment def is found for the slot.
		/// </summary>
		static string Equipment(string player) => Language.GetString(EquipmentCatalog.GetEquipmentDef(Game.Player(player).master.inventory.GetEquipmentIndex())?.nameToken ?? "none");

		[Fact]
		public void ThreePlayersVoteAndTheWinnerGetsTheItem()
		{
			Game.Start("Alice", "Bob", "Carol");
			// The grab starts a vote instead of handing the item to Alice.
			Game.Do("spawn Hopping Feather", "grab Alice");
			Assert.Contains("Hopping Feather", Game.Screen());
			Assert.Contains("0/3 voted", Game.Screen());

			// Carol wins with 2 of 3 votes, and the pickup is removed from the ground.
			Game.Do("grab Bob", "vote Bob Carol", "vote Carol Carol", "vote Alice Bob", "wait 3");

			Assert.Equal(1, Game.Count("Carol", "Hopping Feather"));
			Assert.Equal(0, Game.Count("Bob", "Hopping Feather") + Game.Count("Alice", "Hopping Feather"));
			Assert.True(Game.Said("Carol won Hopping Feather (2 of 3 votes)."));
			Assert.Empty(Pickups());
			Assert.False(VoteClientState.Active);
		}

		[Fact]
		public void LeavingTheStageDecidesOpenVotesAndTheRunEndDropsThem()
		{
			Game.Start("Alice", "Bob");
			// The stage change decides the open vote and also the queued one, which nobody voted
			// on, giving it to its picker Alice.
			Game.Do("spawn Frost Ring", "spawn War Horn", "grab Alice 1", "grab Alice 2", "vote Bob Bob", "stage");

			Assert.True(Game.Said("Bob won Frost Ring (1 of 1 votes)."));
			Assert.True(Game.Said("Alice won War Horn (nobody voted)."));
			Assert.Equal(1, Game.Count("Bob", "Frost Ring"));
			Assert.Equal(1, Game.Count("Alice", "War Horn"));

			// Ending the run drops both votes without awarding them.
			Game.Do("spawn Frost Ring", "spawn War Horn", "grab Bob 1", "grab Bob 2", "end");
			Assert.False(VoteClientState.Active);
			Assert.Empty(VoteManager.Pending());

			// Nothing carries over: the next run's first grab starts a vote of its own.
			Game.Do("start Alice Bob", "spawn Ember Ring", "grab Bob");
			Assert.Contains("Ember Ring", Game.Screen());
			Assert.Contains("0/2 voted", Game.Screen());
			Assert.DoesNotContain("queued", Game.Screen());
		}

		[Fact]
		public void TiesGoToARandomTiedPlayerOrToThePickerWhenTheyAreTied()
		{
			Game.Start("Alice", "Bob", "Carol");
			// With no final countdown, each vote ends as soon as all votes are in, so the loop
			// needs no waits.
			Game.Do("set FinalCountdownSeconds 0");
			for (int i = 0; i < 20; i++)
			{
				// Alice and Bob tie 1 to 1 every time, so each of them should win some of the 20.
				Game.Do("spawn Hopping Feather", "grab Alice", "vote Alice Bob", "vote Bob Alice", "vote Carol skip");
			}
			Assert.InRange(Game.Count("Alice", "Hopping Feather"), 1, 19);
			Assert.Equal(20, Game.Count("Alice", "Hopping Feather") + Game.Count("Bob", "Hopping Feather"));
			Assert.True(Game.Said("won Hopping Feather (won the tie-break)."));

			// Under Picker, a three-way tie that includes the picker Carol always goes to her.
			Game.Do("set TieBreaker Picker");
			for (int i = 0; i < 5; i++)
			{
				Game.Do("spawn Ember Ring", "grab Carol", "vote Alice Carol", "vote Bob Alice", "vote Carol Bob");
			}
			Assert.Equal(5, Game.Count("Carol", "Ember Ring"));

			// The picker who isn't among the tied doesn't win.
			Game.Do("spawn Frost Ring", "grab Carol", "vote Alice Bob", "vote Bob Alice", "vote Carol skip");
			Assert.Equal(0, Game.Count("Carol", "Frost Ring"));
			Assert.Equal(1, Game.Count("Alice", "Frost Ring") + Game.Count("Bob", "Frost Ring"));
		}

		[Fact]
		public void LunarVoidAndEquipmentGoOnlyToThoseWhoVotedForThemselves()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Only Bob voted for himself, so he wins the void item even though the others got
			// votes too.
			Game.Do("spawn Void Ring", "grab Alice", "vote Alice Carol", "vote Carol Alice", "vote Bob Bob", "wait 3");
			Assert.Equal(1, Game.Count("Bob", "Void Ring"));
			Assert.True(Game.Said("Bob won Void Ring (1 of 3 votes)."));

			// Every vote for the lunar item was for someone else, so nobody gets it and it is left
			// free.
			Game.Do("spawn Glass Shard", "grab Alice", "vote Alice Carol", "vote Carol Alice", "vote Bob Alice", "wait 3");
			Assert.True(Game.Said("Nobody claimed Glass Shard, so anyone can pick it up."));
			Game.Do("grab Carol");
			Assert.Equal(1, Game.Count("Carol", "Glass Shard"));

			// Bob gets two votes from others but none from himself, so the equipment goes
			// unclaimed.
			Game.Do("spawn Fire Bomb", "grab Alice", "vote Alice Bob", "vote Bob Alice", "vote Carol Bob", "wait 3");
			Assert.True(Game.Said("Nobody claimed Fire Bomb"));
			Assert.Equal("none", Equipment("Bob"));

			// Lunar equipment follows the lunar switch alone.
			Game.Do("set LunarNeedsSelfVote false");
			Game.Do("spawn Lunar Effigy", "grab Alice", "vote Alice Bob", "vote Bob Alice", "vote Carol Bob", "wait 3");
			Assert.Equal("Lunar Effigy", Equipment("Bob"));
		}

		[Fact]
		public void ADeclineClearsVotesForTheDeclinerAndBlocksNewOnes()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Alice's decline wipes the two votes for her; only the decline itself remains, so
			// 1/3.
			Game.Do("spawn Hopping Feather", "grab Alice", "vote Bob Alice", "vote Carol Alice", "vote Alice decline");
			Assert.Contains("1/3 voted", Game.Screen());

			// A fresh vote for the decliner is not counted.
			Game.Do("vote Bob Alice", "wait 3");
			Assert.Contains("1/3 voted", Game.Screen());

			Game.Do("vote Bob Carol", "vote Carol Carol", "wait 3");
			Assert.Equal(1, Game.Count("Carol", "Hopping Feather"));

			// Nobody wants it: it is left for anyone.
			Game.Do("spawn Ember Ring", "grab Alice", "vote Alice decline", "vote Bob decline", "vote Carol decline", "wait 3");
			Assert.True(Game.Said("Nobody wanted Ember Ring, so anyone can pick it up."));
			Game.Do("grab Bob");
			Assert.Equal(1, Game.Count("Bob", "Ember Ring"));
		}

		[Fact]
		public void AChangedVoteRestartsTheFinalCountdownAndTheTimerEndsAVote()
		{
			Game.Start("Alice", "Bob");
			// Both have voted, so the countdown runs; Bob's change at 1.5 s restarts it, and it
			// has still not ended 1.5 s later.
			Game.Do("spawn Hopping Feather", "grab Alice", "vote Alice Bob", "vote Bob Bob", "wait 1.5", "vote Bob Alice", "wait 1.5");
			Assert.False(Game.Said("won Hopping Feather"));
			// The same choice again changes nothing.
			Game.Do("vote Bob Alice", "wait 0.6");
			Assert.True(Game.Said("won Hopping Feather (won the tie-break)."));

			// Only Alice votes, so no final countdown starts, and the 5 s timer alone ends the
			// vote: it is still open at 4.5 s and over at 5.
			Game.Do("set TimerSeconds 5", "spawn Ember Ring", "grab Bob", "vote Alice Alice", "wait 4.5");
			Assert.False(Game.Said("won Ember Ring"));
			Game.Do("wait 0.5");
			Assert.True(Game.Said("Alice won Ember Ring (1 of 1 votes)."));
		}

		[Fact]
		public void AVoteWithAStaleIdIsIgnored()
		{
			Game.Start("Alice", "Bob");
			Game.Do("spawn Hopping Feather", "grab Alice", "vote Alice Alice", "vote Bob Alice", "wait 3");
			// This is the id of the vote that just ended.
			int ended = VoteClientState.VoteId;
			// A vote carrying the old id does not count toward the new one.
			Game.Do("spawn Ember Ring", "grab Alice", $"vote Bob Bob {ended}");
			Assert.Contains("0/2 voted", Game.Screen());
			Game.Do("vote Bob Bob");
			Assert.Contains("1/2 voted", Game.Screen());
		}

		[Fact]
		public void ADeadWinnerGetsTheItemInTheirInventoryAndReplacedEquipmentIsLeftFree()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Bob is dead and holds a Recycler, yet he still gets the item in his inventory.
			Game.Do("recycler Bob", "die Bob", "spawn Hopping Feather", "grab Alice", "vote Alice Bob", "vote Bob Bob", "vote Carol Bob", "wait 3");
			Assert.Equal(1, Game.Count("Bob", "Hopping Feather"));
			Assert.True(Game.Said("Bob won Hopping Feather (3 of 3 votes)."));

			// A dead winner's old equipment is replaced and left on the ground for anyone to take.
			Game.Do("spawn Fire Bomb", "grab Alice", "vote Alice Bob", "vote Bob Bob", "vote Carol Bob", "wait 3");
			Assert.Equal("Fire Bomb", Equipment("Bob"));
			Game.Do("wait 1.5", "grab Carol");
			Assert.Equal("Recycler", Equipment("Carol"));

			// An alive winner swaps: the equipment they held stays on the ground, free too.
			Game.Do("spawn Lunar Effigy", "grab Alice", "vote Alice Carol", "vote Bob Carol", "vote Carol Carol", "wait 3");
			Assert.Equal("Lunar Effigy", Equipment("Carol"));
			Game.Do("grab Alice");
			Assert.Equal("Recycler", Equipment("Alice"));
			// Nothing is left on the ground once Alice picks up Carol's old Recycler.
			Assert.Empty(Pickups());
		}

		[Fact]
		public void AQueuedTeleporterYellowRecycledIntoAnItemNotVotedOnLetsTheSplitStart()
		{
			Game.Start("Alice", "Bob");
			// Bob's leaving makes a vote of the held Ember Ring, and the teleporter yellow queues
			// behind it; grab and recycle commands count pickups from 1, hence the +1.
			Game.Do("recycler Alice", "spawn Ember Ring", "grab Bob", "boss", "wait 2", "leave Bob");
			int yellow = Pickups().FindIndex(p => PickupCatalog.GetPickupDef(p.pickup.pickupIndex).isBoss) + 1;
			// Once the queued yellow is recycled into an item that is not voted on, ending the
			// open vote lets the split begin.
			Game.Do($"recycle Alice {yellow}", "click Force end vote");
			Assert.Contains("TELEPORTER DROPS", Game.Screen());
		}

		[Fact]
		public void PickupsGrabbedDuringAVoteWaitTheirTurn()
		{
			Game.Start("Alice", "Bob");
			// The first grab opens a vote, and the next two join the queue.
			Game.Do("spawn Hopping Feather", "spawn Ember Ring", "spawn Frost Ring", "grab Alice 1", "grab Bob 2", "grab Alice 3");
			Assert.Contains("2 more queued", Game.Screen());
			// Grabbing a queued pickup again does not hand it over.
			Game.Do("grab Bob 3");
			Assert.Equal(0, Game.Count("Bob", "Frost Ring"));

			Game.Do("vote Alice Alice", "vote Bob Alice", "wait 3");
			Assert.Equal(1, Game.Count("Alice", "Hopping Feather"));
			Assert.Contains("Ember Ring", Game.Screen());
			// The next vote names Bob as the one who picked the item up.
			Assert.Contains("Bob (picked it up)", Game.Screen());
			Assert.Contains("1 more queued", Game.Screen());

			Game.Do("vote Alice Bob", "vote Bob Bob", "wait 3", "vote Alice Bob", "vote Bob Bob", "wait 3");
			Assert.Equal(1, Game.Count("Bob", "Ember Ring"));
			Assert.Equal(1, Game.Count("Bob", "Frost Ring"));
			Assert.False(VoteClientState.Active);
		}

		[Fact]
		public void APlayerWhoLeftCannotWinAndOneWhoJoinedCannotVote()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Bob and Carol's votes still count after Bob leaves, and Dave, who joined later,
			// cannot vote.
			Game.Do("spawn Hopping Feather", "grab Alice", "vote Bob Bob", "vote Carol Bob", "leave Bob", "join Dave", "vote Dave Alice");
			Assert.Contains("2/3 voted", Game.Screen());

			Game.Do("vote Alice Carol", "wait 3");
			// Bob had two votes but has left, so Carol wins with one.
			Assert.True(Game.Said("Carol won Hopping Feather (1 of 3 votes)."));
			Assert.Equal(1, Game.Count("Carol", "Hopping Feather"));
		}

		[Fact]
		public void NoVoteForOnePlayerATemporaryOrRentalPickupOrADisabledTier()
		{
			Game.Start("Alice");
			Game.Do("spawn Hopping Feather", "grab Alice");
			Assert.Equal(1, Game.Count("Alice", "Hopping Feather"));

			// Temporary and rental pickups skip the vote, and so do Swift Boots while the White
			// tier is switched off.
			Game.Do("join Bob", "spawn temp Ember Ring", "grab Bob", "spawn rental Frost Ring", "grab Bob", "spawn Swift Boots", "grab Bob");
			Assert.Equal(1, Game.Count("Bob", "Ember Ring"));
			Assert.Equal(1, Game.Count("Bob", "Frost Ring"));
			Assert.Equal(1, Game.Count("Bob", "Swift Boots"));
			Assert.False(VoteClientState.Active);

			// Turning the White tier on makes the same pickup go to a vote.
			Game.Do("set White true", "spawn Swift Boots", "grab Bob");
			Assert.Equal(1, Game.Count("Bob", "Swift Boots"));
			Assert.True(VoteClientState.Active);
		}
	}
}
