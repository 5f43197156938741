using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote.Ui
{
	/// <summary>
	/// Item counts for the player behind each vote option, one number per item tier in
	/// that tier's colour.
	///
	/// Every label keeps all the numbers in the same order and the same colours, with zero
	/// counts dimmed rather than hidden, which is what makes a row of numbers like this
	/// actually readable.
	///
	/// The void tiers are folded into a single count.
	/// </summary>
	internal static class ItemCounts
	{
		// Shown even when the count is zero, so each colour keeps its place.
		private static readonly ItemTier[] _shownTiers = new ItemTier[]
		{
			ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.Lunar
		};
		private static readonly ItemTier[] _voidTiers = new ItemTier[]
		{
			ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss
		};

		// Alpha appended to the colour of a zero count to dim it.
		private const string _zeroAlpha = "55";

		private class TrackedLabel
		{
			public HGTextMeshProUGUI Text;
			public NetworkInstanceId UserNetId;
			public PickupIndex FocusPickup;
		}

		/// <summary>
		/// Destroyed labels compare as false and are pruned on every Track and every inventory
		/// change.
		/// </summary>
		private static readonly List<TrackedLabel> _labels = new List<TrackedLabel>();

		public static void Init()
		{
			// Each call adds another handler, so this must run only once.
			Inventory.onInventoryChangedGlobal += OnInventoryChanged;
		}

		/// <summary>
		/// Keeps a label's numbers up to date as the candidate's inventory changes. Passes
		/// <paramref name="focusPickup"/> so the item being voted on can have its own count
		/// after the numbers.
		/// </summary>
		public static void Track(HGTextMeshProUGUI text, NetworkInstanceId userNetId, PickupIndex focusPickup)
		{
			// Labels from destroyed cards are pruned first, so the list only grows with live ones.
			_labels.RemoveAll(label => !label.Text);
			_labels.Add(new TrackedLabel { Text = text, UserNetId = userNetId, FocusPickup = focusPickup });
			text.text = Text(userNetId, focusPickup);
		}

		/// <summary>
		/// The count line for one player, with every tier shown even at 0:
		/// "0  0  1  0  0  0   has 2", the last part being how many of the focus pickup they
		/// own. Empty when the player has no inventory.
		/// </summary>
		public static string Text(NetworkInstanceId userNetId, PickupIndex focusPickup)
		{
			Inventory inventory = FindInventory(userNetId);
			if (!inventory)
			{
				// No matching user, or a user with no master, gives an empty line.
				return "";
			}

			List<string> numbers = new List<string>();
			foreach (ItemTier tier in _shownTiers)
			{
				numbers.Add(Number(inventory.GetTotalItemCountOfTier(tier), tier));
			}

			// The void tiers are summed into one number, shown in a void tier's colour.
			int voidCount = 0;
			foreach (ItemTier tier in _voidTiers)
			{
				voidCount += inventory.GetTotalItemCountOfTier(tier);
			}
			// The summed void count takes VoidTier2's colour.
			numbers.Add(Number(voidCount, ItemTier.VoidTier2));

			// Six numbers, two spaces apart, always in this order: Tier1, Tier2, Tier3, Boss,
			// Lunar, void.
			string text = string.Join("  ", numbers);

			// The count of the item actually being voted on, only when they have some.
			int owned = OwnedCount(inventory, focusPickup);
			if (owned > 0)
			{
				text += string.Format("   <color=#{0}>has {1}</color>", ColorUtility.ToHtmlStringRGB(Color.white), owned);
			}

			return text;
		}

		private static int OwnedCount(Inventory inventory, PickupIndex pickupIndex)
		{
			PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
			// An invalid pickup index has no def and counts as 0.
			if (pickupDef == null)
			{
				return 0;
			}

			if (pickupDef.itemIndex != ItemIndex.None)
			{
				return inventory.GetItemCountEffective(pickupDef.itemIndex);
			}
			// Equipment counts as 1 only when it is in the slot GetEquipmentIndex reports.
			if (pickupDef.equipmentIndex != EquipmentIndex.None && inventory.GetEquipmentIndex() == pickupDef.equipmentIndex)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// A count in its tier's colour, dimmed while it is zero so the non-zero ones stand out.
		/// </summary>
		private static string Number(int count, ItemTier colourTier)
		{
			ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(colourTier);
			// Falls back to white when the tier has no def.
			Color color = tierDef ? (Color)ColorCatalog.GetColor(tierDef.colorIndex) : Color.white;
			// A zero in white gives "<color=#FFFFFF55>0</color>".
			return string.Format("<color=#{0}{1}>{2}</color>", ColorUtility.ToHtmlStringRGB(color), count > 0 ? "" : _zeroAlpha, count);
		}

		private static Inventory FindInventory(NetworkInstanceId userNetId)
		{
			foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
			{
				if (user && user.netId == userNetId)
				{
					return user.master ? user.master.inventory : null;
				}
			}
			return null;
		}

		/// <summary>
		/// Fires for every inventory in the game, not just the candidate's, so it is checked
		/// against the inventory it actually belongs to.
		/// </summary>
		private static void OnInventoryChanged(Inventory inventory)
		{
			_labels.RemoveAll(label => !label.Text);
			if (_labels.Count == 0 || !inventory)
			{
				return;
			}

			CharacterMaster master = inventory.GetComponent<CharacterMaster>();
			// Inventories with no player controller, such as monsters', have no user and are
			// ignored.
			NetworkUser user = master && master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
			if (!user)
			{
				return;
			}

			foreach (TrackedLabel label in _labels)
			{
				if (label.UserNetId == user.netId)
				{
					// Each label keeps its own focus pickup, so two cards for one player can show
					// different "has" counts.
					label.Text.text = Text(user.netId, label.FocusPickup);
				}
			}
		}
	}
}
