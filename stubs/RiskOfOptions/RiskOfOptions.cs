// Stand-in for the Risk of Options settings-page mod: it keeps the mod's description and options,
// lists them as a settings page, and a change made on the page sets the option's config entry
// (sliders keep to their range and step). Page and Change are the stand-in's own host side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
	public static class ModSettingsManager
	{
		static readonly List<BaseOption> _options = new List<BaseOption>();
		static string _description = "";

		public static void SetModDescription(string description) => _description = description;

		public static void AddOption(BaseOption option) => _options.Add(option);

		// The stand-in's own: the page as lines of text.
		public static List<string> Page()
		{
			var lines = new List<string> { _description };
			foreach (BaseOption option in _options)
			{
				lines.Add($"[{option.Entry.Definition.Section}] {option.Entry.Definition.Key} = {option.Entry.GetSerializedValue()}  ({option.Describe()})");
			}
			return lines;
		}

		// The stand-in's own: the player changes an option on the page. False when no option has
		// that key or the value doesn't fit it.
		public static bool Change(string key, string value)
		{
			BaseOption option = _options.FirstOrDefault(o => string.Equals(o.Entry.Definition.Key, key, StringComparison.OrdinalIgnoreCase));
			try
			{
				return option != null && option.Set(value);
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
			{
				return false;
			}
		}
	}
}

namespace RiskOfOptions.OptionConfigs
{
	public class IntSliderConfig
	{
		public int min;
		public int max = 100;
	}

	public class StepSliderConfig
	{
		public float min;
		public float max = 100f;
		public float increment = 1f;
	}
}

namespace RiskOfOptions.Options
{
	public abstract class BaseOption
	{
		protected BaseOption(ConfigEntryBase entry)
		{
			Entry = entry;
		}

		public ConfigEntryBase Entry { get; }

		internal abstract string Describe();

		internal virtual bool Set(string value)
		{
			Entry.SetSerializedValue(value);
			return true;
		}
	}

	public class CheckBoxOption : BaseOption
	{
		public CheckBoxOption(ConfigEntry<bool> entry) : base(entry)
		{
		}

		internal override string Describe() => "check box";
	}

	public class KeyBindOption : BaseOption
	{
		public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry)
		{
		}

		internal override string Describe() => "key bind";

		internal override bool Set(string value)
		{
			var shortcut = KeyboardShortcut.Deserialize(value);
			if (shortcut.MainKey == UnityEngine.KeyCode.None && !string.Equals(value, "None", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			Entry.BoxedValue = shortcut;
			return true;
		}
	}

	public class ChoiceOption : BaseOption
	{
		public ChoiceOption(ConfigEntryBase entry) : base(entry)
		{
		}

		internal override string Describe() => "choice of " + string.Join(", ", Enum.GetNames(Entry.SettingType));

		internal override bool Set(string value) => Enum.GetNames(Entry.SettingType).Any(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase)) && base.Set(value);
	}

	public class IntSliderOption : BaseOption
	{
		readonly IntSliderConfig _config;

		public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry)
		{
			_config = config;
		}

		internal override string Describe() => $"slider {_config.min} to {_config.max}";

		internal override bool Set(string value)
		{
			int number = int.Parse(value, CultureInfo.InvariantCulture);
			Entry.BoxedValue = Math.Max(_config.min, Math.Min(_config.max, number));
			return true;
		}
	}

	public class StepSliderOption : BaseOption
	{
		readonly StepSliderConfig _config;

		public StepSliderOption(ConfigEntry<float> entry, StepSliderConfig config) : base(entry)
		{
			_config = config;
		}

		internal override string Describe() => $"slider {_config.min} to {_config.max} in steps of {_config.increment}";

		// Snapped to the nearest step from the minimum, then kept inside the range.
		internal override bool Set(string value)
		{
			float number = float.Parse(value, CultureInfo.InvariantCulture);
			float snapped = _config.min + (float)Math.Round((number - _config.min) / _config.increment) * _config.increment;
			Entry.BoxedValue = Math.Max(_config.min, Math.Min(_config.max, snapped));
			return true;
		}
	}
}
