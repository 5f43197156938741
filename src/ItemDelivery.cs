using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
	// Hands an item out to the player who voted for it, however they are still
	// there: normally they grab the pickup, and if they are dead the item is
	// given straight to their inventory.
	internal static class ItemDelivery
	{
		// True while a pickup is being granted through this, so the pickup hook
		// passes it through instead of voting on it again.
		public static bool Delivering = false;

		/// <summary>
		/// Returns false only when the pickup, the recipient or their master is missing. Otherwise
		/// the item is handed out one way or the other and this returns true.
		/// </summary>
		public static bool Deliver(GenericPickupController pickupController, NetworkUser recipient)
		{
			if (!pickupController || !recipient || !recipient.master)
			{
				return false;
			}

			var master = recipient.master;
			var body = master.GetBody();

			// No body, or a dead one, means the item goes straight to the inventory.
			if (!body || !body.healthComponent || !body.healthComponent.alive)
			{
				GiveToDeadPlayer(pickupController, master);

				return true;
			}

			// Cleared in finally so a throwing grant cannot leave every later pickup skipping the
			// vote.
			Delivering = true;

			try
			{
				pickupController.AttemptGrant(body);
			}
			finally
			{
				Delivering = false;
			}

			// If the pickup still exists after the grant, it is marked so the next person to grab
			// it does not start a new vote.
			if (pickupController)
			{
				MarkFree(pickupController);
			}

			return true;
		}

		// Leaves a pickup that is already going to its owner alone: if someone
		// else grabs it first, it would otherwise be voted on all over again.
		public static void MarkFree(GenericPickupController pickupController)
		{
			ExemptionTracker.Mark(pickupController.gameObject, ExemptReason.AlreadyVoted);
		}

		static void GiveToDeadPlayer(GenericPickupController pickupController, CharacterMaster master)
		{
			var pickup = pickupController.pickup;

			var inventory = master.inventory;
			var pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);

			if (pickupDef.itemIndex != ItemIndex.None)
			{
				inventory.GiveItemPermanent(pickupDef.itemIndex);
			}
			else if (pickupDef.equipmentIndex != EquipmentIndex.None)
			{
				var args = Inventory.EquipmentLocationQueryArgs.defaultPickup;
				var location = inventory.FindBestEquipmentLocationOrCurrent(ref args);
				var previousEquipmentIndex = inventory.GetEquipmentIndex(ref location);

				inventory.SetEquipmentIndex(pickupDef.equipmentIndex, ref location);

				if (previousEquipmentIndex != EquipmentIndex.None)
				{
					// The replaced equipment is dropped as AlreadyVoted so it is not voted on
					// again.
					ExemptionTracker.DropExempt(new UniquePickup(PickupCatalog.FindPickupIndex(previousEquipmentIndex)), pickupController.transform.position, ExemptReason.AlreadyVoted);
				}
			}

			GenericPickupController.SendPickupMessage(master, pickup);

			// Destroyed after the message is sent, so the pickup cannot also be grabbed.
			Object.Destroy(pickupController.gameObject);
		}
	}
}
