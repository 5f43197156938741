using System.Linq;
using LootVote.Ui;
using RoR2;
using UnityEngine;
using Xunit;

namespace LootVote.Tests
{
	public class ExemptionTests
	{
		// How many pickups are locked for a vote, running or queued.
		static int Voted() => VoteManager.Pending().Count();

		static string[] Lying() => EngineHost.FindAll<GenericPickupController>().Select(p => VoteManager.PickupName(p.pickup.pickupIndex)).ToArray();

		[Fact]
		public void APrinterDropIsGrabbedFreelyWhileAChestDropIsVotedOn()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("buy GreenItem Hopping Feather", "chest Ember Ring", "wait 2", "grab Alice 1");
			Assert.Equal(1, Game.Count("Alice", "Hopping Feather"));
			Assert.Equal(0, Voted());

			Game.Do("grab Bob 1");
			Assert.Equal(1, Voted());
			Assert.Contains("Ember Ring", Game.Screen());
			Assert.Contains("0/3 voted", Game.Screen());

			Game.Do("vote Bob Bob", "vote Carol Bob", "press Alpha1", "wait 3");
			Assert.Equal(1, Game.Count("Bob", "Ember Ring"));
			Assert.True(Game.Said("Bob won Ember Ring (3 of 3 votes)"));
			Assert.Empty(Lying());
		}

		[Fact]
		public void TheCostDecidesWhichShopAndChestDropsAreFree()
		{
			Game.Start("Alice", "Bob");
			// Item costs and lunar coins are exempt; money is not, at a shop or a chest.
			Game.Do("buy RedItem Blazing Halo", "buy LunarItemOrEquipment Glass Shard", "buy LunarCoin Frost Ring", "lunarpod Ember Ring",
				"buy Money War Horn", "chest Hopping Feather", "wait 2", "grab Alice 6", "grab Alice 5", "grab Alice 4", "grab Alice 3", "grab Alice 2", "grab Alice 1");
			Assert.Equal(new[] { 1, 1, 1, 1, 0, 0 }, new[] { "Blazing Halo", "Glass Shard", "Frost Ring", "Ember Ring", "War Horn", "Hopping Feather" }.Select(item => Game.Count("Alice", item)));
			Assert.Equal(new[] { "War Horn", "Hopping Feather" }, Lying());
			Assert.Equal(2, Voted());
		}

		[Fact]
		public void EachExemptionHoldsOnlyWhileItsSwitchIsOn()
		{
			Game.Start("Alice", "Bob");
			Game.Player("Alice").master.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex("Ember Ring"), 2);
			string[] drops = { "buy WhiteItem Frost Ring", "scrap Alice Ember Ring", "lunarpod Glass Shard", "picker Void Ring", "cook Hearty Stew" };
			string[] grabs = { "wait 2", "grab Bob 5", "grab Bob 4", "grab Bob 3", "grab Bob 2", "grab Bob 1" };
			Game.Do("set OtherTiers true");
			Game.Do(drops);
			Game.Do(grabs);
			Assert.Equal(0, Voted());
			Assert.Equal(1, Game.Count("Bob", "Hearty Stew"));
			Assert.Equal(1, Game.Count("Bob", "Green Scrap"));

