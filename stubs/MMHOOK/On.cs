// Stand-in for MMHOOK's On.* hook events: for each hooked game method, an event whose handlers
// wrap the stand-in's own original method. The handler added last runs first and is handed the
// next inner one as orig; the innermost orig is the original. The stand-in's methods run through
// these chains.
using System;
using System.Linq;
using Game = global::RoR2;

namespace On
{
	/// <summary>
	/// Unlike MMHOOK, whose events detour the game method itself as soon as a handler is added,
	/// these events only hold delegates. A hook runs only where the result of a Chain method is
	/// called.
	/// </summary>
	internal static class HookChain
	{
		public static TOrig Build<THook, TOrig>(THook hooks, TOrig original, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
		{
			TOrig current = original;
			foreach (THook hook in hooks?.GetInvocationList().Cast<THook>() ?? Enumerable.Empty<THook>())
			{
				current = wrap(hook, current);
			}
			return current;
		}
	}
}

namespace On.RoR2
{
	public static class GenericPickupController
	{
		public delegate void orig_AttemptGrant(Game.GenericPickupController self, Game.CharacterBody body);
		public delegate void hook_AttemptGrant(orig_AttemptGrant orig, Game.GenericPickupController self, Game.CharacterBody body);
		public static event hook_AttemptGrant AttemptGrant;
		internal static orig_AttemptGrant ChainAttemptGrant(orig_AttemptGrant original) =>
			HookChain.Build(AttemptGrant, original, (hook, next) => (self, body) => hook(next, self, body));

		public delegate Game.Interactability orig_GetInteractability(Game.GenericPickupController self, Game.Interactor activator);
		public delegate Game.Interactability hook_GetInteractability(orig_GetInteractability orig, Game.GenericPickupController self, Game.Interactor activator);
		public static event hook_GetInteractability GetInteractability;
		internal static orig_GetInteractability ChainGetInteractability(orig_GetInteractability original) =>
			HookChain.Build(GetInteractability, original, (hook, next) => (self, activator) => hook(next, self, activator));

		public delegate Game.GenericPickupController orig_CreatePickup(ref Game.GenericPickupController.CreatePickupInfo createPickupInfo);
		public delegate Game.GenericPickupController hook_CreatePickup(orig_CreatePickup orig, ref Game.GenericPickupController.CreatePickupInfo createPickupInfo);
		public static event hook_CreatePickup CreatePickup;
		internal static orig_CreatePickup ChainCreatePickup(orig_CreatePickup original) =>
			HookChain.Build(CreatePickup, original, (hook, next) => (ref Game.GenericPickupController.CreatePickupInfo info) => hook(next, ref info));
	}

	public static class PickupDropletController
	{
		public delegate void orig_OnEnable(Game.PickupDropletController self);
		public delegate void hook_OnEnable(orig_OnEnable orig, Game.PickupDropletController self);
		public static event hook_OnEnable OnEnable;
		internal static orig_OnEnable ChainOnEnable(orig_OnEnable original) =>
			HookChain.Build(OnEnable, original, (hook, next) => self => hook(next, self));

		public delegate void orig_CreatePickup(Game.PickupDropletController self);
		public delegate void hook_CreatePickup(orig_CreatePickup orig, Game.PickupDropletController self);
		public static event hook_CreatePickup CreatePickup;
		internal static orig_CreatePickup ChainCreatePickup(orig_CreatePickup original) =>
			HookChain.Build(CreatePickup, original, (hook, next) => self => hook(next, self));
	}

	public static class EquipmentSlot
	{
		public delegate bool orig_FireRecycle(Game.EquipmentSlot self);
		public delegate bool hook_FireRecycle(orig_FireRecycle orig, Game.EquipmentSlot self);
		public static event hook_FireRecycle FireRecycle;
		internal static orig_FireRecycle ChainFireRecycle(orig_FireRecycle original) =>
			HookChain.Build(FireRecycle, original, (hook, next) => self => hook(next, self));
	}

	public static class ShopTerminalBehavior
	{
		public delegate void orig_DropPickup_bool(Game.ShopTerminalBehavior self, bool isDuplicated);
		public delegate void hook_DropPickup_bool(orig_DropPickup_bool orig, Game.ShopTerminalBehavior self, bool isDuplicated);
		public static event hook_DropPickup_bool DropPickup_bool;
		internal static orig_DropPickup_bool ChainDropPickup(orig_DropPickup_bool original) =>
			HookChain.Build(DropPickup_bool, original, (hook, next) => (self, isDuplicated) => hook(next, self, isDuplicated));
	}

