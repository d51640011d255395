// Stand-in for the BepInEx mod loader: the plug-in base class, its attributes, logging and config files.
// Not BepInEx: only the members the plug-in, the example and the tests call, with plain bodies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
		}

		public string GUID { get; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		// The stand-in loads no other plug-in, so the dependency is not checked.
		public BepInDependency(string DependencyGUID) { }
	}

	/// <summary>A plug-in: its log is named after it, its config file is BepInEx/config/GUID.cfg under the working directory.</summary>
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}

		public ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		/// <summary>Every line any source logs, as the loader's listeners receive it.</summary>
		public static event Action<string> Logged;

		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public string SourceName { get; }

		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);

		private void Log(string level, object data)
		{
			var line = $"[{level}: {SourceName}] {data}";
			Console.WriteLine(line);
			Logged?.Invoke(line);
		}
	}
}

namespace BepInEx.Configuration
{
	/// <summary>
	/// A config file of [Section] headers and "Key = value" lines. Bind reads a key's value from the file, or writes
	/// the key with its default when the file lacks it.
	/// </summary>
	public class ConfigFile
	{
		private readonly Dictionary<(string section, string key), string> _values = new Dictionary<(string, string), string>();

		public ConfigFile(string configPath)
		{
			ConfigFilePath = configPath;
			if (!File.Exists(configPath))
				return;
			var section = "";
			foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
			{
				var eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && eq > 0)
					_values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
			}
		}

		public string ConfigFilePath { get; }

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
		{
			if (_values.TryGetValue((section, key), out var text))
				return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
			_values[(section, key)] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
			Save();
			return new ConfigEntry<T> { Value = defaultValue };
		}

		private void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			var lines = _values.GroupBy(kv => kv.Key.section).SelectMany(g =>
				new[] { $"[{g.Key}]" }.Concat(g.Select(kv => $"{kv.Key.key} = {kv.Value}")).Concat(new[] { "" }));
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}

	/// <summary>A bound setting; setting Value changes it for this run only.</summary>
	public class ConfigEntry<T>
	{
		public T Value { get; set; }
	}
}