			// A switch turned off applies to drops already marked, as well as new ones.
			Game.Do(drops);
			Game.Do("wait 2", "set PrintersAndCauldrons false", "set Scrappers false", "set LunarPurchases false", "set PotentialsAndEssences false", "set WanderingChef false");
			Game.Do(grabs);
			Assert.Equal(5, Voted());
			Assert.Contains("4 more queued", Game.Screen());
			Assert.Equal(1, Game.Count("Bob", "Hearty Stew"));
		}

		[Fact]
		public void ADecidedItemIsNeverVotedOnAgain()
		{
			Game.Start("Alice", "Bob", "Carol");
			// Nobody wanted it: it is freed for good.
			Game.Do("spawn Ember Ring", "grab Bob", "vote Bob decline", "vote Carol decline", "press X", "wait 3");
			Assert.True(Game.Said("Nobody wanted Ember Ring, so anyone can pick it up."));
			Game.Do("grab Carol");
			Assert.Equal(1, Game.Count("Carol", "Ember Ring"));

			// A dead winner gets it in the inventory; the equipment it replaces drops free.
			Game.Do("set Equipment false", "spawn Fire Bomb near Bob", "grab Bob", "set Equipment true", "spawn Recycler", "grab Alice", "vote Bob Bob", "vote Carol Bob", "press Alpha2", "die Bob", "wait 3");
			Assert.True(Game.Said("Bob won Recycler"));
			Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Recycler"), Game.Player("Bob").master.inventory.GetEquipmentIndex());
			Game.Do("wait 2", "grab Carol");
			Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fire Bomb"), Game.Player("Carol").master.inventory.GetEquipmentIndex());
			Assert.Equal(0, Voted());
		}

		[Fact]
		public void RecyclingTheItemUnderVoteRestartsItsVote()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("recycler Bob", "chest Ember Ring", "wait 2", "grab Alice", "vote Bob Alice", "vote Carol Alice");
			int voteId = VoteClientState.VoteId;

			Game.Do("recycle Bob 1");
			string recycled = Lying().Single();
			Assert.NotEqual("Ember Ring", recycled);
			Assert.NotEqual(voteId, VoteClientState.VoteId);
			Assert.True(Game.Said($"Bob recycled Ember Ring into {recycled}. The vote starts again."));
			Assert.Contains("RECYCLED from Ember Ring", Game.Screen());
			Assert.StartsWith(recycled, Game.Screen());
			// The earlier votes are gone: the first new one is alone.
			Game.Do("press Alpha1");
			Assert.Contains("1/3 voted", Game.Screen());
		}

		[Fact]
		public void RecyclingIntoAnItemThatIsNotVotedOnFreesIt()
		{
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("recycler Bob", "chest Ember Ring", "chest Blazing Halo", "chest Hopping Feather", "wait 2", "grab Alice 1", "grab Carol 2", "grab Carol 3");

			// Queued: it leaves the queue and lies free.
			Game.Do("set Red false", "recycle Bob 2");
			Assert.EndsWith("It isn't voted on, so anyone can pick it up.", Chat.log.Last());
			Assert.Contains("1 more queued", Game.Screen());
			Game.Do("grab Alice 2");
			Assert.Equal(2, Lying().Length);
			Assert.Equal(2, Voted());

			// Under vote: it is freed and the next vote starts.
			Game.Do("set Green false", "recycle Bob 1");
			Assert.Equal(1, Voted());
			Assert.StartsWith("Hopping Feather", Game.Screen());
			Game.Do("grab Carol 1");
			Assert.Single(Lying());
		}

		[Fact]
		public void ARecycledHeldOrQueuedPickupKeepsItsNewItem()
		{
			Game.Start("Alice", "Bob");
			// A green held for the teleporter split is dealt as what it became.
			Game.Do("recycler Bob", "boss", "wait 2", "click Force end vote", "recycle Bob 1");
			string held = Lying()[0];
			Assert.Matches($"^Bob recycled .+ into {held}\\.$", Chat.log.Last());
			Game.Do("split Bob reject", "click Take my share");
			Assert.Equal(2, Game.Player("Alice").master.inventory.GetTotalItemCountOfTier(ItemTier.Tier2));
			Assert.True(Game.Count("Alice", held) > 0);

			// A queued one is voted on as its new item, marked recycled, when its turn comes.
			Game.Do("chest Ember Ring", "chest Blazing Halo", "wait 2", "grab Alice 1", "grab Alice 2", "recycle Bob 2");
			string queued = Lying()[1];
			Assert.Equal($"Bob recycled Blazing Halo into {queued}.", Chat.log.Last());
			Assert.DoesNotContain("RECYCLED", Game.Screen());
			Game.Do("click Force end vote");
			Assert.StartsWith(queued, Game.Screen());
			Assert.Contains("RECYCLED from Blazing Halo", Game.Screen());
		}
	}
}
