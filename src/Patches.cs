/*
 * Connects the PlayerScaler to the game. Every Player gets one on Awake, the camera's limits
 * follow the local overall factor, and attached items and armour are sent to AttachedItemScaling
 * for joint scaling and effect tracking.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Calvezo.ResizePlayer;

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
static class Player_Awake_Patch
{
	static void Postfix(Player __instance)
	{
		__instance.gameObject.AddComponent<PlayerScaler>();
	}
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
static class GameCamera_UpdateCamera_Patch
{
	// The camera's vanilla limits, captured once per camera so the local player's factor can be applied to them.
	private static GameCamera s_camera;
	private static float s_minDistance, s_maxDistance, s_maxDistanceBoat, s_zoomSens, s_nearClipMin, s_nearClipMax;
	/// <summary>
	/// The factor currently applied to s_camera, which starts at 1 because the captured limits are
	/// vanilla.
	/// </summary>
	private static float s_factor = 1f;

	static void Prefix(GameCamera __instance)
	{
		// A new camera instance replaces the saved baselines and resets the factor, so its limits
		// are rebuilt from its own vanilla values.
		if (__instance != s_camera)
		{
			s_camera = __instance;
			s_minDistance = __instance.m_minDistance;
			s_maxDistance = __instance.m_maxDistance;
			s_maxDistanceBoat = __instance.m_maxDistanceBoat;
			s_zoomSens = __instance.m_zoomSens;
			s_nearClipMin = __instance.m_nearClipPlaneMin;
			s_nearClipMax = __instance.m_nearClipPlaneMax;
			s_factor = 1f;
		}

		var ours = PlayerScaler.LocalOverall;
		// With the factor unchanged, the prefix returns early and the camera fields are left
		// untouched.
		if (ours == s_factor)
			return;

		// The current zoom keeps its framing relative to the body's size.
		__instance.m_distance *= ours / s_factor;
		s_factor = ours;

		__instance.m_minDistance = s_minDistance * ours;
		__instance.m_maxDistance = s_maxDistance * ours;
		__instance.m_maxDistanceBoat = s_maxDistanceBoat * ours;
		__instance.m_zoomSens = s_zoomSens * ours;

		// The near clip plane shrinks with a small body and never grows past vanilla.
		var clip = UnityEngine.Mathf.Min(1f, ours);
		__instance.m_nearClipPlaneMin = s_nearClipMin * clip;
		__instance.m_nearClipPlaneMax = s_nearClipMax * clip;
	}
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
static class VisEquipment_AttachItem_Patch
{
	static void Postfix(VisEquipment __instance, UnityEngine.GameObject __result, int itemHash, UnityEngine.Transform joint)
	{
		if (__result == null || joint == null)
			return;
		// Only an item parented directly to the joint is scaled, but effects are tracked for every
		// item that reaches this point.
		if (__result.transform.parent == joint)
			AttachedItemScaling.ScaleToJoint(__instance, __result.transform);
		AttachedItemScaling.TrackEffects(__instance, __result.transform, joint, itemHash);
	}
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
static class VisEquipment_AttachArmor_Patch
{
	static void Postfix(VisEquipment __instance, List<UnityEngine.GameObject> __result, int itemHash)
	{
		if (__result == null || __instance.m_bodyModel == null)
			return;
		// Armour pieces parented to the body model's parent are not scaled, while pieces under any
		// other transform are. Effects are tracked against each piece's actual parent.
		var root = __instance.m_bodyModel.transform.parent;
		foreach (var go in __result)
		{
			if (go == null)
				continue;
			if (go.transform.parent != root)
				AttachedItemScaling.ScaleToJoint(__instance, go.transform);
			AttachedItemScaling.TrackEffects(__instance, go.transform, go.transform.parent, itemHash);
		}
	}
}
