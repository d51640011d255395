using System;
using System.Collections.Generic;
using UnityEngine;

namespace Calvezo.ResizePlayer;

/// <summary>
/// PartValues indexes its array by these values, so members must stay numbered from zero without
/// gaps.
/// </summary>
internal enum Part
{
	Legs,
	Hips,
	Belly,
	Chest,
	Neck,
	Head,
	Arms,
	Hands,
	Feet,
	Overall,
}

internal static class BodyParts
{
	public const float Min = 0.25f;
	public const float Max = 10f;

	/// <summary>
	/// How far the aim ray looks past the spawn point, in metres.
	/// </summary>
	public const float AimRange = 1000f;

	/// <summary>
	/// NaN or infinity falls back to 1; anything else is pinned to the range, so 12 gives 10 and
	/// 0.1 gives 0.25.
	/// </summary>
	public static float Clamp(float v)
	{
		if (float.IsNaN(v) || float.IsInfinity(v))
			return 1f;
		return Math.Min(Max, Math.Max(Min, v));
	}

	/// <summary>
	/// The ZDO key for a part's factor. The one place the key spelling lives.
	/// </summary>
	public static string ZdoKey(Part p) => "calvezo.resizeplayer." + p.ToString().ToLowerInvariant();

	/// <summary>
	/// A part's factor relative to the part it hangs off.
	/// </summary>
	public static float LocalFactor(float own, float parent) => own / parent;

	/// <summary>
	/// The factor strides scale by: the overall factor times the legs, clamped.
	/// </summary>
	public static float StrideFactor(float overall, float legs) => Clamp(overall * legs);

	/// <summary>
	/// The factor gravity scales by for a stride: the stride itself when growing, its square root when shrinking.
	/// </summary>
	public static float GravityFactor(float stride)
	{
		// Stride 4 gives 4; stride 0.25 gives 0.5, more than the stride itself.
		return stride >= 1f ? stride : (float)Math.Sqrt(stride);
	}

	/// <summary>
	/// The gravity to add on top of the gravity the body already applies once.
	/// </summary>
	public static float ExtraGravity(float stride) => GravityFactor(stride) - 1f;

	/// <summary>
	/// The jump height the stride asks for, never less than the vanilla height.
	/// </summary>
	public static float JumpHeight(float stride) => Math.Max(1f, stride);

	/// <summary>
	/// The speed multiplier for a jump, which takes the ground speed to reach the jump height.
	/// </summary>
	public static float JumpFactor(float stride) => (float)Math.Sqrt(GravityFactor(stride) * JumpHeight(stride));

	/// <summary>
	/// A foot ik distance scaled by the foot's scale.
	/// </summary>
	public static float FootIkDistance(float original, float footScale) => original * footScale;

	/// <summary>
	/// The fall speed cap: scaled by the stride on the ground and by its square root in the air.
	/// </summary>
	public static float MaxFallSpeed(float cap, float stride, bool onGround)
	{
		// Cap 20 at stride 4 gives 80 on the ground and 40 in the air.
		return cap * (onGround ? stride : (float)Math.Sqrt(stride));
	}

	/// <summary>
	/// A projectile's spawn offset scaled by the overall factor.
	/// </summary>
	public static float ProjectileSpawnOffset(float offset, float overall) => offset * overall;

	/// <summary>
	/// How far along the crosshair ray to aim: the hit, capped at AimRange, but never nearer than twice the side offset.
	/// </summary>
	public static float AimDistance(float hitBeyondSpawn, float sideOffset)
	{
		// No hit arrives as infinity and becomes AimRange. The floor keeps the shot within about
		// 27 degrees of the camera ray: hit 0.5 with side offset 0.6 aims at 1.2.
		return Math.Max(Math.Min(hitBeyondSpawn, AimRange), 2f * sideOffset);
	}

	/// <summary>
	/// The peak air altitude with the height above the body divided by the jump height the stride asks for.
	/// </summary>
	public static float LandingAltitude(float maxAirAltitude, float y, float stride)
	{
		// Only the rise above y is divided: y 10, peak 14, stride 2 gives 12. A stride of 1 or
		// less leaves the peak as it is.
		return y + Math.Max(0f, maxAirAltitude - y) / JumpHeight(stride);
	}

	/// <summary>
	/// The sum of the vertical scales along a chain.
	/// </summary>
	public static float CurrentVertical(IReadOnlyList<(float vertical, float parent)> chain)
	{
		var v = 0f;
		foreach (var (vertical, _) in chain)
			v += vertical;
		return v;
	}

