// Stand-in for BepInEx's configuration: a .cfg file of sections and keys that is read when it
// exists and written with every entry's description, type, default and range; values are
// clamped to their acceptable range; keyboard shortcuts parse and print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
	public class ConfigDefinition
	{
		public ConfigDefinition(string section, string key)
		{
			Section = section;
			Key = key;
		}

		public string Section { get; }
		public string Key { get; }
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
		public abstract string ToDescriptionString();
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		/// <summary>
		/// BepInEx throws ArgumentException when the minimum is not below the maximum; this stub
		/// accepts any pair.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0)
			{
				return MinValue;
			}
			return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
		}

		public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
		{
			ConfigFile = file;
			Definition = definition;
			SettingType = settingType;
			DefaultValue = defaultValue;
			Description = description ?? new ConfigDescription("");
		}

		public ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		public Type SettingType { get; }
		public object DefaultValue { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; set; }

		public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

		public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

		protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T _value;

		internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
			: base(file, definition, typeof(T), defaultValue, description)
		{
			_value = (T)ClampValue(defaultValue);
		}

		public event EventHandler SettingChanged;

		public T Value
		{
			get => _value;
			set
			{
				value = (T)ClampValue(value);
				if (Equals(_value, value))
				{
					return;
				}
				_value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
				ConfigFile.Save();
			}
		}

		public override object BoxedValue
		{
			get => Value;
			set => Value = (T)value;
		}
	}

	public class ConfigFile
	{
		readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
		readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
		readonly BepInPlugin _owner;
		bool _loading;

		public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
		{
			ConfigFilePath = configPath;
			_owner = ownerMetadata;
			if (File.Exists(configPath))
			{
				Read();
			}
			else if (saveOnInit)
			{
				Save();
			}
		}

		public string ConfigFilePath { get; }

		public IEnumerable<ConfigEntryBase> Entries => _entries;

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		// A value already in the file wins over the default, clamped like any other value.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
			// Binding the same section and key twice adds a second entry in this stub, so Save
			// writes that key twice. BepInEx instead returns the entry that is already bound.
			_entries.Add(entry);
			if (_fileValues.TryGetValue((section, key), out string text))
			{
				_loading = true;
				try
				{
					// Only a FormatException is caught here. In BepInEx, SetSerializedValue logs
					// and swallows any conversion failure itself.
					entry.SetSerializedValue(text);
				}
				catch (FormatException)
				{
					// A value that doesn't parse leaves the default.
				}
				finally
				{
					_loading = false;
				}
			}
			Save();
			return entry;
		}

		void Read()
		{
			string section = "";
			foreach (string raw in File.ReadAllLines(ConfigFilePath))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2);
				}
				else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
				{
					int equals = line.IndexOf('=');
					_fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
				}
			}
		}

		public void Save()
		{
			if (_loading)
			{
				return;
			}
			var lines = new List<string>();
			if (_owner != null)
			{
				lines.Add($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
				lines.Add($"## Plugin GUID: {_owner.GUID}");
			}
			// Only bound entries are written, so a key read from the file that nothing binds
			// disappears on the next save. BepInEx keeps such orphaned values and writes them
			// back.
			foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				lines.Add("");
				lines.Add($"[{section.Key}]");
				foreach (ConfigEntryBase entry in section)
				{
					lines.Add("");
					lines.Add($"## {entry.Description.Description}");
					lines.Add($"# Setting type: {entry.SettingType.Name}");
					lines.Add($"# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}");
					if (entry.Description.AcceptableValues != null)
					{
						lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
					}
					else if (entry.SettingType.IsEnum)
					{
						lines.Add($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}");
					}
					lines.Add($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
				}
			}
			string directory = Path.GetDirectoryName(ConfigFilePath);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}

	// Values to and from their text in the file.
	public static class TomlTypeConverter
	{
		public static string ConvertToString(object value, Type type)
		{
			if (type == typeof(KeyboardShortcut))
			{
				return ((KeyboardShortcut)value).Serialize();
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static object ConvertToValue(string text, Type type)
		{
			if (type == typeof(KeyboardShortcut))
			{
				return KeyboardShortcut.Deserialize(text);
			}
			if (type.IsEnum)
			{
				try
				{
					return Enum.Parse(type, text, true);
				}
				catch (ArgumentException e)
				{
					throw new FormatException(e.Message);
				}
			}
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	// A main key and the modifier keys held with it, written "LeftControl + X".
	public struct KeyboardShortcut
	{
		readonly KeyCode[] _modifiers;

		public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
		{
			MainKey = mainKey;
			_modifiers = modifiers ?? new KeyCode[0];
		}

		public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

		public KeyCode MainKey { get; }

		public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

		public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));

		// The last key is the main one; any before it are modifiers. Unknown names give Empty.
		public static KeyboardShortcut Deserialize(string text)
		{
			try
			{
				KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true)).ToArray();
				return keys.Length == 0 ? Empty : new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
			}
			catch (ArgumentException)
			{
				return Empty;
			}
		}

		public override string ToString() => Serialize();

		public override bool Equals(object obj) => obj is KeyboardShortcut other && other.Serialize() == Serialize();

		public override int GetHashCode() => Serialize().GetHashCode();
	}
}
