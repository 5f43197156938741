using System.Collections.Generic;
using System.Linq;
using LootVote.Ui;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LootVote.Tests
{
	public class CardTests
	{
		// Three players; Bob picks up an item of a voted tier, so Alice (you) votes on her card.
		static void StartVote(string item = "Ember Ring")
		{
			Game.Start("Alice", "Bob", "Carol");
			MPEventSystem eventSystem = LocalUserManager.GetFirstLocalUser().eventSystem;
			eventSystem.SetSelectedGameObject(null);
			eventSystem.Point(null);
			Game.Do("spawn " + item, "grab Bob");
		}

		static VoteCard Card() => EngineHost.FindAll<VoteCard>().Single();

		// The live components of a type on the vote card, in build order.
		static List<T> OnCard<T>(string name) where T : MonoBehaviour =>
			EngineHost.FindAll<T>().Where(c => c.name == name && c.gameObject.activeInHierarchy && c.transform.IsChildOf(Card().transform)).ToList();

		// A player's row, found by the name shown on it.
		static Transform Row(string player) => OnCard<HGTextMeshProUGUI>("Name").Single(t => t.text.Contains(player)).transform.parent.parent;

		static string CountsText(string player) => OnCard<HGTextMeshProUGUI>("ItemCounts").Single(t => t.transform.IsChildOf(Row(player))).text;

		// The face-down cards showing behind the front one, nearest first.
		static IEnumerable<string> BackCards() => new[] { "QueuedCard1", "QueuedCard2", "QueuedCard3" }.Where(name => OnCard<Image>(name).Any());

		static bool Passes() => LocalUserManager.GetFirstLocalUser().MovementPassesThrough();

		[Fact]
		public void AVoteOpensTheCardAndANumberKeyVotesOnIt()
		{
			StartVote();
			string screen = Game.Screen();
			foreach (string expected in new[] { "Ember Ring  Strong hits set enemies on fire.", "1  Bob (picked it up)", "2  Alice (you)", "3  Carol", "waiting  [0]",
				"0/3 voted  ·  30s left  ·  1-3 or [V] to vote  ·  [`] to skip  ·  [X] to decline", "[Force end vote]" })
			{
				Assert.Contains(expected, screen);
			}

			Game.Do("press Alpha2");
			Assert.Contains("2  Alice (you)  0  0  0  0  0  0  voted  [1]", Game.Screen());
			Assert.Contains("1/3 voted  ·  30s left  ·  1-3 or [V] to change vote", Game.Screen());

			Game.Do("vote Bob Alice", "vote Carol Alice", "wait 2.5");
			Assert.Equal(1, Game.Count("Alice", "Ember Ring"));
			Assert.Equal("", Game.Screen());
		}

		[Fact]
		public void TheCardShowsStripsQueuedCardsIconsAndTheTimer()
		{
			StartVote("Hopping Feather");
			Game.Do("spawn Ember Ring", "grab Carol", "spawn Frost Ring", "grab Carol");
			// The direct sprite; two votes queued behind, each a face-down card.
			Assert.Equal("Hopping Feather icon", OnCard<Image>("Icon").Single().sprite.name);
			Assert.Equal(new[] { "QueuedCard1", "QueuedCard2" }, BackCards());
			Assert.Contains("2 more queued", Game.Screen());
			Game.Do("wait 1.2");
			Assert.Contains("29s left", Game.Screen());
			Assert.True(OnCard<Image>("Fill").Single().rectTransform.anchorMax.x < 1f);

			// The host ends it at once; the next one comes up with its icon through an asset reference.
			Game.Do("click Force end vote");
			Assert.True(Game.Said("won Hopping Feather"));
			Assert.Equal("Ember Ring icon", OnCard<Image>("Icon").Single().sprite.name);
			Assert.Contains("1 more queued", Game.Screen());
			Assert.Equal(new[] { "QueuedCard1" }, BackCards());

			StartVote("Fire Bomb");
			Assert.Contains("EQUIPMENT: vote for yourself to claim it", Game.Screen());
			StartVote("Glass Shard");
			Assert.Contains("LUNAR ITEM: vote for yourself to claim it", Game.Screen());
			StartVote("Void Ring");
			Assert.Contains("VOID ITEM: vote for yourself to claim it", Game.Screen());

			// A reserver is listed first, so the 1 key is theirs.
			Game.Start("Alice", "Bob", "Carol");
			Game.Do("chat /sr Frost Ring", "spawn Frost Ring", "grab Bob");
			Assert.Contains("Frost Ring  Strong hits freeze enemies.\nSOFT RESERVED\n1  Alice (you)", Game.Screen());
			Game.Do("recycler Bob", "spawn Hopping Feather", "grab Bob", "press V", "click Force end vote", "recycle Bob");
			Assert.Contains("RECYCLED from Hopping Feather", Game.Screen());
		}

		[Fact]
		public void KeysAndClicksCastTheLocalVote()
		{
			StartVote();
			Game.Do("press BackQuote");
			Assert.Contains("2  Alice (you)  0  0  0  0  0  0  skipped", Game.Screen());
			Assert.Contains("you skipped  ·  1-3 or [V] to vote instead  ·  [X] to decline", Game.Screen());
			Game.Do("press X");
			Assert.Contains("2  Alice (you)  0  0  0  0  0  0  declined", Game.Screen());
			Assert.Contains("you declined  ·  1-3 or [V] to vote instead  ·  [`] to skip", Game.Screen());

			// The open key shows the cursor; a click votes and puts it away again.
			Game.Do("press V");
			Assert.True(CursorOpener.anyOpen);
			Assert.Contains("click a circle to vote instead", Game.Screen());
			Game.Do("click Vote 3");
			Assert.False(CursorOpener.anyOpen);
			Assert.Contains("3  Carol  0  0  0  0  0  0  waiting  [1]", Game.Screen());

			// Ctrl and Alt together keep the skip key from skipping; Ctrl alone does not.
			Game.Do("press LeftControl+LeftAlt+BackQuote");
			Assert.DoesNotContain("you skipped", Game.Screen());
			Game.Do("press LeftControl+BackQuote");
			Assert.Contains("you skipped", Game.Screen());
		}

		[Fact]
		public void ADeclinedCandidateCannotBeVotedFor()
		{
			StartVote();
			Game.Do("press Alpha1", "vote Bob decline");
			// Alice's vote for Bob is taken back, and his circle can't be clicked or keyed.
			Assert.Contains("1  Bob (picked it up)  0  0  0  0  0  0  declined  [0 (disabled)]", Game.Screen());
			Assert.Contains("1/3 voted  ·  30s left  ·  1-3 or [V] to vote  ·", Game.Screen());
			Game.Do("press V", "click Vote 1", "press Alpha1");
			Assert.Contains("1/3 voted", Game.Screen());
			Assert.Contains("2  Alice (you)  0  0  0  0  0  0  waiting  [0]", Game.Screen());

			// Her own circle stays open to her after she declines.
			Game.Do("press X", "click Vote 2");
			Assert.Contains("2  Alice (you)  0  0  0  0  0  0  voted  [1]", Game.Screen());
		}

		[Fact]
		public void TheCardMinimisesAfterTheDelayAndOpensWithTheCursor()
		{
			StartVote();
			Game.Do("wait 2");
			Assert.Contains("Strong hits set enemies on fire.", Game.Screen());

			Game.Do("press Alpha1", "wait 0.8");
			Assert.Contains("Strong hits set enemies on fire.", Game.Screen());
			Game.Do("wait 0.3");
			Assert.Equal("Ember Ring  Bob is winning (1 vote)  [V] to change", Game.Screen());
			Assert.Equal(40f, OnCard<LayoutElement>("Icon").Single().preferredWidth);

			Game.Do("press V");
			Assert.Contains("1  Bob (picked it up)", Game.Screen());
			// Putting the cursor away waits the delay again.
			Game.Do("press V", "wait 0.8");
			Assert.Contains("[Force end vote]", Game.Screen());
			Game.Do("wait 0.3");
			Assert.DoesNotContain("[Force end vote]", Game.Screen());

			Game.Do("set MinimiseAfterVoting false", "press Alpha3", "wait 2");
			Assert.Contains("3  Carol  0  0  0  0  0  0  waiting  [1]", Game.Screen());
		}

		[Fact]
		public void KeysAreIgnoredWhileTypingOrPaused()
		{
			StartVote();
			LocalUser user = LocalUserManager.GetFirstLocalUser();
			GameObject field = new GameObject("ChatInput").AddComponent<TMP_InputField>().gameObject;
			user.eventSystem.SetSelectedGameObject(field);
			Game.Do("press V", "press Alpha1", "press BackQuote", "press X");
			Assert.False(CursorOpener.anyOpen);
			Assert.Contains("0/3 voted", Game.Screen());
			user.eventSystem.SetSelectedGameObject(null);
			Object.Destroy(field);
			Game.Do("pause", "press V", "press Alpha1", "press BackQuote", "press X");
			Assert.False(CursorOpener.anyOpen);
			Assert.Contains("0/3 voted", Game.Screen());

			// Once unpaused, and with a button rather than a text field selected, keys work again.
			Game.Do("unpause");
			user.eventSystem.SetSelectedGameObject(OnCard<MPButton>("Vote")[0].gameObject);
			Game.Do("press Alpha3");
			Assert.Contains("3  Carol  0  0  0  0  0  0  waiting  [1]", Game.Screen());
		}

		[Fact]
		public void MovementPassesThroughOnlyWhileThePointerIsOverAnOpenCard()
		{
			StartVote();
			Assert.True(Passes());
			Game.Do("press V");
			Assert.False(Passes());
			Game.Do("hover on");
			Assert.True(Passes());
			Game.Do("pause");
			Assert.False(Passes());
			Game.Do("unpause");
			Assert.True(Passes());

			// A selected button holds the keyboard; putting the cursor away and back drops it.
			LocalUserManager.GetFirstLocalUser().eventSystem.SetSelectedGameObject(OnCard<MPButton>("Force end vote").Single().gameObject);
			Assert.False(Passes());
			Game.Do("press V", "press V");
			Assert.True(Passes());
			Game.Do("hover off");
			Assert.False(Passes());

			// When the vote ends the card hides and the cursor goes.
			Game.Do("hover on", "click Force end vote");
			Assert.Equal("", Game.Screen());
			Assert.False(CursorOpener.anyOpen);
		}

		[Fact]
		public void ItemCountsFollowInventoriesAndAvatarsReplacePortraits()
		{
			StartVote();
			Inventory bob = Game.Player("Bob").master.inventory;
			Assert.Equal("<color=#FFFFFF55>0</color>  <color=#77FF1755>0</color>  <color=#E4373755>0</color>  <color=#FFEB3255>0</color>  <color=#307FFF55>0</color>  <color=#ED7FCD55>0</color>", CountsText("Bob"));

			// The void tiers fold into one number; "has" counts the item under vote.
			bob.GiveItemPermanent(ItemCatalog.FindItemIndex("Void Lens"));
			bob.GiveItemPermanent(ItemCatalog.FindItemIndex("Void Ring"));
			bob.GiveItemPermanent(ItemCatalog.FindItemIndex("Ember Ring"), 2);
			Assert.Equal("<color=#FFFFFF55>0</color>  <color=#77FF17>2</color>  <color=#E4373755>0</color>  <color=#FFEB3255>0</color>  <color=#307FFF55>0</color>  <color=#ED7FCD>2</color>   <color=#FFFFFF>has 2</color>", CountsText("Bob"));
			Assert.Contains("<color=#FFFFFF55>0</color>  <color=#77FF1755>0</color>", CountsText("Carol"));

			Assert.All(OnCard<RawImage>("Portrait"), portrait => Assert.EndsWith(" portrait", portrait.texture.name));
			Game.Do("set ShowItemCounts false", "set UseSteamAvatars true", "press Alpha1", "wait 0.1");
			Assert.Empty(OnCard<HGTextMeshProUGUI>("ItemCounts"));
			// Three rows and Alice's portrait behind Bob's name, each an avatar.
			Assert.Equal(4, OnCard<RawImage>("Portrait").Count(portrait => portrait.texture.name.StartsWith("avatar ")));
			Assert.Equal("avatar " + Game.Player("Bob").id.value, Row("Bob").GetComponentInChildren<RawImage>().texture.name);
		}

		[Fact]
		public void AVoteThatDecidesTheVoteAtOnceIsNotCarriedToTheNextOne()
		{
			StartVote("Hopping Feather");
			Game.Do("set FinalCountdownSeconds 0", "spawn Ember Ring", "grab Carol", "vote Bob Carol", "vote Carol Carol", "press Alpha2");
			Assert.True(Game.Said("Carol won Hopping Feather"));
			Assert.Contains("1-3 or [V] to vote  ·  [`] to skip", Game.Screen());
		}
	}
}