	/// <summary>
	/// The sum of the vertical scales along a chain with each parent's factor divided out.
	/// </summary>
	public static float VanillaVertical(IReadOnlyList<(float vertical, float parent)> chain)
	{
		var v = 0f;
		foreach (var (vertical, parent) in chain)
			v += parent > 0f ? vertical / parent : vertical;
		return v;
	}

	/// <summary>
	/// The lowest height minus the lowest sole position.
	/// </summary>
	public static float GroundOffset(IReadOnlyList<(float solePos, float y)> soles)
	{
		if (soles.Count == 0)
			return 0f;
		var minSole = float.MaxValue;
		var minY = float.MaxValue;
		foreach (var (solePos, y) in soles)
		{
			minSole = Math.Min(minSole, solePos);
			minY = Math.Min(minY, y);
		}
		return minY - minSole;
	}

	/// <summary>
	/// The reach multiplier. It grows with the overall factor and never shrinks below the vanilla reach.
	/// </summary>
	public static float ReachFactor(float overall) => Math.Max(1f, overall);

	/// <summary>
	/// The reach radius around the camera, in metres of game-world distance.
	/// </summary>
	public static float Reach(float original, float overall, float eyeLift)
	{
		// Original 5, overall 2 and eye lift 0.5 give 10.5; overall below 1 keeps 5, and a
		// negative lift adds nothing.
		return (original * ReachFactor(overall)) + Math.Max(0f, eyeLift);
	}

	/// <summary>
	/// The camera distance below which the player's body hides, shrunk for a small body.
	/// </summary>
	public static float HideDistance(float overall) => 2f * Math.Min(1f, overall);

	/// <summary>
	/// How deep the body has to be in liquid to swim, lowered as the body grows.
	/// </summary>
	public static float SwimThreshold(float swimDepth, float overall)
	{
		// Swim depth 1.5 at overall 2 gives 0.7; from overall 3.75 on it stays at zero.
		return Math.Max(0f, swimDepth - (0.4f * overall));
	}

	/// <summary>
	/// Exponential smoothing toward the target with the given time constant.
	/// </summary>
	public static float SmoothToward(float current, float target, float dt, float timeConstant)
	{
		// A zero or negative time constant snaps to the target instead of dividing by it.
		if (timeConstant <= 0f)
			return target;
		// For a fixed target, two steps of dt close as much of the gap as one step of 2dt, so
		// frame rate doesn't change the result.
		return current + ((target - current) * (1f - (float)Math.Exp(-dt / timeConstant)));
	}

	/// <summary>
	/// A wading speed with the stride divided out, slowed by the depth relative to a third of the scaled collider height,
	/// and the stride multiplied back in.
	/// </summary>
	public static float WadingSpeed(float speed, float depth, float colliderHeight, float drag, float stride, float overall)
	{
		if (depth <= 0f)
			return speed;
		var normalised = speed / stride;
		// Height 1.8 at overall 2 gives a reference of 1.2, so depth 0.6 gives 0.5, and anything
		// deeper than 1.2 gives 1.
		var swimming = Math.Min(1f, Math.Max(0f, depth / (colliderHeight * overall / 3f)));
		// Speed 8, stride 2, full depth, drag 0.05: 4 minus 0.8 is 3.2, times 2 gives 6.4.
		return (normalised - (normalised * normalised * swimming * drag)) * stride;
	}

	/// <summary>
	/// The scale for an effect node: a locally scaled system takes the item size, any other node undoes it once per
	/// scaled system above it.
	/// </summary>
	public static float EffectScale(float itemSize, int scaledAbove, bool localScaling)
	{
		// At item size 2, a scaled system takes 2 and a node under two of them 0.25; a position
		// with none above keeps 1.
		return localScaling ? itemSize : EffectOffset(itemSize, scaledAbove);
	}

	/// <summary>
	/// The position factor for an effect node, undoing the item size once per scaled system above it.
	/// </summary>
	public static float EffectOffset(float itemSize, int scaledAbove) => (float)Math.Pow(itemSize, -scaledAbove);

	/// <summary>
	/// A stretched particle's length scale, divided by the item size for world-space simulation.
	/// </summary>
	public static float StretchLength(float lengthScale, float itemSize, bool worldSimulation)
	{
		// Length 3 at item size 2 becomes 1.5 when simulated in world space; local simulation
		// keeps 3.
		return worldSimulation ? lengthScale / itemSize : lengthScale;
	}

	/// <summary>
	/// How deep a resting sole sits: the ankle height when it lies within half a metre, otherwise nothing.
	/// </summary>
	public static float RestSoleDepth(float ankleHeight)
	{
		return ankleHeight > 0f && ankleHeight <= 0.5f ? ankleHeight : 0f;
	}

