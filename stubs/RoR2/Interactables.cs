// Stand-in for the game's interactables whose drops the plug-in watches (RoR2, EntityStates):
// shop terminals with their cost, chests and lunar pods, pickers, the scrapper, the cooking
// station, and the teleporter's boss group. Each drops through
// PickupDropletController.CreatePickupDroplet. Place and Kill are the stand-in's own host side.
using System.Linq;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;

namespace RoR2
{
	public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, BossItem, LunarItemOrEquipment }

	public class PurchaseInteraction : MonoBehaviour
	{
		public CostTypeIndex costType;
	}

	// Something that drops what it holds a little above itself.
	public abstract class DropSource : MonoBehaviour
	{
		public UniquePickup pickup;

		internal static void Drop(UniquePickup dropped, Vector3 position, float sideways = 0f) =>
			PickupDropletController.CreatePickupDroplet(dropped, position + Vector3.up * 2f, Vector3.up * 20f + new Vector3(sideways, 0f, 0f), false);

		#region Stand-in host side
		// Puts one down, holding a pickup and paid for with a cost type.
		public static T Place<T>(PickupIndex pickupIndex, CostTypeIndex costType, Vector3 position) where T : DropSource
		{
			var gameObject = new GameObject(typeof(T).Name);
			gameObject.transform.position = position;
			gameObject.AddComponent<PurchaseInteraction>().costType = costType;
			var source = gameObject.AddComponent<T>();
			source.pickup = new UniquePickup(pickupIndex);
			return source;
		}
		#endregion
	}

	public class ShopTerminalBehavior : DropSource
	{
		public void DropPickup(bool isDuplicated) =>
			On.RoR2.ShopTerminalBehavior.ChainDropPickup((self, duplicated) => Drop(self.pickup, self.transform.position))(this, isDuplicated);
	}

	public class ChestBehavior : DropSource
	{
		public void ItemDrop() => On.RoR2.ChestBehavior.ChainItemDrop(self => Drop(self.pickup, self.transform.position))(this);
	}

	// A void potential or Command essence: the player picks one of its options.
	public class PickupPickerController : DropSource
	{
		public void CreatePickup(UniquePickup chosen) =>
			On.RoR2.PickupPickerController.ChainCreatePickup((self, option) => Drop(option, self.transform.position))(this, chosen);
	}

	public class BossGroup : MonoBehaviour
	{
		// One green for each connected player, then a boss item, spread side by side.
		public void DropRewards() => On.RoR2.BossGroup.ChainDropRewards(self =>
		{
			Run run = Run.instance;
			int players = PlayerCharacterMasterController.instances.Count(p => p.isConnected);
			for (int i = 0; i < players; i++)
			{
				Drop(run.availableTier2DropList[UnityEngine.Random.Range(0, run.availableTier2DropList.Count)], self, i - 1);
			}
			Drop(run.availableBossDropList[UnityEngine.Random.Range(0, run.availableBossDropList.Count)], self, players);
		})(this);

		static void Drop(PickupIndex pickupIndex, BossGroup self, float sideways) =>
			DropSource.Drop(new UniquePickup(pickupIndex), self.transform.position, sideways * 8f);

		#region Stand-in host side
		// The boss dies and its group drops. Not the teleporter's unless given as it.
		public static void Kill(BossGroup bossGroup) => (bossGroup ? bossGroup : new GameObject("BossGroup").AddComponent<BossGroup>()).DropRewards();
		#endregion
	}

	public class TeleporterInteraction : MonoBehaviour
	{
		public static TeleporterInteraction instance;

		public BossGroup bossGroup;
	}
}

namespace RoR2.Artifacts
{
	public static class CommandArtifactManager
	{
		// Set by the host when the run's artifacts are chosen.
		public static bool IsCommandArtifactEnabled { get; set; }
	}
}

namespace EntityStates
{
	public abstract class EntityState
	{
		// The stand-in's own: where the state's machine stands.
		public Vector3 position;

		public virtual void OnEnter()
		{
		}
	}
}

namespace EntityStates.Scrapper
{
	// The scrapper finishing: it drops the scrap of the scrapped item's tier.
	public class ScrappingToIdle : EntityState
	{
		public ItemIndex scrappedItem;

		public override void OnEnter() => On.EntityStates.Scrapper.ScrappingToIdle.ChainOnEnter(self =>
		{
			string scrap = ItemCatalog.GetItemDef(self.scrappedItem).tier switch
			{
				ItemTier.Tier2 => "Green Scrap",
				ItemTier.Tier3 => "Red Scrap",
				ItemTier.Boss => "Yellow Scrap",
				_ => "White Scrap",
			};
			DropSource.Drop(new UniquePickup(PickupCatalog.FindPickupIndex(scrap)), self.position);
		})(this);
	}
}

namespace EntityStates.MealPrep
{
	// The cooking station finishing: it drops the meal it cooked.
	public class CookingToIdle : EntityState
	{
		public PickupIndex meal;

		public void DropItem() => On.EntityStates.MealPrep.CookingToIdle.ChainDropItem(self => DropSource.Drop(new UniquePickup(self.meal), self.position))(this);
	}
}
