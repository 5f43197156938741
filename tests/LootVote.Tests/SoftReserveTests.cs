/*
 * Plays out soft reserves through the scripted Game. Typed chat commands and "sr <player>"
 * requests go in, and the test reads the resulting chat log, vote screen, inventories and the
 * client-side SoftReserveClientState entries. A new Game.Start begins each test. The tests cover
 * name matching, host refusals and who hears of them, slot limits, removing and clearing, how
 * reserves change votes and tie-breaks, and resyncing on a new run, stage or join.
 */
using System;
using System.IO;
using System.Linq;
using LootVote.Networking;
using LootVote.SoftReserve;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using Xunit;

namespace LootVote.Tests
{
	public class SoftReserveTests
	{
		// What the host printed meanwhile, where messages to other players' clients show.
		static string Printed(Action action)
		{
			TextWriter console = Console.Out;
			var printed = new StringWriter();
			Console.SetOut(printed);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(console);
			}
			return printed.ToString();
		}

		/// <summary>
		/// Single throws unless the player has exactly one synced entry. An empty result therefore
		/// means the entry exists and holds no reserves.
		/// </summary>
		static int[] ReservesOf(string player) =>
			SoftReserveClientState.Entries.Single(entry => entry.UserNetId == Game.Player(player).netId).PickupIndices;

		/// <summary>
		/// Gives -1 for a name that is not in the catalog, because FindPickupIndex falls back to
		/// PickupIndex.none.
		/// </summary>
		static int Index(string item) => PickupCatalog.FindPickupIndex(item).value;

		[Fact]
		public void ATypedReserveMakesAWhiteItemAVoteThatTheReserverWinsOnATie()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("chat /sr swift", "chat /sr list");
			Assert.True(Game.Said("Alice soft-reserved Swift Boots (1/3)."));
			Assert.True(Game.Said("Alice (1/3): 1. Swift Boots"));
			// The /sr command itself is never echoed to chat as a player line.
			Assert.False(Game.Said("Alice: /sr"));