	public static readonly Part[] All = (Part[])Enum.GetValues(typeof(Part));
}

/// <summary>
/// One player's factors, the source of truth the body reads from and the ZDO broadcasts.
/// </summary>
internal sealed class PartValues
{
	private readonly float[] _values = new float[BodyParts.All.Length];

	public float this[Part p]
	{
		get { return _values[(int)p]; }
		set { _values[(int)p] = value; }
	}

	public static PartValues Identity()
	{
		var v = new PartValues();
		for (var i = 0; i < v._values.Length; i++)
			v._values[i] = 1f;
		return v;
	}

	public const float Tolerance = 0.0001f;

	public bool ApproximatelyEquals(PartValues other)
	{
		if (other == null)
			return false;
		for (var i = 0; i < _values.Length; i++)
		{
			// Each part may differ by up to 0.0001 and still count as equal.
			if (Math.Abs(_values[i] - other._values[i]) > Tolerance)
				return false;
		}
		return true;
	}

	public void CopyFrom(PartValues other)
	{
		Array.Copy(other._values, _values, _values.Length);
	}
}

internal sealed class ItemEffects
{
	/// <summary>
	/// One transform under an item that has a locally scaled particle system or sits inside one. ScaledAbove counts the
	/// locally scaled systems that enclose it. Each node remembers the scale and position the prefab gave it.
	/// </summary>
	private readonly struct Node
	{
		public readonly Transform T;
		public readonly Vector3 Scale;
		public readonly Vector3 Position;
		public readonly int ScaledAbove;
		public readonly bool Local;
		public readonly ParticleSystemRenderer Stretch;
		public readonly float Length;
		public readonly bool World;

		public Node(Transform t, int scaledAbove, ParticleSystem local)
		{
			T = t;
			Scale = t.localScale;
			Position = t.localPosition;
			ScaledAbove = scaledAbove;
			Local = local != null;
			Stretch = local != null ? t.GetComponent<ParticleSystemRenderer>() : null;
			if (Stretch != null && Stretch.renderMode != ParticleSystemRenderMode.Stretch)
				Stretch = null;
			Length = Stretch != null ? Stretch.lengthScale : 0f;
			World = local != null && local.main.simulationSpace == ParticleSystemSimulationSpace.World;
		}
	}

	private readonly Transform _item;
	private readonly Transform _joint;
	private readonly List<Node> _nodes;
	private float _applied = 1f;

	private ItemEffects(Transform item, Transform joint, List<Node> nodes)
	{
		_item = item;
		_joint = joint;
		_nodes = nodes;
	}

	public int Count => _nodes.Count;

	/// <summary>
	/// The item or the joint it was attached to has been destroyed.
	/// </summary>
	public bool Destroyed => _item == null || _joint == null;

	public Transform Joint => _joint;

	public static ItemEffects Capture(Transform item, Transform joint)
	{
		var nodes = new List<Node>();
		for (var i = 0; i < item.childCount; i++)
			Collect(item.GetChild(i), 0, nodes);
		return nodes.Count > 0 ? new ItemEffects(item, joint, nodes) : null;
	}

	private static void Collect(Transform t, int scaledAbove, List<Node> nodes)
	{
		var ps = t.GetComponent<ParticleSystem>();
		var scaled = ps != null && ps.main.scalingMode == ParticleSystemScalingMode.Local;
		if (scaled || scaledAbove > 0)
			nodes.Add(new Node(t, scaledAbove, scaled ? ps : null));
		var next = scaled ? scaledAbove + 1 : 0;
		for (var i = 0; i < t.childCount; i++)
			Collect(t.GetChild(i), next, nodes);
	}

	public void Apply(float itemSize)
	{
		// _applied starts at 1 to match the captured prefab values, so a size within 0.0001 of the
		// last one skips the walk.
		if (Mathf.Abs(itemSize - _applied) < PartValues.Tolerance)
			return;
		foreach (var n in _nodes)
		{
			if (n.T != null)
			{
				// Always computed from the captured values, so repeated calls never compound.
				n.T.localScale = n.Scale * BodyParts.EffectScale(itemSize, n.ScaledAbove, n.Local);
				n.T.localPosition = n.Position * BodyParts.EffectOffset(itemSize, n.ScaledAbove);
			}
			if (n.Stretch != null)
				n.Stretch.lengthScale = BodyParts.StretchLength(n.Length, itemSize, n.World);
		}
		_applied = itemSize;
	}
}
