// Stand-in for the game's pickups (RoR2): droplets that land a moment after they are thrown and
// become pickups, pickups that a player grabs (asked GetInteractability first, then AttemptGrant,
// which gives the item and removes the pickup, or leaves swapped-out equipment in its place), and
// the Recycler. Spawn, Grab and strandNext are the stand-in's own host side.
using System;
using System.Linq;
using UnityEngine;

namespace RoR2
{
	public struct UniquePickup
	{
		public PickupIndex pickupIndex;
		public bool isTempItem;
		public bool isRental;

		public UniquePickup(PickupIndex pickupIndex)
		{
			this.pickupIndex = pickupIndex;
			isTempItem = false;
			isRental = false;
		}
	}

	public enum Interactability { Disabled, ConditionsNotMet, Available }

	public class PickupDropletController : MonoBehaviour
	{
		public const float LandingSeconds = 1f;

		public UniquePickup pickup;
		float _landsAt;
		bool _stranded;

		// The stand-in's own: how many of the next droplets get stuck and never land.
		public static int strandNext;

		// The last argument is not used by this stand-in.
		public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool flag)
		{
			var gameObject = new GameObject("PickupDroplet");
			gameObject.transform.position = position;
			var droplet = gameObject.AddComponent<PickupDropletController>();
			droplet.pickup = pickup;
			droplet._landsAt = Time.time + LandingSeconds;
			droplet._stranded = strandNext > 0;
			strandNext = Math.Max(0, strandNext - 1);
		}

		void OnEnable() => On.RoR2.PickupDropletController.ChainOnEnable(self => { })(this);

		void Update()
		{
			if (!_stranded && Time.time >= _landsAt)
			{
				CreatePickup();
			}
		}

		// Lands: the pickup appears where the droplet is, and the droplet goes.
		public void CreatePickup() => On.RoR2.PickupDropletController.ChainCreatePickup(self =>
		{
			var info = new GenericPickupController.CreatePickupInfo { position = self.transform.position, pickup = self.pickup };
			GenericPickupController.CreatePickup(ref info);
			Destroy(self.gameObject);
		})(this);
	}

	public class GenericPickupController : MonoBehaviour
	{
		public struct CreatePickupInfo
		{
			public Vector3 position;
			public UniquePickup pickup;
		}

		public UniquePickup pickup;

		public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo) => On.RoR2.GenericPickupController.ChainCreatePickup((ref CreatePickupInfo info) =>
		{
			var gameObject = new GameObject("GenericPickup");
			gameObject.transform.position = info.position;
			var pickupController = gameObject.AddComponent<GenericPickupController>();
			pickupController.pickup = info.pickup;
			Console.WriteLine($"[world] {info.pickup.pickupIndex} lies on the ground");
			return pickupController;
		})(ref createPickupInfo);

		// A living player can take it.
		public Interactability GetInteractability(Interactor activator) => On.RoR2.GenericPickupController.ChainGetInteractability((self, interactor) =>
		{
			CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
			return body && body.healthComponent.alive ? Interactability.Available : Interactability.Disabled;
		})(this, activator);

		// The item goes into the body's inventory and the pickup goes. Equipment takes the active
		// slot, and as in the game the pickup stays, turned into what was held there, if anything.
		public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.ChainAttemptGrant((self, grantee) =>
		{
			UniquePickup granted = self.pickup;
			PickupDef def = PickupCatalog.GetPickupDef(granted.pickupIndex);
			Inventory inventory = grantee.inventory;
			EquipmentIndex held = EquipmentIndex.None;
			if (def.itemIndex != ItemIndex.None)
			{
				inventory.GiveItemPermanent(def.itemIndex);
			}
			else
			{
				var location = inventory.activeEquipmentLocation;
				held = inventory.GetEquipmentIndex(ref location);
				inventory.SetEquipmentIndex(def.equipmentIndex, ref location);
			}
			SendPickupMessage(grantee.master, granted);
			if (held != EquipmentIndex.None)
			{
				self.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(held));
				Console.WriteLine($"[world] {self.pickup.pickupIndex} lies on the ground");
			}
			else
			{
				Destroy(self.gameObject);
			}
		})(this, body);

		public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup)
		{
			NetworkUser user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
			Chat.Print($"{(user ? user.userName : master.name)} picked up {pickup.pickupIndex}");
		}

		#region Stand-in host side
		// Temporary and rental pickups too.
		public static GenericPickupController Spawn(UniquePickup pickup, Vector3 position)
		{
			var info = new CreatePickupInfo { position = position, pickup = pickup };
			return CreatePickup(ref info);
		}

		// A player tries to grab it the game's way; a refusal is printed and returned as false.
		public bool Grab(CharacterBody body)
		{
			Interactability interactability = GetInteractability(body.GetComponent<Interactor>());
			if (interactability != Interactability.Available)
			{
				Console.WriteLine($"[world] {pickup.pickupIndex} can't be picked up ({interactability})");
				return false;
			}
			AttemptGrant(body);
			return true;
		}
		#endregion
	}

	public class EquipmentSlot : MonoBehaviour
	{
		public CharacterBody characterBody;

		// The stand-in's own: the pickup the player is aiming at.
		public GenericPickupController targetPickup;

		// With the Recycler held and a pickup aimed at, that pickup becomes another of its kind.
		public bool FireRecycle() => On.RoR2.EquipmentSlot.ChainFireRecycle(self =>
		{
			Inventory inventory = self.characterBody ? self.characterBody.inventory : null;
			if (!inventory || inventory.GetEquipmentIndex() != RoR2Content.Equipment.Recycle.equipmentIndex || !self.targetPickup)
			{
				return false;
			}
			PickupDef current = PickupCatalog.GetPickupDef(self.targetPickup.pickup.pickupIndex);
			PickupDef[] sameKind = PickupCatalog.all.Where(def => def != current && IsSameKind(def, current)).ToArray();
			if (sameKind.Length == 0)
			{
				return false;
			}
			self.targetPickup.pickup.pickupIndex = sameKind[UnityEngine.Random.Range(0, sameKind.Length)].pickupIndex;
			return true;
		})(this);

		static bool IsSameKind(PickupDef def, PickupDef current)
		{
			if (current.itemIndex != ItemIndex.None)
			{
				return def.itemIndex != ItemIndex.None && def.itemTier == current.itemTier && !ItemCatalog.GetItemDef(def.itemIndex).hidden;
			}
			return def.equipmentIndex != EquipmentIndex.None && def.isLunar == current.isLunar && EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).canDrop;
		}
	}
}