			// Bob reserved it too, so his grab is voted on though whites are off.
			Game.Do("sr Bob add Swift Boots", "spawn Swift Boots near Bob", "grab Bob");
			Assert.Contains("SOFT RESERVED", Game.Screen());
			Assert.Contains("1  Alice (you)", Game.Screen());
			// Alice votes for herself on option 1, Carol votes for herself and Bob skips. That is
			// a 1–1 tie, which the reserver Alice wins.
			Game.Do("press Alpha1", "vote Carol Carol", "vote Bob skip", "wait 3");
			Assert.Equal(1, Game.Count("Alice", "Swift Boots"));
			Assert.True(Game.Said("Alice won Swift Boots (won the tie-break)."));
		}

		[Fact]
		public void OnlySrIsTheCommandItPrintsHelpAndWorksOnlyDuringARun()
		{
			Game.Start("Alice", "Bob");
			Game.Do("chat /sr", "chat /sr HELP");
			// "/sr" and "/sr HELP" both print the help, so the help line appears twice; the
			// subcommand ignores case.
			Assert.Equal(2, Chat.log.Count(line => line == "/sr <item> reserves an item: it is always voted on, and you win ties."));
			Assert.Contains("/sr list  ·  /sr remove <item or slot #>  ·  /sr clear", Chat.log);

			Game.Do("chat /srx hello");
			// A command that only starts with /sr is not the command and passes through as
			// ordinary chat.
			Assert.Equal("Alice: /srx hello", Chat.log.Last());

			Game.Do("end", "chat /sr swift");
			Assert.Equal("Soft reserves can only be made during a run.", Chat.log.Last());
			Assert.DoesNotContain(Chat.log, line => line.Contains(": /sr ") || line.EndsWith(": /sr"));
		}

		[Fact]
		public void NamesMatchExactlyThenByStartThenByContentsAndSeveralGiveSuggestions()
		{
			Game.Start("Alice", "Bob");
			// Case, punctuation and rich text count for nothing.
			Game.Do("chat /sr <b>HOPPING</b> feather!!");
			Assert.True(Game.Said("Alice soft-reserved Hopping Feather (1/3)."));

			// Stone Gland starts with "st"; Sharp Whetstone and Hearty Stew only contain it.
			Game.Do("chat /sr st");
			Assert.True(Game.Said("Alice soft-reserved Stone Gland (2/3)."));

			Game.Do("chat /sr ring");
			Assert.Equal("Did you mean: Ember Ring, Frost Ring, Void Ring?", Chat.log.Last());
			Game.Do("chat /sr a");
			// No name starts with "a", so matching falls back to names that contain it. Fifteen
			// droppable ones do, in catalog order, so the first five are listed and the rest are
			// counted as "and 10 more".
			Assert.Equal("Did you mean: Medkit Patch, Sharp Whetstone, White Scrap, Hopping Feather, War Horn and 10 more?", Chat.log.Last());

			// Hidden, tierless and never-dropping ones are not offered; the query is shown as typed.
			foreach (string name in new[] { "Monster Boost", "Spent Elixir", "Elite Aspect", "<i>zz" })
			{
				Game.Do("chat /sr " + name);
				Assert.Equal($"No item called \"{name}\".", Chat.log.Last());
			}
			// Only the two accepted reserves remain, in the order they were made.
			Assert.Equal(new[] { Index("Hopping Feather"), Index("Stone Gland") }, ReservesOf("Alice"));
		}

		[Fact]
		public void TheHostRefusesWhatItCannotTakeAndOnlyTheAskerHearsOfIt()
		{
			Game.Start("Alice", "Bob");
			Game.Do("set SlotsPerPlayer 2", "chat /sr swift boots", "chat /sr swift boots", "chat /sr feather", "chat /sr halo");
			Assert.True(Game.Said("You've already reserved Swift Boots."));
			Assert.True(Game.Said("Alice soft-reserved Hopping Feather (2/2)."));
			// The second "swift boots" is refused as a duplicate. "halo" is refused because
			// Hopping Feather filled the second of two slots.
			Assert.True(Game.Said("All 2 of your reserve slots are used. Use /sr remove first."));

			// Bob's accepted change is announced to all and synced; his refusals go to him alone.
			Game.Do("sr Bob add Swift Boots");
			Assert.True(Game.Said("Bob soft-reserved Swift Boots (1/2)."));
			Assert.Equal(new[] { Index("Swift Boots") }, ReservesOf("Bob"));
			Chat.log.Clear();
			var notUsable = new SoftReserveRequestMessage { UserNetId = Game.Player("Bob").netId, Action = SoftReserveAction.Add, PickupIndex = 999 };
			string printed = Printed(() =>
			{
				Game.Do("sr Bob add Swift Boots", "sr Bob remove Glass Shard");
				// PickupIndex 999 lies past the end of the catalog, so the host cannot resolve it
				// to a reservable pickup.
				notUsable.Send(NetworkDestination.Server);
			});
			// Refusals go only to Bob's client, printed as "[to Bob]", and nothing reaches the
			// shared chat log.
			Assert.Empty(Chat.log);
			// White's tier colour 255,255,255 gives #FFFFFF. The lunar colour 48,127,255 gives
			// #307FFF, as in the next line.
			Assert.Contains("[to Bob] SoftReserveFeedbackMessage Text=<style=cEvent>You've already reserved <color=#FFFFFF>Swift Boots</color>.</style>", printed);
			Assert.Contains("[to Bob] SoftReserveFeedbackMessage Text=<style=cEvent>You haven't reserved <color=#307FFF>Glass Shard</color>.</style>", printed);
			Assert.Contains("[to Bob] SoftReserveFeedbackMessage Text=<style=cEvent>That item can't be reserved.</style>", printed);

			// 0 slots turns reserves off: requests are refused and a reserved white is not voted on.
			Game.Do("set SlotsPerPlayer 0", "chat /sr boots");
			Assert.Equal("Soft reserves are turned off by the host.", Chat.log.Last());
			Game.Do("spawn Swift Boots near Bob", "grab Bob");
			Assert.Equal(1, Game.Count("Bob", "Swift Boots"));
		}

		[Fact]
		public void RemoveTakesASlotOrOneOfYourOwnNamesAndClearEmptiesThem()
		{
			Game.Start("Alice", "Bob");
			Game.Do("sr Bob add Ember Ring", "chat /sr swift", "chat /sr feather", "chat /sr halo", "chat /sr remove");
			Assert.Equal("Usage: /sr remove <item or slot #>", Chat.log.Last());
			Game.Do("chat /sr remove 4");
			// Slot 4 is refused because Alice holds only three.
			Assert.Equal("Pick a slot from 1 to 3.", Chat.log.Last());
			Game.Do("chat /sr remove 2", "chat /sr list");
			Assert.True(Game.Said("Alice removed their reserve on Hopping Feather."));
			// Removing slot 2 renumbers the list, so Blazing Halo moves up to 2.
			Assert.True(Game.Said("Alice (2/3): 1. Swift Boots, 2. Blazing Halo"));
			Assert.True(Game.Said("Bob (1/3): 1. Ember Ring"));

			// Bob's Ember Ring is not Alice's to remove.
			Game.Do("chat /sr remove ring");
			// Remove matches only against the asker's own reserves, so Bob's Ember Ring does not
			// count.
			Assert.Equal("No item called \"ring\".", Chat.log.Last());
			Game.Do("chat /sr remove HALO");
			Assert.Equal(new[] { Index("Swift Boots") }, ReservesOf("Alice"));

			Game.Do("chat /sr clear");
			Assert.True(Game.Said("Alice cleared their soft reserves."));
			Assert.Empty(ReservesOf("Alice"));
			Game.Do("chat /sr remove 1");
			Assert.Equal("You have no soft reserves.", Chat.log.Last());
			Game.Do("chat /sr clear");
			// Both remove and clear give the same reply when there is nothing to act on.
			Assert.Equal("You have no soft reserves.", Chat.log.Last());
			Assert.Equal(new[] { Index("Ember Ring") }, ReservesOf("Bob"));
		}

		[Fact]
		public void ASoleReserverTakesTheirsOutrightAndReserversWinTiesAndUnvotedItems()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("sr Bob add Hopping Feather", "spawn Hopping Feather near Bob", "grab Bob");
			// Bob is the only reserver, so he gets the item at once, with no vote.
			Assert.True(Game.Said("Bob took their soft-reserved Hopping Feather."));
			Assert.Equal(1, Game.Count("Bob", "Hopping Feather"));

			// Carol picked it up, so without the reserve the Picker rule would give it to her.
			Game.Do("chat /sr swift", "set TieBreaker Picker", "spawn Swift Boots near Carol", "grab Carol");
			Assert.Contains("1  Alice (you)", Game.Screen());
			Game.Do("press Alpha1", "vote Carol Carol", "vote Bob skip", "wait 3");
			// The reserve overrides the Picker tie-break, which would otherwise favour Carol.
			Assert.True(Game.Said("Alice won Swift Boots (won the tie-break)."));

			// Nobody votes: the reserver gets it, not the one who picked it up.
			Game.Do("set TimerSeconds 5", "spawn Swift Boots near Carol", "grab Carol", "wait 6");
			Assert.True(Game.Said("Alice won Swift Boots (nobody voted)."));
			// Alice now has two: the one from the tie-break above and this unvoted one. Carol, who
			// picked both up, has none.
			Assert.Equal(2, Game.Count("Alice", "Swift Boots"));
			Assert.Equal(0, Game.Count("Carol", "Swift Boots"));
		}

		[Fact]
		public void ARunStartsWithNoReservesAndEachStageOrJoinResyncs()
		{
			Game.Start("Alice", "Bob");
			Game.Do("chat /sr swift");
			Game.Start("Alice", "Bob");
			Game.Do("chat /sr list");
			// The second Game.Start begins a new run, which drops Alice's reserve from the first.
			Assert.Equal("Nobody has soft-reserved anything yet.", Chat.log.Last());
			// Alice's reserve from the last run would make this a vote.
			Game.Do("spawn Swift Boots near Bob", "grab Bob");
			Assert.Equal(1, Game.Count("Bob", "Swift Boots"));

			Game.Do("set SlotsPerPlayer 5", "stage");
			// A new stage, and then a player joining, each push the current slot limit out to the
			// client state.
			Assert.Equal(5, SoftReserveClientState.SlotsPerPlayer);
			Game.Do("set SlotsPerPlayer 4", "join Carol");
			Assert.Equal(4, SoftReserveClientState.SlotsPerPlayer);
		}
	}
}
