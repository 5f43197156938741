/*
 * Binds every option to the BepInEx config file and answers two questions for the vote code:
 * whether an item's tier is voted on, and whether an exemption reason applies. Init fills the
 * public ConfigEntry fields, grouped into sections such as Tiers, Exemptions, Voting and Client.
 * The lookup methods read each entry's Value at the moment they are called, so a changed Value is
 * seen on the next call. Init therefore has to run before any lookup.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace LootVote
{
	// All of the mod's configuration options, read in once at start-up by Init.
	internal static class LootVoteConfig
	{
		/// <summary>
		/// Section names used for the tier and exemption keys; changing one changes where BepInEx
		/// looks up those settings in the config file.
		/// </summary>
		const string _tiersSection = "Tiers";
		const string _exemptionsSection = "Exemptions";

		// Upper limits for the numeric options, which are clamped to the range
		// so a bad config value cannot exceed them.
		public const int MaxSoftReserveSlots = 10;
		public const int MaxVoteTimerSeconds = 300;
		public const int MaxFinalCountdownSeconds = 30;
		/// <summary>
		/// A float because MinimiseDelaySeconds is the only fractional option.
		/// </summary>
		public const float MaxMinimiseDelaySeconds = 10f;

		/// <summary>
		/// One switch per pickup tier; IsTierEnabled maps each pickup onto at most one of them.
		/// </summary>
		public static ConfigEntry<bool> White;
		public static ConfigEntry<bool> Green;
		public static ConfigEntry<bool> Red;
		public static ConfigEntry<bool> Boss;
		public static ConfigEntry<bool> Lunar;
		public static ConfigEntry<bool> Void;
		public static ConfigEntry<bool> Equipment;
		public static ConfigEntry<bool> LunarEquipment;
		public static ConfigEntry<bool> OtherTiers;

		/// <summary>
		/// Each of these maps to one ExemptReason in IsExemptionEnabled; AlreadyVoted and None have
		/// no switch.
		/// </summary>
		public static ConfigEntry<bool> ExemptPrintersAndCauldrons;
		public static ConfigEntry<bool> ExemptScrappers;
		public static ConfigEntry<bool> ExemptLunarPurchases;
		public static ConfigEntry<bool> ExemptPickerDrops;
		public static ConfigEntry<bool> ExemptWanderingChef;

		/// <summary>
		/// Vote rules; the timer and countdown are whole seconds, held between 0 and their Max
		/// constants by the acceptable ranges bound in Init.
		/// </summary>
		public static ConfigEntry<TieBreaker> TieBreak;
		public static ConfigEntry<int> VoteTimerSeconds;
		public static ConfigEntry<int> FinalCountdownSeconds;
		public static ConfigEntry<bool> VoidNeedsSelfVote;
		public static ConfigEntry<bool> LunarNeedsSelfVote;
		public static ConfigEntry<bool> EquipmentNeedsSelfVote;

		/// <summary>
		/// Per-player soft-reserve slot count, from 0 to MaxSoftReserveSlots.
		/// </summary>
		public static ConfigEntry<int> SoftReserveSlots;

		public static ConfigEntry<bool> SplitTeleporterDrops;

		public static ConfigEntry<bool> SoloTestMode;

		/// <summary>
		/// Client-side input and display options, bound in the Client section alongside the two
		/// minimise options below.
		/// </summary>
		public static ConfigEntry<KeyboardShortcut> OpenVoteKey;
		public static ConfigEntry<bool> NumberKeyVoting;
		public static ConfigEntry<bool> ShowItemCounts;
		public static ConfigEntry<KeyboardShortcut> SkipVoteKey;
		public static ConfigEntry<KeyboardShortcut> DeclineKey;
		public static ConfigEntry<bool> UseSteamAvatars;

		public static ConfigEntry<bool> MinimiseAfterVoting;
		/// <summary>
		/// The only float timing, clamped to the range 0 to MaxMinimiseDelaySeconds.
		/// </summary>
		public static ConfigEntry<float> MinimiseDelaySeconds;

		/// <summary>
		/// Binds every entry; each Bind reads the value saved under its section and key, or writes
		/// the default if none is there yet. The numeric ranges come from the Max constants above,
		/// so, for example, SlotsPerPlayer accepts 0 to 10 and FinalCountdownSeconds accepts 0 to
		/// 30.
		/// </summary>
		public static void Init(ConfigFile config)
		{
			White = BindTier(config, "White", false, "White (common) items trigger a vote.");
			Green = BindTier(config, "Green", true, "Green (uncommon) items trigger a vote.");
			Red = BindTier(config, "Red", true, "Red (legendary) items trigger a vote.");
			Boss = BindTier(config, "Boss", true, "Yellow (boss) items trigger a vote.");
			Lunar = BindTier(config, "Lunar", true, "Blue (lunar) items trigger a vote.");
			Void = BindTier(config, "Void", true, "Void items of every tier (white, green, red and yellow) trigger a vote.");
			Equipment = BindTier(config, "Equipment", true, "Orange equipment triggers a vote.");
			LunarEquipment = BindTier(config, "LunarEquipment", true, "Lunar equipment triggers a vote.");
			OtherTiers = BindTier(config, "OtherTiers", false, "Items of any other tier (e.g. from DLC or other mods) trigger a vote.");

			ExemptPrintersAndCauldrons = config.Bind(_exemptionsSection, "PrintersAndCauldrons", true, "Items from printers and cauldrons skip the vote, since the player paid with their own items.");
			ExemptScrappers = config.Bind(_exemptionsSection, "Scrappers", true, "Scrap from a scrapper skips the vote.");
			ExemptLunarPurchases = config.Bind(_exemptionsSection, "LunarPurchases", true, "Items bought with lunar coins (Bazaar shop and lunar pods) skip the vote.");
			ExemptPickerDrops = config.Bind(_exemptionsSection, "PotentialsAndEssences", true, "Items a player chooses from a void potential or Command essence skip the vote. This covers Void Fields and Void Seed rewards, Simulacrum, Halcyon shrines, Encrusted Caches and other pickers.");
			ExemptWanderingChef = config.Bind(_exemptionsSection, "WanderingChef", true, "Food cooked by the Wandering Chef from a player's own items skips the vote.");

			TieBreak = config.Bind("Voting", "TieBreaker", TieBreaker.Random, "How a tied vote is decided. Random: a random one of the tied players. Picker: the player who picked the item up, if they're tied; otherwise random. Soft reservers win ties either way.");
			LunarNeedsSelfVote = config.Bind("Voting", "LunarNeedsSelfVote", true, "Lunar items and lunar equipment (which have downsides) only go to a player who voted for themselves. If nobody did, the item is left for anyone to pick up.");
			VoidNeedsSelfVote = config.Bind("Voting", "VoidNeedsSelfVote", true, "Void items (which corrupt your normal items) only go to a player who voted for themselves. If nobody did, the item is left for anyone to pick up.");
			EquipmentNeedsSelfVote = config.Bind("Voting", "EquipmentNeedsSelfVote", true, "Equipment (which replaces the equipment you're holding) only goes to a player who voted for themselves. If nobody did, it is left for anyone to pick up. Lunar equipment follows LunarNeedsSelfVote instead.");
			// Defaults to 30 seconds, range 0 to 300.
			VoteTimerSeconds = config.Bind("Voting", "TimerSeconds", 30, new ConfigDescription(
				"Seconds before a vote ends with the votes cast so far. If nobody voted, a soft reserver gets the item, otherwise the player who picked it up. 0 waits for everyone to vote.",
				new AcceptableValueRange<int>(0, MaxVoteTimerSeconds)));
			FinalCountdownSeconds = config.Bind("Voting", "FinalCountdownSeconds", 2, new ConfigDescription(
				"Once everyone has voted, the vote ends after this many seconds (or sooner, if the timer has less left), so players can still change their minds. Changing a vote restarts the countdown. 0 ends it straight away.",
				new AcceptableValueRange<int>(0, MaxFinalCountdownSeconds)));

			SplitTeleporterDrops = config.Bind("Teleporter", "SplitDrops", true, "When the teleporter boss dies, its yellow items are voted on straight away and the rest are shared out with the split card (take your share, give it to someone, or reject it). Off: teleporter items are voted on like any other pickup.");

			SoftReserveSlots = config.Bind("SoftReserve", "SlotsPerPlayer", 3, new ConfigDescription(
				"How many items each player can soft-reserve with /sr. 0 turns soft reserves off.",
				new AcceptableValueRange<int>(0, MaxSoftReserveSlots)));

			// SoloTestMode is read each frame by the plugin's Update, which turns on the F2 to F7
			// debug keys only on the host.
			SoloTestMode = config.Bind("Debug", "SoloTestMode", false, "Run votes even when you are the only player, and enable debug keys on the host: F2 drops a random green item, F3 a random white, F4 a random equipment, F5 a fake teleporter reward (3 greens and a boss item), F6 a random void green, and F7 gives you a Recycler.");

			OpenVoteKey = config.Bind("Client", "OpenVoteKey", new KeyboardShortcut(KeyCode.V), "Shows the mouse cursor so you can click the vote card. Press again to hide it.");
			ShowItemCounts = config.Bind("Client", "ShowItemCounts", true, "Show each player's item counts per tier (white, green, red, yellow, lunar, void) under their name on the vote and split cards.");
			NumberKeyVoting = config.Bind("Client", "NumberKeyVoting", true, "Press 1-9 to vote for the player in that position on the vote card, without showing the cursor. Turn off if another mod uses the number keys.");
			SkipVoteKey = config.Bind("Client", "SkipVoteKey", new KeyboardShortcut(KeyCode.BackQuote), "Skip the current vote: the vote stops waiting for you and your name is struck through. Voting afterwards replaces the skip. On the teleporter split card it takes your share.");
			DeclineKey = config.Bind("Client", "DeclineKey", new KeyboardShortcut(KeyCode.X), "Say you don't want the item being voted on: it counts as your vote, your name turns red, and nobody can vote for you. Voting afterwards replaces it.");
			UseSteamAvatars = config.Bind("Client", "UseSteamAvatars", false, "Show players' Steam profile pictures on the cards instead of their character portraits.");

			MinimiseAfterVoting = config.Bind("Client", "MinimiseAfterVoting", true, "Once you've voted (or skipped or declined), shrink the vote card to just the item and who is winning. Changing your vote or showing the cursor opens it up again.");
			MinimiseDelaySeconds = config.Bind("Client", "MinimiseDelaySeconds", 1f, new ConfigDescription(
				"Seconds the vote card stays open after you vote before it shrinks.",
				new AcceptableValueRange<float>(0f, MaxMinimiseDelaySeconds)));
		}

		/// <summary>
		/// Decides from a pickup's kind whether it starts a vote. Equipment is checked first and
		/// split by whether it is lunar, then items are checked by tier. With default settings a
		/// white item returns false, since White defaults to off, while a green one returns true.
		/// </summary>
		public static bool IsTierEnabled(PickupDef def)
		{
			if (def.equipmentIndex != EquipmentIndex.None)
			{
				var equipmentDef = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);

				// A missing equipment def counts as normal equipment, not lunar.
				return equipmentDef && equipmentDef.isLunar ? LunarEquipment.Value : Equipment.Value;
			}

			switch (def.itemTier)
			{
				case ItemTier.Tier1:
					return White.Value;
				case ItemTier.Tier2:
					return Green.Value;
				case ItemTier.Tier3:
					return Red.Value;
				case ItemTier.Boss:
					return Boss.Value;
				case ItemTier.Lunar:
					return Lunar.Value;
				case ItemTier.VoidTier1:
				case ItemTier.VoidTier2:
				case ItemTier.VoidTier3:
				case ItemTier.VoidBoss:
					return Void.Value;
				// NoTier items never trigger a vote, whatever OtherTiers says; any tier not named
				// here, such as one added by another mod, follows OtherTiers.
				case ItemTier.NoTier:
					return false;
				default:
					return OtherTiers.Value;
			}
		}

		/// <summary>
		/// True for a pickup whose tier value lies from VoidTier1 through VoidBoss inclusive, so
		/// the test depends on ItemTier's numeric order. A pickup whose itemIndex is None never
		/// counts, even if it has a void tier.
		/// </summary>
		public static bool IsVoidItem(PickupDef def)
		{
			var tier = def.itemTier;

			return tier >= ItemTier.VoidTier1 && tier <= ItemTier.VoidBoss && def.itemIndex != ItemIndex.None;
		}

		/// <summary>
		/// Maps a reason to its config switch. AlreadyVoted is exempt regardless of config, while
		/// None and any other value never are.
		/// </summary>
		public static bool IsExemptionEnabled(ExemptReason reason)
		{
			switch (reason)
			{
				case ExemptReason.PrinterOrCauldron:
					return ExemptPrintersAndCauldrons.Value;
				case ExemptReason.Scrapper:
					return ExemptScrappers.Value;
				case ExemptReason.LunarPurchase:
					return ExemptLunarPurchases.Value;
				case ExemptReason.PickerDrop:
					return ExemptPickerDrops.Value;
				case ExemptReason.WanderingChef:
					return ExemptWanderingChef.Value;
				case ExemptReason.AlreadyVoted:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Binds a bool under the Tiers section with a plain string description, so the tier
		/// switches carry no value range.
		/// </summary>
		static ConfigEntry<bool> BindTier(ConfigFile config, string key, bool defaultValue, string description)
		{
			return config.Bind(_tiersSection, key, defaultValue, description);
		}
	}
}
