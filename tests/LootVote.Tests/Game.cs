using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LootVote.Tests
{
	// The plug-in loaded once, as the example loads it, and a fresh run for each test with every
	// setting back at its default. Actions are the example's own.
	internal static class Game
	{
		public static void Start(params string[] players)
		{
			Loader.Load(Path.Combine(Path.GetTempPath(), "lootvote-tests-" + Environment.ProcessId));
			Run.End();
			foreach (ConfigEntryBase entry in Loader.Plugin.Config.Entries)
			{
				entry.BoxedValue = entry.DefaultValue;
			}
			Chat.log.Clear();
			LocalUserManager.GetFirstLocalUser().SetPaused(false);
			Run.Begin(players);
			EngineHost.Frame();
		}

		public static void Do(params string[] lines)
		{
			foreach (string line in lines)
			{
				Actions.Do(line);
			}
		}

		public static NetworkUser Player(string name) => NetworkUser.Find(name);

		public static int Count(string player, string item) =>
			Player(player).master.inventory.GetItemCountEffective(PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item)).itemIndex);

		public static bool Said(string text) => Chat.log.Any(line => line.Contains(text));

		public static string Screen() => string.Join("\n", EngineHost.FindAll<RoR2.UI.HUD>().Single().Screen());
	}
}
