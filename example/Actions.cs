/*
 * Turns one typed line into a player action on the running game and then lets the engine advance.
 * Do splits the line into words and handles quit, help, wait and press itself. It hands every
 * other action to Act and runs one engine frame afterwards. Act checks and converts its words
 * through small helpers that throw ActionException with a readable message. For actions of remote
 * players, Act builds the vote, split or soft-reserve network message that player's client would
 * send and sends it to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LootVote;
using LootVote.Networking;
using LootVote.SoftReserve;
using LootVote.Ui;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using EntityStates.MealPrep;
using EntityStates.Scrapper;

namespace Example
{
	/// <summary>
	/// Thrown for any line that cannot be carried out; its message says what was wrong, and for
	/// most cases it points at help.
	/// </summary>
	public class ActionException : Exception
	{
		public ActionException(string message) : base(message)
		{
		}
	}

	// The player actions the start takes, one a line. Remote players' votes, split choices and
	// soft-reserve requests go out as the network messages their clients would send. Every action
	// but wait and press is followed by one frame.
	public static class Actions
	{
		/// <summary>
		/// Printed as it stands by help. Nothing checks it against the cases in Act, so a new or
		/// changed action must be added here by hand.
		/// </summary>
		const string _help = @"settings                          the settings page
set <key> <value>                 change a setting on the settings page
start <you> [<player>...]         start a run; the first player is you, the host
join <player> | leave <player> | die <player>
spawn [temp|rental] <item> [near <player>]   a pickup appears near a player (you by default)
pickups                           the pickups lying on the ground, numbered
grab <player> [<pickup #>]        a player grabs a pickup (the newest by default)
vote <player> <player>|skip|decline [<vote id>]   a remote player's vote (on the open vote by default)
split <player> take|reject|give <player>   a remote player's split choice
wait <seconds>                    time passes
stage | end                       leave the stage for the next one | end the run
inventory <player>
screen                            your screen, and whether the cursor is shown
press <key>[+<key>...]            press keys for one frame (Unity key names: V, Alpha1, F5, LeftControl+X)
click <label> [<n>]               click the n-th button with this label or object name (Vote: a circle)
hover on|off | pause | unpause | passthrough
buy <cost type> <item>            a shop terminal drops (WhiteItem, GreenItem, RedItem, BossItem, Equipment, LunarItemOrEquipment, LunarCoin, Money)
chest <item> | lunarpod <item> | picker <item> | cook <item>
scrap <player> <item>             a player scraps an item from their inventory
recycler <player> | recycle <player> <pickup #>
boss [other]                      the teleporter's boss dies (other: a boss group that isn't the teleporter's)
command on|off                    the Command artifact
strand <n> | land                 the next n droplets never land | the stuck ones land now
chat <text>                       you type a line in the chat box (/sr ... included)
sr <player> add|remove|clear [<item>]   a remote player's soft-reserve request
reserves                          the soft reserves as your client holds them
quit";

		/// <summary>
		/// Returns false only for quit, so a caller's loop can stop on it; a blank line does
		/// nothing and returns true. An exception from Act, a parse or the engine passes straight
		/// to the caller, and then no frame runs for that line.
		/// </summary>
		public static bool Do(string line)
		{
			// RemoveEmptyEntries collapses runs of spaces, so "grab   bob" still gives the two
			// words "grab" and "bob".
			string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
			{
				return true;
			}
			// Everything after the action word, joined with single spaces: "spawn temp Soldier's
			// Syringe" gives "temp Soldier's Syringe". Actions whose item names contain spaces
			// read this instead of single words.
			string rest = string.Join(" ", words.Skip(1));
			switch (words[0].ToLowerInvariant())
			{
				case "quit":
					return false;
				case "help":
					Console.WriteLine(_help);
					return true;
				case "wait":
					// wait and press drive the engine themselves, so they skip the extra frame
					// that the default branch adds. A value that isn't a number makes float.Parse
					// throw FormatException, not ActionException.
					EngineHost.Wait(float.Parse(Word(words, 1)));
					return true;
				case "press":
					// "LeftControl+X" gives two keys, each matched by name ignoring case, and both
					// are held during the same single frame.
					EngineHost.Frame(Word(words, 1).Split('+').Select(Key).ToArray());
					return true;
				default:
					Act(words, rest);
					EngineHost.Frame();
					return true;
			}
		}

		/// <summary>
		/// Carries out one action without advancing the engine; Do runs the frame that follows.
		/// </summary>
		static void Act(string[] words, string rest)
		{
			switch (words[0].ToLowerInvariant())
			{
				case "settings":
					ModSettingsManager.Page().ForEach(Console.WriteLine);
					break;
				case "set":
					if (!ModSettingsManager.Change(Word(words, 1), Word(words, 2)))
					{
						// Word has already checked that words[1] and words[2] exist, so indexing
						// them here cannot fail.
						throw new ActionException($"the settings page has no {words[1]} that takes {words[2]}");
					}
					// Finds the entry by key, ignoring case, and prints its value as serialized
					// now; First throws if no entry has that key.
					Console.WriteLine($"{words[1]} is now {Loader.Plugin.Config.Entries.First(e => string.Equals(e.Definition.Key, words[1], StringComparison.OrdinalIgnoreCase)).GetSerializedValue()}");
					break;
				case "start":
					Run.Begin(words.Skip(1).ToArray());
					break;
				case "join":
					NetworkUser.Join(Word(words, 1));
					break;
				case "leave":
					Player(Word(words, 1)).Leave();
					break;
				case "die":
					Player(Word(words, 1)).master.Kill();
					break;
				case "spawn":
					Spawn(rest);
					break;
				case "pickups":
					// Pickups are numbered from 1 in FindAll's order. grab and recycle use the
					// same numbers, so a number stays valid only while that order is unchanged.
					List<GenericPickupController> pickups = Pickups();
					for (int i = 0; i < pickups.Count; i++)
					{
						Console.WriteLine($"{i + 1}. {pickups[i].pickup.pickupIndex}");
					}
					break;
				case "grab":
					Pickup(words, 2).Grab(Body(Word(words, 1)));
					break;
				case "vote":
					// Without a fourth word the vote goes to the id your own client holds; an
					// older id sent on purpose imitates a late message.
					Vote(Player(Word(words, 1)), Word(words, 2), words.Length > 3 ? int.Parse(words[3]) : VoteClientState.VoteId);
					break;
				case "split":
					// The fourth word is used only by give, as the player who receives the item.
					Split(Player(Word(words, 1)), Word(words, 2), words.Length > 3 ? words[3] : null);
					break;
				case "stage":
					Stage.Advance();
					break;
				case "end":
					Run.End();
					break;
				case "inventory":
					Console.WriteLine($"{words[1]}: {Player(Word(words, 1)).master.inventory.Describe()}");
					break;
				case "screen":
					Hud().Screen().ForEach(text => Console.WriteLine("| " + text));
					Console.WriteLine($"cursor: {(CursorOpener.anyOpen ? "shown" : "hidden")}");
					break;
				case "click":
					// A last word is taken as n only when a label comes before it: "click Take 2"
					// clicks the second Take button, but "click 2" looks for a button labelled 2.
					bool numbered = words.Length > 2 && int.TryParse(words[^1], out _);
					Click(numbered ? string.Join(" ", words.Skip(1).SkipLast(1)) : rest, numbered ? int.Parse(words[^1]) : 1);
					break;
				case "hover":
					// on points the local event system at the first active card; off points it at
					// null.
					LocalUserManager.GetFirstLocalUser().eventSystem.Point(Word(words, 1) == "on" ? HoveredCard() : null);
					break;
				case "pause":
				case "unpause":
					LocalUserManager.GetFirstLocalUser().SetPaused(words[0] == "pause");
					break;
				case "passthrough":
					Console.WriteLine($"movement passes through: {(LocalUserManager.GetFirstLocalUser().MovementPassesThrough() ? "yes" : "no")}");
					break;
				case "buy":
					// The item name starts at the third word. The cost type is matched ignoring
					// case, and an unknown name makes Enum.Parse throw ArgumentException, not
					// ActionException.
					DropSource.Place<ShopTerminalBehavior>(Item(string.Join(" ", words.Skip(2))), Enum.Parse<CostTypeIndex>(Word(words, 1), true), Near(null)).DropPickup(false);
					break;
				case "chest":
				case "lunarpod":
					// chest and lunarpod use the same code and differ only in the cost type placed
					// with the item.
					DropSource.Place<ChestBehavior>(Item(rest), words[0] == "chest" ? CostTypeIndex.Money : CostTypeIndex.LunarCoin, Near(null)).ItemDrop();
					break;
				case "picker":
					DropSource.Place<PickupPickerController>(Item(rest), CostTypeIndex.None, Near(null)).CreatePickup(new UniquePickup(Item(rest)));
					break;
				case "cook":
					new CookingToIdle { meal = Item(rest), position = Near(null) }.DropItem();
					break;
				case "scrap":
					Scrap(Player(Word(words, 1)), string.Join(" ", words.Skip(2)));
					break;
				case "recycler":
					// The Recycler goes into the player's active equipment slot; the location is
					// read first so the ref argument names that slot.
					var slot = Player(Word(words, 1)).master.inventory.activeEquipmentLocation;
					Player(words[1]).master.inventory.SetEquipmentIndex(RoR2Content.Equipment.Recycle.equipmentIndex, ref slot);
					break;
				case "recycle":
					EquipmentSlot equipmentSlot = Body(Word(words, 1)).equipmentSlot;
					equipmentSlot.targetPickup = Pickup(words, 2);
					// On success the same pickup object now holds its new index, so reading
					// targetPickup again shows what it turned into.
					Console.WriteLine(equipmentSlot.FireRecycle() ? $"[world] it is now {equipmentSlot.targetPickup.pickup.pickupIndex}" : "[world] nothing was recycled");
					break;
				case "boss":
					// Without "other", a stage with no teleporter fails instead of killing some
					// other group. The throw sits inside the conditional, so it runs only in that
					// case.
					BossGroup.Kill(rest == "other" ? null : TeleporterInteraction.instance ? TeleporterInteraction.instance.bossGroup : throw new ActionException("there is no teleporter"));
					break;
				case "command":
					CommandArtifactManager.IsCommandArtifactEnabled = Word(words, 1) == "on";
					break;
				case "strand":
					// Only the count is stored here; the droplet code reads it.
					PickupDropletController.strandNext = int.Parse(Word(words, 1));
					break;
				case "land":
					// Every droplet still in the air, stranded ones included, creates its pickup
					// in this same frame.
					EngineHost.FindAll<PickupDropletController>().ForEach(droplet => droplet.CreatePickup());
					break;
				case "chat":
					ChatBox.Type(rest);
					break;
				case "sr":
					// The item name starts at the fourth word and is empty for clear.
					Reserve(Player(Word(words, 1)), Word(words, 2), string.Join(" ", words.Skip(3)));
					break;
				case "reserves":
					foreach (SoftReserveEntry entry in SoftReserveClientState.Entries)
					{
						// The entries hold raw ints; wrapping each in PickupIndex makes it print
						// as an item.
						Console.WriteLine($"{entry.Name}: {string.Join(", ", entry.PickupIndices.Select(i => new PickupIndex(i)))} (of {SoftReserveClientState.SlotsPerPlayer})");
					}
					break;
				default:
					throw new ActionException($"no action {words[0]}; help lists them");
			}
		}

		/// <summary>
		/// Reports a missing word as an ActionException rather than an IndexOutOfRangeException.
		/// </summary>
		static string Word(string[] words, int index) => index < words.Length ? words[index] : throw new ActionException($"{words[0]} needs more: help lists what it takes");

		static KeyCode Key(string name) => Enum.TryParse(name, true, out KeyCode key) ? key : throw new ActionException($"no key called {name}");

		static NetworkUser Player(string name) => NetworkUser.Find(name) ?? throw new ActionException($"no player called {name}");

		/// <summary>
		/// Dead players have a master but no body, so actions that need a position fail here with a
		/// clear message.
		/// </summary>
		static CharacterBody Body(string name) => Player(name).master.GetBody() ?? throw new ActionException($"{name} has no body");

		static HUD Hud() => EngineHost.FindAll<HUD>().FirstOrDefault() ?? throw new ActionException("there is no HUD outside a run");

		static PickupIndex Item(string name)
		{
			PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(name);
			// PickupCatalog.FindPickupIndex gives PickupIndex.none for an unknown name, and that
			// becomes the error.
			return pickupIndex != PickupIndex.none ? pickupIndex : throw new ActionException($"no item called {name}");
		}

		// In front of a player: you by default.
		static Vector3 Near(string name)
		{
			// With no name given, the local user's cached body is used. A missing or destroyed
			// body fails Unity's bool test, so the spot falls back to Vector3.up.
			CharacterBody body = name != null ? Body(name) : LocalUserManager.GetFirstLocalUser().cachedBody;
			// Three units in front: a body at (10, 0, 0) facing +z gives (10, 0, 3).
			return body ? body.transform.position + body.transform.forward * 3f : Vector3.up;
		}

		static List<GenericPickupController> Pickups() => EngineHost.FindAll<GenericPickupController>();

		static GenericPickupController Pickup(string[] words, int index)
		{
			List<GenericPickupController> pickups = Pickups();
			// Without a number the count itself is used, so the newest, last pickup is chosen. 0,
			// too large a number or an empty list throws; a word that isn't a number makes
			// int.Parse throw FormatException.
			int number = index < words.Length ? int.Parse(words[index]) : pickups.Count;
			return number >= 1 && number <= pickups.Count ? pickups[number - 1] : throw new ActionException($"no pickup {number}; pickups lists them");
		}

		static void Spawn(string rest)
		{
			// "temp Soldier's Syringe near bob" gives parts "temp Soldier's Syringe" and "bob",
			// then kind "temp" and "Soldier's Syringe". An item name can't itself contain " near
			// ".
			string[] parts = rest.Split(" near ");
			string[] kind = parts[0].Split(' ', 2);
			bool temp = kind[0] == "temp", rental = kind[0] == "rental";
			// A bare "temp" or "rental" leaves an empty name, which Item rejects. Without either
			// word, the whole first part is the item name.
			var pickup = new UniquePickup(Item(temp || rental ? kind.ElementAtOrDefault(1) ?? "" : parts[0])) { isTempItem = temp, isRental = rental };
			GenericPickupController.Spawn(pickup, Near(parts.Length > 1 ? parts[1] : null));
		}

		static void Scrap(NetworkUser player, string itemName)
		{
			ItemIndex itemIndex = PickupCatalog.GetPickupDef(Item(itemName)).itemIndex;
			// The effective count is checked first, so a player without the item is refused before
			// anything is taken.
			if (player.master.inventory.GetItemCountEffective(itemIndex) == 0)
			{
				throw new ActionException($"{player.userName} has no {itemName}");
			}
			player.master.inventory.GiveItemPermanent(itemIndex, -1);
			// One item is taken away permanently, then the scrapper state's entry runs at a spot
			// in front of the player.
			new ScrappingToIdle { scrappedItem = itemIndex, position = Near(player.userName) }.OnEnter();
		}

		// The message the remote player's client sends from its vote card; a late one carries an
		// earlier vote's id.
		static void Vote(NetworkUser voter, string choice, int voteId)
		{
			// skip and decline map to VoteManager's reserved indices. Any other word is looked up
			// by name among the candidates your client holds, so the index matches the host's
			// order.
			int candidateIndex = choice == "skip" ? VoteManager.SkipVoteIndex
				: choice == "decline" ? VoteManager.DeclineVoteIndex
				: Candidate(VoteClientState.Candidates, choice);
			new VoteCastMessage { VoteId = voteId, VoterNetId = voter.netId, CandidateIndex = candidateIndex }.Send(NetworkDestination.Server);
		}

		// The message the remote player's client sends from its split card.
		static void Split(NetworkUser chooser, string choice, string target)
		{
			SplitChoice splitChoice = choice == "take" ? SplitChoice.Take : choice == "reject" ? SplitChoice.Reject : choice == "give" ? SplitChoice.Give : throw new ActionException("split takes take, reject or give");
			// Only give needs a target; take and reject send -1.
			int targetIndex = splitChoice == SplitChoice.Give ? Candidate(SplitClientState.Candidates, target ?? throw new ActionException("give to whom?")) : -1;
			// Unlike Vote, this always uses the split id your client holds now.
			new SplitChoiceMessage { SplitId = SplitClientState.SplitId, VoterNetId = chooser.netId, Choice = splitChoice, TargetIndex = targetIndex }.Send(NetworkDestination.Server);
		}

		static int Candidate(VoteCandidate[] candidates, string name)
		{
			// The name is matched ignoring case, and with duplicate names the first one wins.
			int index = Array.FindIndex(candidates, c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
			return index >= 0 ? index : throw new ActionException($"{name} is not a candidate");
		}

		// The request the remote player's client sends once it has resolved the item's name.
		static void Reserve(NetworkUser player, string action, string itemName)
		{
			SoftReserveAction reserveAction = Enum.TryParse(action, true, out SoftReserveAction parsed) ? parsed : throw new ActionException("sr takes add, remove or clear");
			// clear ignores any item name and sends PickupIndex.none's raw value.
			int pickupIndex = reserveAction == SoftReserveAction.Clear ? PickupIndex.none.value : Item(itemName).value;
			new SoftReserveRequestMessage { UserNetId = player.netId, Action = reserveAction, PickupIndex = pickupIndex }.Send(NetworkDestination.Server);
		}

		static void Click(string label, int n)
		{
			List<Button> buttons = Hud().FindButtons(label);
			// n counts from 1 among the buttons FindButtons returns, in that order.
			Button button = n >= 1 && n <= buttons.Count ? buttons[n - 1] : throw new ActionException($"no button {label} {n} on screen");
			LocalUserManager.GetFirstLocalUser().eventSystem.Click(button.gameObject);
		}

		/// <summary>
		/// Uses the first card tracker whose object is active in the hierarchy; hidden cards are
		/// passed over.
		/// </summary>
		static GameObject HoveredCard() => EngineHost.FindAll<CardHoverTracker>().FirstOrDefault(t => t.gameObject.activeInHierarchy)?.gameObject ?? throw new ActionException("no card on screen");
	}
}
