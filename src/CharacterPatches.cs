/*
 * Harmony patches that adapt vanilla character behaviour to a resized player: the swim depth test,
 * radius and height, projectile spawn point and aim, and the animation speed parameters. Most of
 * them read the static factors on PlayerScaler and the local player, and pass those values through
 * BodyParts formulas. When a factor is 1 or the character isn't the local player, they leave the
 * vanilla result alone. The size postfixes instead read the root factor from each player's own
 * PlayerScaler component.
 */
using HarmonyLib;
using UnityEngine;

namespace Calvezo.ResizePlayer;

[HarmonyPatch(typeof(Character))]
static class Character_SwimThreshold_Patch
{
	// A resized local player swims at a depth that follows its overall factor.
	[HarmonyPrefix]
	[HarmonyPatch(nameof(Character.InLiquidSwimDepth), new System.Type[] { })]
	private static bool Current(Character __instance, ref bool __result)
	{
		// Returning true lets the vanilla method run, while returning false with __result set
		// skips it. For example, with m_swimDepth 2 and an overall factor of 2, the threshold is
		// max(0, 2 - 0.8) = 1.2, so the body swims only deeper than 1.2.
		if (!IsScaledLocal(__instance))
			return true;
		__result = __instance.InLiquidDepth() > Threshold(__instance);
		return false;
	}

	/// <summary>
	/// This overload tests the depth it is given against the same threshold, instead of the
	/// character's current liquid depth.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(nameof(Character.InLiquidSwimDepth), new[] { typeof(float) })]
	private static bool AtDepth(Character __instance, float depth, ref bool __result)
	{
		if (!IsScaledLocal(__instance))
			return true;
		__result = depth > Threshold(__instance);
		return false;
	}

	private static bool IsScaledLocal(Character character)
	{
		// The comparison with 1 is exact, so any factor that differs at all counts as resized.
		return PlayerScaler.LocalOverall != 1f && character == Player.m_localPlayer;
	}

	private static float Threshold(Character character)
	{
		return BodyParts.SwimThreshold(character.m_swimDepth, PlayerScaler.LocalOverall);
	}
}

[HarmonyPatch(typeof(Character))]
static class Character_Size_Patch
{
	// A player's radius and height are scaled by its scaler's root factor.
	[HarmonyPostfix]
	[HarmonyPatch(nameof(Character.GetRadius))]
	private static void Radius(Character __instance, ref float __result)
	{
		__result *= OverallOf(__instance);
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(Character.GetHeight))]
	private static void Height(Character __instance, ref float __result)
	{
		__result *= OverallOf(__instance);
	}

	private static float OverallOf(Character character)
	{
		// Characters that aren't players, and players without a PlayerScaler, keep the vanilla
		// value through a factor of 1.
		return character is Player && character.TryGetComponent<PlayerScaler>(out var scaler) ? scaler.RootFactor : 1f;
	}
}

[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
static class Attack_GetProjectileSpawnPoint_Patch
{
	/// <summary>
	/// Zero means the mask hasn't been built yet, and AimAtCrosshair fills it on first use.
	/// </summary>
	private static int s_aimMask;

	static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
	{
		// For a resized local player, the spawn offset from the attack origin follows the overall factor and the aim
		// direction points at what lies under the crosshair.
		var player = Player.m_localPlayer;
		if (!PlayerScaler.LocalResized || player == null || __instance.m_character != player)
			return;

		if (PlayerScaler.LocalOverall != 1f)
		{
			var origin = __instance.GetAttackOrigin().position;
			var offset = spawnPoint - origin;
			// The offset keeps its direction from the attack origin and only its length is scaled,
			// so a 0.5 m offset at an overall factor of 3 becomes 1.5 m.
			spawnPoint = origin + (offset.normalized * BodyParts.ProjectileSpawnOffset(offset.magnitude, PlayerScaler.LocalOverall));
		}

		if (!__instance.m_useCharacterFacing && GameCamera.instance != null)
			aimDir = AimAtCrosshair(player, GameCamera.instance.transform, spawnPoint);
	}

	/// <summary>
	/// The direction from the spawn point to the nearest hit along the camera ray beyond the spawn point, ignoring the
	/// player's own colliders.
	/// </summary>
	private static Vector3 AimAtCrosshair(Player player, Transform camera, Vector3 spawnPoint)
	{
		if (s_aimMask == 0)
			s_aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

		var origin = camera.position;
		var forward = camera.forward;
		// standOff is the spawn point's depth along the camera's forward axis, clamped at 0.
		// nearest is the closest point on the camera ray, and sideOffset is how far the spawn
		// point sits off that ray.
		var standOff = Mathf.Max(0f, Vector3.Dot(spawnPoint - origin, forward));
		var nearest = origin + (forward * standOff);
		var sideOffset = Vector3.Distance(spawnPoint, nearest);

		var hitBeyondSpawn = float.PositiveInfinity;
		foreach (var hit in Physics.RaycastAll(origin, forward, standOff + BodyParts.AimRange, s_aimMask, QueryTriggerInteraction.Ignore))
		{
			// Skips hits at or before the spawn depth, hits no nearer than the best one so far,
			// and the player's own colliders, so the order of RaycastAll results doesn't matter.
			if (hit.distance <= standOff || !(hit.distance - standOff < hitBeyondSpawn) || hit.collider.transform.IsChildOf(player.transform))
				continue;
			hitBeyondSpawn = hit.distance - standOff;
		}
		// With no hit, the distance stays infinite and is capped at AimRange. With a hit 30 m
		// beyond and a side offset of 0.4, the aim point is 30 m out. A hit 0.2 m beyond with the
		// same side offset is pushed out to 0.8 m.
		return (nearest + (forward * BodyParts.AimDistance(hitBeyondSpawn, sideOffset)) - spawnPoint).normalized;
	}
}

[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), new[] { typeof(int), typeof(float) })]
static class ZSyncAnimation_SetFloat_Patch
{
	private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
	private static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");

	static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
	{
		// Only the local player's animator sync is changed, and only for the two speed parameters.
		// At a stride of 2, a speed of 6 is sent as 3.
		if (__instance == PlayerScaler.LocalZAnim && PlayerScaler.LocalStride != 1f && (hash == s_forwardSpeed || hash == s_sidewaySpeed))
			value /= PlayerScaler.LocalStride;
	}
}
