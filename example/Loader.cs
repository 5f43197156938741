using BepInEx;
using BepInEx.Bootstrap;
using LootVote;
using UnityEngine;

namespace Example
{
	// Loads the plug-in as the mod loader does: its dependencies are counted as loaded, then a
	// GameObject gets the plug-in component, so Awake runs. Once per process, as the hooks are static.
	public static class Loader
	{
		static LootVotePlugin _plugin;

		public static LootVotePlugin Plugin => _plugin;

		public static void Load(string configDirectory, bool riskOfOptions = true)
		{
			if (_plugin)
			{
				return;
			}
			Paths.ConfigPath = configDirectory;
			Chainloader.PluginInfos["com.bepis.r2api.networking"] = new PluginInfo();
			if (riskOfOptions)
			{
				Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
			}
			_plugin = new GameObject("LootVote").AddComponent<LootVotePlugin>();
		}
	}
}
