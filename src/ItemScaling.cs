/*
 * Scales items attached to a player's joints and adapts vanilla physics and camera code to the
 * local player's size. The VisEquipment postfixes call AttachedItemScaling, which sets each new
 * item's scale and passes its particle effects to the PlayerScaler. The Character and SE_Stats
 * prefixes replace the landing altitude, wading speed and fall speed cap with BodyParts formulas.
 * The transpilers swap collider reads and fixed 50 m and 2 m constants for calls to static
 * methods, which read PlayerScaler's factors on every call. Each transpiler counts its
 * replacements and logs a warning unless it made exactly one of each.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Calvezo.ResizePlayer;

/// <summary>
/// Scales attached item models by their joint's part factor and tracks their particle effects.
/// </summary>
static class AttachedItemScaling
{
	/// <summary>
	/// Factors a freshly attached item's root by its joint's local part factor, once.
	/// </summary>
	internal static void ScaleToJoint(VisEquipment equipment, Transform item)
	{
		// The scaler is found upward from the equipment. Nothing happens without a scaler, or when
		// the item has no parent joint to take a factor from.
		var scaler = equipment.GetComponentInParent<PlayerScaler>();
		if (scaler == null || item.parent == null)
			return;
		var factor = scaler.ScaleFactorAt(item.parent);
		// A factor within Tolerance of 1 leaves the item's scale untouched. Any other factor
		// multiplies the current localScale.
		if (Mathf.Abs(factor - 1f) > PartValues.Tolerance)
			item.localScale *= factor;
	}

	/// <summary>
	/// Hands an attached item's effects to the scaler, named after its prefab when there is one.
	/// </summary>
	internal static void TrackEffects(VisEquipment equipment, Transform item, Transform joint, int itemHash)
	{
		var scaler = equipment.GetComponentInParent<PlayerScaler>();
		if (scaler != null && joint != null)
		{
			// When ObjectDB is missing or returns no prefab, the effects are named after the
			// item's transform instead.
			var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
			scaler.TrackEffects(item, joint, prefab != null ? prefab.name : item.name);
		}
	}
}

[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
static class Character_UpdateGroundContact_Patch
{
	static void Prefix(Character __instance)
	{
		// Runs before vanilla UpdateGroundContact, so that method sees the lowered peak. With a
		// peak of 10, y of 4 and stride 3, the peak becomes 4 + 6/3 = 6. Any stride below 1 leaves
		// the peak unchanged, because the jump height never drops below 1.
		if (PlayerScaler.LocalStride != 1f && __instance.m_groundContact && __instance == Player.m_localPlayer)
			__instance.m_maxAirAltitude = BodyParts.LandingAltitude(__instance.m_maxAirAltitude, __instance.transform.position.y, PlayerScaler.LocalStride);
	}
}

[HarmonyPatch(typeof(Character), "OnCollisionStay")]
static class Character_GroundContact_Patch
{
	/// <summary>
	/// The collider that was the getter's receiver becomes this method's argument, so a plain call
	/// with one parameter can stand in for the property call.
	/// </summary>
	internal static float Radius(CapsuleCollider collider)
	{
		return collider.radius * FactorOf(collider);
	}

	internal static Vector3 Center(CapsuleCollider collider)
	{
		return collider.center * FactorOf(collider);
	}

	private static float FactorOf(CapsuleCollider collider)
	{
		var player = Player.m_localPlayer;
		// ReferenceEquals bypasses Unity's overloaded equality. Only the local player's own
		// collider gets the overall factor, and every other collider keeps 1.
		return !ReferenceEquals(player, null) && ReferenceEquals(collider, player.m_collider) ? PlayerScaler.LocalOverall : 1f;
	}

	// The local player's collider radius and centre read for ground contact are scaled by the overall factor.
	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		var radiusGetter = AccessTools.PropertyGetter(typeof(CapsuleCollider), "radius");
		var centerGetter = AccessTools.PropertyGetter(typeof(CapsuleCollider), "center");
		var scaledRadius = AccessTools.Method(typeof(Character_GroundContact_Patch), nameof(Radius));
		var scaledCenter = AccessTools.Method(typeof(Character_GroundContact_Patch), nameof(Center));

		var radii = 0;
		var centers = 0;
		foreach (var instruction in instructions)
		{
			// Calls matches both call and callvirt instructions to the getter.
			if (instruction.Calls(radiusGetter))
			{
				instruction.opcode = OpCodes.Call;
				instruction.operand = scaledRadius;
				radii++;
			}
			else if (instruction.Calls(centerGetter))
			{
				instruction.opcode = OpCodes.Call;
				instruction.operand = scaledCenter;
				centers++;
			}
			yield return instruction;
		}
		// The count is checked only after Harmony has consumed every instruction.
		if (radii != 1 || centers != 1)
			ResizePlayerPlugin.Log.LogWarning($"Expected one collider radius and one centre in Character.OnCollisionStay, found {radii} and {centers}; a giant may keep losing the ground.");
	}
}

[HarmonyPatch(typeof(Character), "ApplyLiquidResistance")]
static class Character_LiquidResistance_Patch
{
	static bool Prefix(Character __instance, ref float speed)
	{
		// A resized local player wades by its scaled collider height, with the stride divided out and back in.
		if ((PlayerScaler.LocalStride == 1f && PlayerScaler.LocalOverall == 1f) || __instance != Player.m_localPlayer)
			return true;
		// The vanilla method is skipped whenever either factor differs from 1. When the player
		// isn't in liquid or is tarred, speed stays as it came in.
		var depth = __instance.InLiquidDepth();
		if (depth <= 0f || __instance.m_seman.HaveStatusEffect(SEMan.s_statusEffectTared))
			return false;
		// Tar deeper than water gives a drag of 0.1, and anything else gives 0.05.
		var drag = __instance.m_tarLevel > __instance.m_waterLevel ? 0.1f : 0.05f;
		// For example, with speed 8, stride 2, depth 0.6, collider height 1.8 and overall 1, the
		// normalised speed is 4 and the depth ratio is 0.6 / 0.6 = 1. The result is (4 - 16 ×
		// 0.05) × 2 = 6.4.
		speed = BodyParts.WadingSpeed(speed, depth, __instance.m_collider.height, drag, PlayerScaler.LocalStride, PlayerScaler.LocalOverall);
		return false;
	}
}

[HarmonyPatch(typeof(SE_Stats), "ModifyWalkVelocity")]
static class SE_Stats_MaxFallSpeed_Patch
{
	static bool Prefix(SE_Stats __instance, ref Vector3 vel)
	{
		// A resized local player's fall speed cap follows its stride.
		if (PlayerScaler.LocalStride == 1f || __instance.m_maxMaxFallSpeed <= 0f || __instance.m_character == null || __instance.m_character != Player.m_localPlayer)
			return true;
		// With a cap of 10 and a stride of 4, the limit is 40 on the ground and 20 in the air.
		// Only downward velocity is clamped.
		var limit = BodyParts.MaxFallSpeed(__instance.m_maxMaxFallSpeed, PlayerScaler.LocalStride, __instance.m_character.IsOnGround());
		if (vel.y < -limit)
			vel.y = -limit;
		return false;
	}
}

[HarmonyPatch]
static class Player_CameraRay_Patch
{
	private const float VanillaRayLength = 50f;

	/// <summary>
	/// All five Player methods share the one transpiler below.
	/// </summary>
	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(Player), "FindHoverObject");
		yield return AccessTools.Method(typeof(Player), "PieceRayTest");
		yield return AccessTools.Method(typeof(Player), "RemovePiece");
		yield return AccessTools.Method(typeof(Player), "CopyPiece");
		yield return AccessTools.Method(typeof(Player), nameof(Player.UpdateWearNTearHover));
	}

	internal static float RayLength()
	{
		// An overall factor of 3 gives 150 m, and any factor below 1 keeps the vanilla 50 m.
		return VanillaRayLength * Mathf.Max(1f, PlayerScaler.LocalOverall);
	}

	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
	{
		var rayLength = AccessTools.Method(typeof(Player_CameraRay_Patch), nameof(RayLength));

		var replaced = 0;
		foreach (var instruction in instructions)
		{
			// A call with no arguments that returns a float leaves the stack as the ldc.r4 did.
			// Every 50f constant in the method is replaced, which is why the count is checked.
			if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float distance && distance == VanillaRayLength)
			{
				instruction.opcode = OpCodes.Call;
				instruction.operand = rayLength;
				replaced++;
			}
			yield return instruction;
		}

		if (replaced != 1)
			ResizePlayerPlugin.Log.LogWarning($"Expected one 50 m camera ray in Player.{__originalMethod.Name}, found {replaced}; giants may not reach far from the camera.");
	}
}

[HarmonyPatch(typeof(Player), "FixedUpdate")]
static class Player_HideNearCamera_Patch
{
	private const float VanillaHideDistance = 2f;

	internal static float HideDistance()
	{
		// An overall factor of 0.5 gives 1 m, and anything at 1 or above keeps the vanilla 2 m.
		return BodyParts.HideDistance(PlayerScaler.LocalOverall);
	}

	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		var vectorDistance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));
		var hideDistance = AccessTools.Method(typeof(Player_HideNearCamera_Patch), nameof(HideDistance));

		var replaced = 0;
		// previous holds the prior instruction, so only a 2f that comes directly after a
		// Vector3.Distance call is matched.
		CodeInstruction previous = null;
		foreach (var instruction in instructions)
		{
			// Only the constant that follows the camera distance test is the hide radius.
			if (previous != null && previous.Calls(vectorDistance) && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float distance && distance == VanillaHideDistance)
			{
				instruction.opcode = OpCodes.Call;
				instruction.operand = hideDistance;
				replaced++;
			}
			previous = instruction;
			yield return instruction;
		}

		if (replaced != 1)
			ResizePlayerPlugin.Log.LogWarning($"Expected one camera hide distance in Player.FixedUpdate, found {replaced}; a tiny player may be invisible.");
	}
}
