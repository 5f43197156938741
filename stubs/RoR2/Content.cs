// Stand-in for the game's content and catalogs (RoR2): a small content set with items of every
// tier (scrap, a hidden item and items of no tier among them), equipment including the Recycler,
// a lunar one and one that never drops, a few survivors, English names and descriptions, tier
// colours, and blank placeholder icons and portraits.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
	public enum ItemIndex { None = -1 }

	public enum EquipmentIndex { None = -1 }

	public enum BodyIndex { None = -1 }

	public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier }

	public class ItemDef : ScriptableObject
	{
		public ItemIndex itemIndex;
		public ItemTier tier;
		public bool hidden;
		public string nameToken;
		public string descriptionToken;
	}

	public class EquipmentDef : ScriptableObject
	{
		public EquipmentIndex equipmentIndex;
		public bool isLunar;
		public bool canDrop = true;
		public string nameToken;
		public string descriptionToken;
	}

	public class ItemTierDef : ScriptableObject
	{
		public ColorCatalog.ColorIndex colorIndex;
	}

	public static class ContentSet
	{
		// The stand-in's own content: English name, tier (null for equipment) and description.
		internal static readonly (string name, ItemTier tier, string description)[] items =
		{
			("Swift Boots", ItemTier.Tier1, "Move 14% faster."),
			("Medkit Patch", ItemTier.Tier1, "Heal 20 health 2 seconds after getting hurt."),
			("Sharp Whetstone", ItemTier.Tier1, "Critical strikes 10% more often."),
			("White Scrap", ItemTier.Tier1, "Printers use this in place of a white item."),
			("Hopping Feather", ItemTier.Tier2, "Gain an extra jump."),
			("Ember Ring", ItemTier.Tier2, "Strong hits set enemies on fire."),
			("Frost Ring", ItemTier.Tier2, "Strong hits freeze enemies."),
			("War Horn", ItemTier.Tier2, "Using equipment makes you attack faster for 8 seconds."),
			("Green Scrap", ItemTier.Tier2, "Printers use this in place of a green item."),
			("Blazing Halo", ItemTier.Tier3, "Enemies near you burn."),
			("Red Scrap", ItemTier.Tier3, "Printers use this in place of a red item."),
			("Titan Heart", ItemTier.Boss, "Gain 40 health and regenerate faster."),
			("Stone Gland", ItemTier.Boss, "Summon a stone guard to fight for you."),
			("Yellow Scrap", ItemTier.Boss, "Printers use this in place of a boss item."),
			("Glass Shard", ItemTier.Lunar, "Deal double damage, but have half your health."),
			("Void Lens", ItemTier.VoidTier1, "Strike harder against enemies above 90% health. Corrupts Sharp Whetstone."),
			("Void Ring", ItemTier.VoidTier2, "Strong hits collapse enemies. Corrupts Ember Ring and Frost Ring."),
			("Void Crown", ItemTier.VoidTier3, "Kills spread a void curse. Corrupts Blazing Halo."),
			("Void Heart", ItemTier.VoidBoss, "Gain a void guard. Corrupts Titan Heart."),
			("Hearty Stew", ItemTier.FoodTier, "A meal cooked from your own items: heal 50 health."),
			("Spent Elixir", ItemTier.NoTier, "An empty bottle. It did its job."),
			("Monster Boost", ItemTier.NoTier, "Makes monsters tougher."),
		};

		internal static readonly (string name, bool isLunar, bool canDrop, string description)[] equipment =
		{
			("Recycler", false, true, "Turn a pickup into another of its kind."),
			("Fire Bomb", false, true, "Throw a bomb that sets the ground on fire."),
			("Lunar Effigy", true, true, "Place an effigy that slows enemies, and you."),
			("Elite Aspect", false, false, "Become an elite."),
		};

		internal static readonly string[] survivors = { "Soldier", "Archer", "Engineer", "Swordsman" };

		// Every third icon is only reachable through an asset reference, as streamed icons are.
		internal static bool HasDirectIcon(int pickupValue) => pickupValue % 3 != 2;
	}

	public static class Language
	{
		static readonly Dictionary<string, string> _english = new Dictionary<string, string>();

		internal static void Add(string token, string text) => _english[token] = text;

		// An unknown token is shown as itself, as the game does.
		public static string GetString(string token) => token != null && _english.TryGetValue(token, out string text) ? text : token;
	}

	public static class ItemCatalog
	{
		static readonly List<ItemDef> _defs = new List<ItemDef>();

		static ItemCatalog()
		{
			foreach (var (name, tier, description) in ContentSet.items)
			{
				string token = "ITEM_" + Token(name);
				Language.Add(token + "_NAME", name);
				Language.Add(token + "_DESC", description);
				_defs.Add(new ItemDef
				{
					name = name,
					itemIndex = (ItemIndex)_defs.Count,
					tier = tier,
					hidden = name == "Monster Boost",
					nameToken = token + "_NAME",
					descriptionToken = token + "_DESC",
				});
			}
		}

		internal static string Token(string name) => new string(name.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

		public static IEnumerable<ItemIndex> allItems => _defs.Select(def => def.itemIndex);

		public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < _defs.Count ? _defs[(int)itemIndex] : null;

		// The stand-in's own: an item by its English name, ignoring case.
		public static ItemIndex FindItemIndex(string name) => _defs.FirstOrDefault(def => string.Equals(def.name, name, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? ItemIndex.None;
	}

	public static class EquipmentCatalog
	{
		static readonly List<EquipmentDef> _defs = new List<EquipmentDef>();

		static EquipmentCatalog()
		{
			foreach (var (name, isLunar, canDrop, description) in ContentSet.equipment)
			{
				string token = "EQUIPMENT_" + ItemCatalog.Token(name);
				Language.Add(token + "_NAME", name);
				Language.Add(token + "_DESC", description);
				_defs.Add(new EquipmentDef
				{
					name = name,
					equipmentIndex = (EquipmentIndex)_defs.Count,
					isLunar = isLunar,
					canDrop = canDrop,
					nameToken = token + "_NAME",
					descriptionToken = token + "_DESC",
				});
			}
		}

		/// <summary>
		/// Each read builds a new list that holds every equipment def, while in the game
		/// equipmentList is a single static list.
		/// </summary>
		public static List<EquipmentIndex> equipmentList => _defs.Select(def => def.equipmentIndex).ToList();

		public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => (int)equipmentIndex >= 0 && (int)equipmentIndex < _defs.Count ? _defs[(int)equipmentIndex] : null;

		// The stand-in's own: equipment by its English name, ignoring case.
		public static EquipmentIndex FindEquipmentIndex(string name) => _defs.FirstOrDefault(def => string.Equals(def.name, name, StringComparison.OrdinalIgnoreCase))?.equipmentIndex ?? EquipmentIndex.None;
	}

	public static class RoR2Content
	{
		public static class Equipment
		{
			public static EquipmentDef Recycle => EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("Recycler"));
		}
	}

	// Items come first, then equipment.
	public struct PickupIndex : IEquatable<PickupIndex>
	{
		public readonly int value;

		public PickupIndex(int value)
		{
			this.value = value < 0 ? -1 : value;
		}

		public static readonly PickupIndex none = new PickupIndex(-1);

		public bool isValid => PickupCatalog.GetPickupDef(this) != null;

		public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
		public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
		public bool Equals(PickupIndex other) => value == other.value;
		public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
		public override int GetHashCode() => value;
		public override string ToString() => PickupCatalog.GetPickupDef(this) is PickupDef def ? Language.GetString(def.nameToken) : "none";
	}

	public class PickupDef
	{
		public PickupIndex pickupIndex;
		public ItemIndex itemIndex = ItemIndex.None;
		public EquipmentIndex equipmentIndex = EquipmentIndex.None;
		public ItemTier itemTier = ItemTier.NoTier;
		public bool isLunar;
		public bool isBoss;
		public string nameToken;
		public Color baseColor;
		public Sprite iconSprite;

		internal Sprite streamedIcon;

		// The icon behind an asset reference, which loads on the next frame.
		public AssetOrDirectReference<Sprite> GetIconAODR(bool loadAsync, Action<Sprite> onLoaded, Action onReleased = null) =>
			new AssetOrDirectReference<Sprite>(streamedIcon, onLoaded);
	}

	public static class PickupCatalog
	{
		static readonly List<PickupDef> _defs = new List<PickupDef>();

		static PickupCatalog()
		{
			foreach (ItemIndex itemIndex in ItemCatalog.allItems)
			{
				ItemDef item = ItemCatalog.GetItemDef(itemIndex);
				Add(new PickupDef
				{
					itemIndex = itemIndex,
					itemTier = item.tier,
					isLunar = item.tier == ItemTier.Lunar,
					isBoss = item.tier == ItemTier.Boss,
					nameToken = item.nameToken,
					baseColor = ColorCatalog.GetColor(ItemTierCatalog.GetItemTierDef(item.tier)?.colorIndex ?? ColorCatalog.ColorIndex.None),
				});
			}
			foreach (EquipmentIndex equipmentIndex in EquipmentCatalog.equipmentList)
			{
				EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
				Add(new PickupDef
				{
					equipmentIndex = equipmentIndex,
					isLunar = equipment.isLunar,
					nameToken = equipment.nameToken,
					baseColor = ColorCatalog.GetColor(equipment.isLunar ? ColorCatalog.ColorIndex.LunarItem : ColorCatalog.ColorIndex.Equipment),
				});
			}
		}

		static void Add(PickupDef def)
		{
			def.pickupIndex = new PickupIndex(_defs.Count);
			var icon = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
			icon.name = Language.GetString(def.nameToken) + " icon";
			if (ContentSet.HasDirectIcon(_defs.Count))
			{
				def.iconSprite = icon;
			}
			else
			{
				def.streamedIcon = icon;
			}
			_defs.Add(def);
		}

		public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < _defs.Count ? _defs[pickupIndex.value] : null;

		public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => _defs.FirstOrDefault(def => def.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;

		public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => _defs.FirstOrDefault(def => def.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;

		// The stand-in's own: a pickup by its English name, ignoring case.
		public static PickupIndex FindPickupIndex(string name) => _defs.FirstOrDefault(def => string.Equals(Language.GetString(def.nameToken), name, StringComparison.OrdinalIgnoreCase))?.pickupIndex ?? PickupIndex.none;

		internal static IEnumerable<PickupDef> all => _defs;
	}

	public static class ItemTierCatalog
	{
		/// <summary>
		/// Each call builds a new ItemTierDef, so two calls for one tier never return the same
		/// object. The game hands back its registered tier defs instead.
		/// </summary>
		public static ItemTierDef GetItemTierDef(ItemTier tier)
		{
			switch (tier)
			{
				case ItemTier.Tier1: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.Tier1Item };
				case ItemTier.Tier2: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.Tier2Item };
				case ItemTier.Tier3: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.Tier3Item };
				case ItemTier.Boss: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.BossItem };
				case ItemTier.Lunar: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.LunarItem };
				case ItemTier.VoidTier1:
				case ItemTier.VoidTier2:
				case ItemTier.VoidTier3:
				case ItemTier.VoidBoss: return new ItemTierDef { colorIndex = ColorCatalog.ColorIndex.VoidItem };
				default: return null;
			}
		}
	}

	public static class ColorCatalog
	{
		public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, BossItem, LunarItem, VoidItem, Equipment }

		static readonly Color32[] _colors =
		{
			new Color32(255, 255, 255, 255),
			new Color32(255, 255, 255, 255),
			new Color32(119, 255, 23, 255),
			new Color32(228, 55, 55, 255),
			new Color32(255, 235, 50, 255),
			new Color32(48, 127, 255, 255),
			new Color32(237, 127, 205, 255),
			new Color32(255, 128, 0, 255),
		};

		public static Color32 GetColor(ColorIndex colorIndex) => _colors[(int)colorIndex];
	}

	public static class BodyCatalog
	{
		static readonly List<GameObject> _prefabs = new List<GameObject>();

		static BodyCatalog()
		{
			foreach (string survivor in ContentSet.survivors)
			{
				var prefab = new GameObject(survivor + "Body");
				prefab.SetActive(false);
				CharacterBody body = prefab.AddComponent<CharacterBody>();
				body.bodyIndex = (BodyIndex)_prefabs.Count;
				body.portraitIcon = new Texture2D(32, 32) { name = survivor + " portrait" };
				_prefabs.Add(prefab);
			}
		}

		public static int bodyCount => _prefabs.Count;

		public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < _prefabs.Count ? _prefabs[(int)bodyIndex] : null;

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)_prefabs.IndexOf(bodyPrefab);

		public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.GetComponent<CharacterBody>();
	}
}

namespace RoR2.ContentManagement
{
	// An asset that is either there already or loaded a frame later; the callback hears of it
	// unless the reference was reset first.
	public class AssetOrDirectReference<T> where T : UnityEngine.Object
	{
		Action<T> _onLoaded;

		public AssetOrDirectReference(T asset, Action<T> onLoaded)
		{
			_onLoaded = onLoaded;
			EngineHost.NextFrame(() =>
			{
				if (_onLoaded != null)
				{
					Result = asset;
					_onLoaded(asset);
				}
			});
		}

		public T Result { get; private set; }

		public bool IsLoaded() => Result;

		public void Reset()
		{
			_onLoaded = null;
			Result = null;
		}
	}
}
