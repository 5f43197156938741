/*
 * Checks the teleporter split, in which the boss drops left after the yellow vote are divided
 * among the players as shares of the whole batch. End-to-end tests play a three-player game
 * through Game commands and read the card with Game.Screen and the chat with Game.Said.
 * SplitAllocation.Allocate is also called directly, with a seeded Random, to pin down gifts,
 * rejects, disconnects and remainders. A split only starts after the batch's yellow vote is over,
 * and a later batch waits until the earlier one is done.
 */
using System;
using System.Linq;
using LootVote.Ui;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LootVote.Tests
{
	public class SplitTests
	{
		// How many items of a tier the player holds.
		static int Items(string player, ItemTier tier) => ItemCatalog.allItems
			.Where(item => ItemCatalog.GetItemDef(item).tier == tier)
			.Sum(item => Game.Player(player).master.inventory.GetItemCountEffective(item));

		/// <summary>
		/// Takes the single HUD's first button with this label and reports whether its Outline is
		/// on; the card outlines the choice the local player has made.
		/// </summary>
		static bool Outlined(string label) => EngineHost.FindAll<HUD>().Single().FindButtons(label)[0].GetComponent<Outline>().enabled;

		/// <summary>
		/// Each finished split posts one such chat line, so this counts completed splits.
		/// </summary>
		static int Splits() => Chat.log.Count(line => line.StartsWith("Teleporter split:"));

		[Fact]
		public void TheTeleporterBossDropsAreSplitAmongThreePlayers()
		{
			Game.Start("Alice", "Bob", "Carol");
			// The card stays hidden while the yellow is still being voted on.
			Game.Do("boss", "wait 2");
			Assert.Contains("Alice (you)", Game.Screen());
			Assert.DoesNotContain("TELEPORTER DROPS", Game.Screen());

			// Bob wins the yellow, which is counted against his share of the greens.
			Game.Do("vote Alice Bob", "vote Bob Bob", "vote Carol Bob", "wait 3");
			Assert.Equal(1, Items("Bob", ItemTier.Boss));
			string card = Game.Screen();
			Assert.Contains("TELEPORTER DROPS  3 items", card);
			Assert.Contains("Bob (won a yellow)", card);
			Assert.Contains("[Take my share]  [Reject]", card);
			Assert.Contains("0/3 chosen  ·  [V] to choose  ·  [`] to take your share", card);

			// Clicking another player's name is a choice to give them your share.
			Game.Do("click Carol");
			Assert.Matches("Alice \\(you\\).*giving to Carol", Game.Screen());
			Assert.True(Outlined("Carol"));
			// Switching to Take moves the outline off Carol, so only one choice is ever marked.
			Game.Do("click Take my share", "split Bob take");
			Assert.True(Outlined("Take my share"));
			Assert.False(Outlined("Carol"));
			Assert.Contains("2/3 chosen", Game.Screen());

			// Shares of 4/3 each; Bob's is less his yellow, Carol's goes to Alice: 8/3 against 1/3.
			Game.Do("split Carol give Alice");
			Assert.Equal(3, Items("Alice", ItemTier.Tier2));
			Assert.Equal(0, Items("Bob", ItemTier.Tier2));
			Assert.Equal(0, Items("Carol", ItemTier.Tier2));
			Assert.True(Game.Said("Teleporter split: Alice got"));
			Assert.DoesNotContain("TELEPORTER DROPS", Game.Screen());
		}

		/// <summary>
		/// The defaults describe a connected player who has won no yellow and names no gift target.
		/// </summary>
		static SplitPlayer P(SplitChoice choice, int target = -1, int yellows = 0, bool connected = true) =>
			new SplitPlayer { Choice = choice, GiveTarget = target, YellowsWon = yellows, Connected = connected };

		/// <summary>
		/// The first argument is the number of items handed out and the second is the batch total
		/// the shares come from; a fixed seed makes the remainder order repeatable.
		/// </summary>
		static int[] Allocate(int items, int total, params SplitPlayer[] players) => SplitAllocation.Allocate(items, total, players, new System.Random(1));

		const SplitChoice Take = SplitChoice.Take, Give = SplitChoice.Give, Reject = SplitChoice.Reject;

		[Fact]
		public void SplitAllocationSharesGiftsRejectsDisconnectsAndRemainders()
		{
			// An undecided player is counted as taking: 6 items over 3 players gives 2 each.
			Assert.Equal(new[] { 2, 2, 2 }, Allocate(6, 6, P(Take), P(Take), P(SplitChoice.Undecided)));
			// A yellow won comes off the share of the whole batch.
			Assert.Equal(new[] { 1, 2 }, Allocate(3, 4, P(Take, yellows: 1), P(Take)));
			// Each share is 1; the first player gives theirs to index 2, who ends up with 2.
			Assert.Equal(new[] { 0, 1, 2 }, Allocate(3, 3, P(Give, 2), P(Take), P(Take)));
			// Rejected shares go to those keeping theirs, or else to those given one.
			Assert.Equal(new[] { 0, 2, 2 }, Allocate(4, 4, P(Reject), P(Take), P(Take)));
			// Nobody keeps a share, so both rejected shares go to the one receiving a gift, player
			// 1, who gets 3.
			Assert.Equal(new[] { 0, 3, 0 }, Allocate(3, 3, P(Give, 1), P(Reject), P(Reject)));
			// A disconnected player's share is pooled with the rejected ones; a gift to them or to
			// oneself is kept.
			Assert.Equal(new[] { 0, 2, 6, 0 }, Allocate(8, 8, P(Give, 1), P(Reject), P(Take), P(Take, connected: false)));
			// Shares are 4/3 each: the gift to the disconnected player stays with the giver, and
			// the pooled 4/3 splits as 2/3 to each keeper, giving 2 and 2.
			Assert.Equal(new[] { 2, 0, 2 }, Allocate(4, 4, P(Give, 1), P(Take, connected: false), P(Give, 2)));
			// The largest fraction gets the remainder first.
			Assert.Equal(new[] { 1, 1 }, Allocate(2, 4, P(Take, yellows: 1), P(Take)));

			// The result is null when nobody can receive anything: both others reject and the
			// giver has left.
			Assert.Null(Allocate(3, 3, P(Reject), P(Reject), P(Give, 0, connected: false)));
			// Zero items or no players also give null.
			Assert.Null(Allocate(0, 3, P(Take)));
			Assert.Null(SplitAllocation.Allocate(3, 3, new SplitPlayer[0], new System.Random(1)));

			// Even remainders go round in a shuffled order.
			var gotOne = new bool[3];
			// Two items among three equal takers leave a remainder; across 30 seeds, every player
			// must get one item at some point and nobody ever gets two.
			for (int seed = 0; seed < 30; seed++)
			{
				int[] counts = SplitAllocation.Allocate(2, 3, new[] { P(Take), P(Take), P(Take) }, new System.Random(seed));
				Assert.Equal(2, counts.Sum());
				Assert.True(counts.Max() <= 1);
				for (int i = 0; i < 3; i++)
				{
					gotOne[i] |= counts[i] == 1;
				}
			}
			Assert.All(gotOne, Assert.True);
		}

		[Fact]
		public void TheRestIsHeldUntilTheYellowVoteIsOverWhoeverWonIt()
		{
			Game.Start("Alice", "Bob", "Carol");
			// A green grabbed before the yellow vote ends is not handed over.
			Game.Do("boss", "wait 8", "grab Bob 1");
			Assert.Equal(0, Items("Bob", ItemTier.Tier2));
			Assert.DoesNotContain("TELEPORTER DROPS", Game.Screen());

			// Ending the vote early still starts the split.
			Game.Do("click Force end vote");
			string card = Game.Screen();
			Assert.Contains("TELEPORTER DROPS  3 items", card);
			Assert.Contains("won a yellow", card);
		}

		[Fact]
		public void AStuckDropletTimesOutAndLandsFreeAfterTheSplitStarted()
		{
			Game.Start("Alice", "Bob", "Carol");
			// The stranded droplet keeps the split from starting when the vote is forced to end.
			Game.Do("strand 1", "boss", "wait 2", "click Force end vote", "wait 2");
			Assert.DoesNotContain("TELEPORTER DROPS", Game.Screen());

			Game.Do("wait 3");
			// After the timeout, the split starts with only the 2 droplets that landed.
			Assert.Contains("TELEPORTER DROPS  2 items", Game.Screen());
			// The droplet that lands late is outside the split, so Bob can simply pick it up.
			Game.Do("land", "grab Bob 3");
			Assert.Equal(1, Items("Bob", ItemTier.Tier2));
		}

		[Fact]
		public void ASecondBatchQueuesTheSkipKeyServesTheItemVoteFirstAndTheStageResolvesAll()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("boss", "wait 2", "click Force end vote", "boss", "wait 2");
			// While an item vote is open, the key skips that vote rather than taking a split
			// share.
			Game.Do("press BackQuote");
			Assert.Contains("you skipped", Game.Screen());
			Assert.Contains("0/3 chosen", Game.Screen());

			// With the vote over, the same key takes Alice's share of the split.
			Game.Do("click Force end vote", "press BackQuote");
			Assert.Matches("Alice \\(you.*taking share", Game.Screen());
			Game.Do("split Bob take", "split Carol take");
			// Finishing the first split brings up the queued second batch.
			Assert.Equal(1, Splits());
			Assert.Contains("TELEPORTER DROPS  3 items", Game.Screen());
			Assert.Contains("0/3 chosen", Game.Screen());

			// Leaving the stage settles the open split: 6 greens over two batches all reach
			// players.
			Game.Do("stage");
			Assert.Equal(2, Splits());
			Assert.Equal(6, new[] { "Alice", "Bob", "Carol" }.Sum(player => Items(player, ItemTier.Tier2)));
			Assert.DoesNotContain("TELEPORTER DROPS", Game.Screen());
		}

		[Fact]
		public void InvalidGiftsAreIgnoredNobodyTakingFreesTheItemsAndALeaversShareIsPooled()
		{
			Game.Start("Alice", "Bob", "Carol");
			// A gift to oneself sent as a choice is dropped and counts as no choice.
			Game.Do("boss", "wait 2", "click Force end vote", "split Carol give Carol");
			Assert.Contains("0/3 chosen", Game.Screen());
			Game.Do("split Bob reject", "split Carol reject", "click Reject");
			// Once everyone has rejected, the items are released for anyone to grab.
			Assert.True(Game.Said("Nobody took the teleporter items, so they're free for anyone."));
			Game.Do("grab Bob 1");
			Assert.Equal(1, Items("Bob", ItemTier.Tier2));

			// Alice won the yellow: 1/3 to Alice and 4/3 to Carol, with Bob's 4/3 shared between them.
			Game.Do("boss", "wait 2", "vote Alice Alice", "vote Bob Alice", "vote Carol Alice", "wait 3");
			// Alice never chose, so forcing the end counts her as keeping her share.
			Game.Do("leave Bob", "split Carol take", "click Force end split");
			Assert.Equal(1, Items("Alice", ItemTier.Tier2));
			Assert.Equal(2, Items("Carol", ItemTier.Tier2));
		}

		[Fact]
		public void OnlyTheTeleportersBossWithTheSplitOnCommandOffAndTwoPlayersMakesABatch()
		{
			Game.Start("Alice", "Bob", "Carol");
			// A boss other than the teleporter's, the split command on, and the switch off each
			// leave their 4 drops on the ground: 3 × 4 = 12.
			Game.Do("boss other", "wait 2", "command on", "boss", "wait 2", "command off", "set SplitDrops false", "boss", "wait 2");
			Assert.Equal("", Game.Screen());
			Assert.Equal(12, EngineHost.FindAll<GenericPickupController>().Count);

			// A lone player never gets a batch.
			Game.Start("Alice");
			Game.Do("boss", "wait 2");
			Assert.Equal("", Game.Screen());
		}

		[Fact]
		public void TheEndOfTheRunClearsTheSplit()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Ending the run clears the client's split state, so the next run starts its own card.
			Game.Do("boss", "wait 2", "click Force end vote", "end");
			Assert.False(SplitClientState.Active);

			Game.Start("Alice", "Bob", "Carol");
			Game.Do("boss", "wait 2", "click Force end vote");
			Assert.Contains("TELEPORTER DROPS", Game.Screen());
		}
	}
}
