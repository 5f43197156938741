/*
 * Checks the plug-in's loading in two ways. The example program is started as a separate process
 * in a fresh folder, so it writes the config file there, and is then started again to read edits
 * made to that file. The in-process Game drives the settings page and the message registry. A new
 * process for each run means each one reads the config file from disk, not from memory.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using UnityEngine.Networking;
using Xunit;

namespace LootVote.Tests
{
	public class LoadTests
	{
		// Starts the example in a folder of its own, with what is typed on its standard input.
		static string StartExample(string folder, string input)
		{
			var start = new ProcessStartInfo("dotnet", typeof(Example.Loader).Assembly.Location)
			{
				WorkingDirectory = folder,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
			};
			using Process process = Process.Start(start);
			process.StandardInput.Write(input);
			process.StandardInput.Close();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		[Fact]
		public void LoadWritesTheConfigFileAndReadsEditsBack()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			// The first run only quits, so the file holds nothing but defaults, and each default
			// line is checked by its exact text.
			StartExample(folder, "quit\n");
			string path = Path.Combine(folder, "BepInEx", "config", "Velsalin.LootVote.cfg");
			string written = File.ReadAllText(path);
			foreach (string expected in new[] { "[Tiers]", "White = False", "[Exemptions]", "Scrappers = True", "[Voting]", "TieBreaker = Random", "TimerSeconds = 30",
				"FinalCountdownSeconds = 2", "[Teleporter]", "SplitDrops = True", "[SoftReserve]", "SlotsPerPlayer = 3", "[Debug]", "SoloTestMode = False",
				"[Client]", "OpenVoteKey = V", "SkipVoteKey = BackQuote", "MinimiseDelaySeconds = 1", "# Default value: 30" })
			{
				Assert.Contains(expected, written);
			}

			// 999 is past the slider's top of 300. The second run must clamp it to 300, both on
			// the page and in the file written back.
			File.WriteAllText(path, written.Replace("TimerSeconds = 30", "TimerSeconds = 999").Replace("White = False", "White = True"));
			string page = StartExample(folder, "settings\nquit\n");

			Assert.Contains("[Voting] TimerSeconds = 300", page);
			Assert.Contains("[Tiers] White = True", page);
			Assert.Contains("TimerSeconds = 300", File.ReadAllText(path));
		}

		[Fact]
		public void TheSettingsPageListsTheOptionsAndAChangeTakesEffect()
		{
			Game.Start("Alice");
			string page = string.Join("\n", ModSettingsManager.Page());
			Assert.StartsWith("Players vote on who gets each item.", page);
			Assert.Contains("[Voting] TimerSeconds = 30  (slider 0 to 300)", page);
			Assert.Contains("[Debug] SoloTestMode", page);

			Game.Do("set TimerSeconds 90");
			Assert.Equal(90, LootVoteConfig.VoteTimerSeconds.Value);
			// Both values are adjusted on the way in: 500 becomes the maximum, 300, and 2.3 is
			// stored as 2.25.
			Game.Do("set TimerSeconds 500", "set MinimiseDelaySeconds 2.3");
			Assert.Equal(300, LootVoteConfig.VoteTimerSeconds.Value);
			Assert.Equal(2.25f, LootVoteConfig.MinimiseDelaySeconds.Value);
		}

		/// <summary>
		/// A message type with empty bodies that is never registered, used only to prove that Send
		/// refuses it.
		/// </summary>
		class NeverRegistered : INetMessage
		{
			public void Serialize(NetworkWriter writer)
			{
			}

			public void Deserialize(NetworkReader reader)
			{
			}

			public void OnReceived()
			{
			}
		}

		[Fact]
		public void OnlyRegisteredMessageTypesCanBeSent()
		{
			Game.Start("Alice");
			// The unregistered type throws. The registered feedback message goes through and shows
			// up in what the game said.
			Assert.Throws<System.InvalidOperationException>(() => new NeverRegistered().Send(NetworkDestination.Clients));
			new SoftReserveFeedbackMessage { Text = "registered" }.Send(NetworkDestination.Clients);
			Assert.True(Game.Said("registered"));
		}
	}
}
