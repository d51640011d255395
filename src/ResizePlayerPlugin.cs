using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Calvezo.ResizePlayer;

[BepInPlugin("calvezo.ResizePlayer", "ResizePlayer", "1.0.1")]
[BepInDependency("virtuacode.valheim.assemblyutils")]
public class ResizePlayerPlugin : BaseUnityPlugin
{
	internal static ManualLogSource Log;

	private void Awake()
	{
		// Patches log through this during PatchAll, so it is set first.
		Log = Logger;
		new Harmony("calvezo.ResizePlayer").PatchAll();
	}
}
