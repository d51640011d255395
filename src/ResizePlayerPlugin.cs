/*
 * The BepInEx entry point: on Awake it stores the logger, binds the config entries and applies
 * every Harmony patch in the assembly.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Calvezo.ResizePlayer;

[BepInPlugin("calvezo.ResizePlayer", "ResizePlayer", "1.0.1")]
[BepInDependency("virtuacode.valheim.assemblyutils")]
public class ResizePlayerPlugin : BaseUnityPlugin
{
	internal static ManualLogSource Log;
	internal static ConfigEntry<bool> Enabled;
	internal static Dictionary<Part, ConfigEntry<float>> Sizes;

	private void Awake()
	{
		Log = Logger;
		Enabled = Config.Bind("General", "Enabled", true);
		// Each Part gets one float entry in the Sizes section, named after the enum and defaulting
		// to 1.
		Sizes = BodyParts.All.ToDictionary(part => part, part => Config.Bind("Sizes", part.ToString(), 1f));
		// Runs after Log is set, since the transpilers write their warnings through it.
		new Harmony("calvezo.ResizePlayer").PatchAll();
	}
}
