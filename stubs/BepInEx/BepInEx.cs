// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its Logger and
// Config, the list of loaded plug-ins, and a log source that prints each line with its level.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags
		{
			HardDependency = 1,
			SoftDependency = 2
		}

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
		{
			this.DependencyGUID = DependencyGUID;
			this.Flags = Flags;
		}

		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata;
		public BaseUnityPlugin Instance;
	}

	// The stand-in's own: where config files go. The host sets it before loading plug-ins.
	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
	}

	// Each plug-in gets a log source under its name and a config file named after its GUID.
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Info = new PluginInfo { Metadata = metadata, Instance = this };
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
			Chainloader.PluginInfos[metadata.GUID] = Info;
		}

		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		// Loaded plug-ins by GUID. The host adds those it loads without a BaseUnityPlugin of its own.
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
	}
}

namespace BepInEx.Logging
{
	public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

	public class ManualLogSource
	{
		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public string SourceName { get; }

		public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

		public void LogFatal(object data) => Log(LogLevel.Fatal, data);
		public void LogError(object data) => Log(LogLevel.Error, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogMessage(object data) => Log(LogLevel.Message, data);
		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogDebug(object data) => Log(LogLevel.Debug, data);
	}
}
