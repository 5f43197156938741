// Stand-in for the game's run, stages and chat (RoR2). Begin, End and Stage.Advance are the
// stand-in's own host side; chat lines are printed (rich text left out) and kept in Chat.log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
	public class Run : MonoBehaviour
	{
		public static Run instance { get; private set; }

		public static event Action<Run> onRunStartGlobal;
		public static event Action<Run> onRunDestroyGlobal;

		public List<PickupIndex> availableTier1DropList = DropList(ItemTier.Tier1);
		public List<PickupIndex> availableTier2DropList = DropList(ItemTier.Tier2);
		public List<PickupIndex> availableBossDropList = DropList(ItemTier.Boss);
		public List<PickupIndex> availableVoidTier2DropList = DropList(ItemTier.VoidTier2);
		public List<PickupIndex> availableEquipmentDropList = PickupCatalog.all
			.Where(def => def.equipmentIndex != EquipmentIndex.None && EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).canDrop && !def.isLunar)
			.Select(def => def.pickupIndex).ToList();

		// Scrap never drops by itself.
		static List<PickupIndex> DropList(ItemTier tier) => PickupCatalog.all
			.Where(def => def.itemIndex != ItemIndex.None && def.itemTier == tier && !Language.GetString(def.nameToken).EndsWith("Scrap"))
			.Select(def => def.pickupIndex).ToList();

		#region Stand-in host side
		// This process hosts a new run with these players, the first of them local to it.
		public static Run Begin(params string[] playerNames)
		{
			End();
			NetworkServer.active = true;
			instance = new GameObject("Run").AddComponent<Run>();
			onRunStartGlobal?.Invoke(instance);
			for (int i = 0; i < playerNames.Length; i++)
			{
				NetworkUser.Join(playerNames[i], i == 0);
			}
			Stage.Begin();
			new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>();
			return instance;
		}

		// The run ends: everything in it goes, and this process stops hosting.
		public static void End()
		{
			if (!instance)
			{
				return;
			}
			onRunDestroyGlobal?.Invoke(instance);
			Stage.Clear();
			foreach (HUD hud in EngineHost.FindAll<HUD>())
			{
				NetworkUser.DestroyImmediately(hud.gameObject);
			}
			NetworkUser.RemoveAll();
			NetworkUser.DestroyImmediately(instance.gameObject);
			instance = null;
			NetworkServer.active = false;
		}
		#endregion
	}

	public class Stage : MonoBehaviour
	{
		public static Stage instance { get; private set; }

		public static event Action<Stage> onServerStageBegin;

		#region Stand-in host side
		public static int stageCount { get; private set; }

		internal static void Begin()
		{
			stageCount++;
			instance = new GameObject("Stage " + stageCount).AddComponent<Stage>();
			TeleporterInteraction.instance = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
			TeleporterInteraction.instance.bossGroup = new GameObject("TeleporterBoss").AddComponent<BossGroup>();
			foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.Where(p => p.isConnected))
			{
				player.GetComponent<CharacterMaster>().Respawn();
			}
			onServerStageBegin?.Invoke(instance);
		}

		// The players leave through the exit: the stage and everything left in it go, and the next
		// one begins with every connected player alive.
		public static void Advance()
		{
			SceneExitController.onBeginExit?.Invoke(new GameObject("SceneExit").AddComponent<SceneExitController>());
			Clear();
			Begin();
		}

		internal static void Clear()
		{
			foreach (MonoBehaviour left in EngineHost.FindAll<MonoBehaviour>().Where(b => b is GenericPickupController || b is PickupDropletController
				|| b is BossGroup || b is TeleporterInteraction || b is SceneExitController || b is Stage || b is ShopTerminalBehavior || b is ChestBehavior || b is PickupPickerController))
			{
				UnityEngine.Object.Destroy(left.gameObject);
			}
			EngineHost.DestroyPending();
			instance = null;
		}
		#endregion
	}

	public class SceneExitController : MonoBehaviour
	{
		public static Action<SceneExitController> onBeginExit;
	}

	public static class Chat
	{
		// Rich text as TextMeshPro reads it: its own tags go, what is inside noparse and anything
		// else in angle brackets is shown as typed.
		static readonly Regex _tags = new Regex("<noparse>(.*?)</noparse>|</?(?:style|color|size|b|i|u|s|sprite|link|align|mark|sub|sup|alpha)(?:=[^>]*)?>");

		public abstract class ChatMessageBase
		{
			public abstract string ConstructChatString();
		}

		public class SimpleChatMessage : ChatMessageBase
		{
			public string baseToken;
			public string[] paramTokens;

			public override string ConstructChatString() => string.Format(Language.GetString(baseToken), paramTokens ?? new string[0]);
		}

		// Every player sees it.
		public static void SendBroadcastChat(ChatMessageBase message) => Print(message.ConstructChatString());

		// Only this client sees it.
		public static void AddMessage(string message) => Print(message);

		#region Stand-in host side
		// What was shown in chat, oldest first, without rich text.
		public static readonly List<string> log = new List<string>();

		internal static string PlainText(string text) => _tags.Replace(text, match => match.Groups[1].Value);

		internal static void Print(string text)
		{
			string plain = PlainText(text);
			log.Add(plain);
			Console.WriteLine("[chat] " + plain);
		}
		#endregion
	}
}