	public static class ChestBehavior
	{
		public delegate void orig_ItemDrop(Game.ChestBehavior self);
		public delegate void hook_ItemDrop(orig_ItemDrop orig, Game.ChestBehavior self);
		public static event hook_ItemDrop ItemDrop;
		internal static orig_ItemDrop ChainItemDrop(orig_ItemDrop original) =>
			HookChain.Build(ItemDrop, original, (hook, next) => self => hook(next, self));
	}

	public static class PickupPickerController
	{
		public delegate void orig_CreatePickup_UniquePickup(Game.PickupPickerController self, Game.UniquePickup pickup);
		public delegate void hook_CreatePickup_UniquePickup(orig_CreatePickup_UniquePickup orig, Game.PickupPickerController self, Game.UniquePickup pickup);
		public static event hook_CreatePickup_UniquePickup CreatePickup_UniquePickup;
		internal static orig_CreatePickup_UniquePickup ChainCreatePickup(orig_CreatePickup_UniquePickup original) =>
			HookChain.Build(CreatePickup_UniquePickup, original, (hook, next) => (self, pickup) => hook(next, self, pickup));
	}

	public static class BossGroup
	{
		public delegate void orig_DropRewards(Game.BossGroup self);
		public delegate void hook_DropRewards(orig_DropRewards orig, Game.BossGroup self);
		public static event hook_DropRewards DropRewards;
		internal static orig_DropRewards ChainDropRewards(orig_DropRewards original) =>
			HookChain.Build(DropRewards, original, (hook, next) => self => hook(next, self));
	}

	public static class LocalUser
	{
		public delegate Game.UI.UIInputPassthrough orig_GetUIPassthrough(Game.LocalUser self);
		public delegate Game.UI.UIInputPassthrough hook_GetUIPassthrough(orig_GetUIPassthrough orig, Game.LocalUser self);
		public static event hook_GetUIPassthrough GetUIPassthrough;
		internal static orig_GetUIPassthrough ChainGetUIPassthrough(orig_GetUIPassthrough original) =>
			HookChain.Build(GetUIPassthrough, original, (hook, next) => self => hook(next, self));
	}
}

namespace On.RoR2.UI
{
	public static class HUD
	{
		public delegate void orig_Awake(Game.UI.HUD self);
		public delegate void hook_Awake(orig_Awake orig, Game.UI.HUD self);
		public static event hook_Awake Awake;
		internal static orig_Awake ChainAwake(orig_Awake original) =>
			HookChain.Build(Awake, original, (hook, next) => self => hook(next, self));
	}

	public static class ChatBox
	{
		public delegate void orig_SubmitChat(Game.UI.ChatBox self);
		public delegate void hook_SubmitChat(orig_SubmitChat orig, Game.UI.ChatBox self);
		public static event hook_SubmitChat SubmitChat;
		internal static orig_SubmitChat ChainSubmitChat(orig_SubmitChat original) =>
			HookChain.Build(SubmitChat, original, (hook, next) => self => hook(next, self));
	}
}

namespace On.EntityStates.Scrapper
{
	public static class ScrappingToIdle
	{
		public delegate void orig_OnEnter(global::EntityStates.Scrapper.ScrappingToIdle self);
		public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Scrapper.ScrappingToIdle self);
		public static event hook_OnEnter OnEnter;
		internal static orig_OnEnter ChainOnEnter(orig_OnEnter original) =>
			HookChain.Build(OnEnter, original, (hook, next) => self => hook(next, self));
	}
}

namespace On.EntityStates.MealPrep
{
	public static class CookingToIdle
	{
		public delegate void orig_DropItem(global::EntityStates.MealPrep.CookingToIdle self);
		public delegate void hook_DropItem(orig_DropItem orig, global::EntityStates.MealPrep.CookingToIdle self);
		public static event hook_DropItem DropItem;
		internal static orig_DropItem ChainDropItem(orig_DropItem original) =>
			HookChain.Build(DropItem, original, (hook, next) => self => hook(next, self));
	}
}
