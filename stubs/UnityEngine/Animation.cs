// Stand-in for Unity's engine (UnityEngine): the animator, renderers and particle systems.
// Not Unity: nothing is animated or drawn; these hold the values the game and the plug-in set and read.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum HumanBodyBones
	{
		Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, UpperChest,
		Neck, Head, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes,
	}

	public class Animator : Component
	{
		private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
		private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

		/// <summary>Humanoid when there is a hips bone below.</summary>
		public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

		/// <summary>The descendant named after the bone.</summary>
		public Transform GetBoneTransform(HumanBodyBones humanBoneId) => FindBelow(transform, humanBoneId.ToString());

		private static Transform FindBelow(Transform t, string boneName)
		{
			for (var i = 0; i < t.childCount; i++)
			{
				var child = t.GetChild(i);
				var found = child.name == boneName ? child : FindBelow(child, boneName);
				if (found != null)
					return found;
			}
			return null;
		}

		public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
		public void SetBool(int id, bool value) => _bools[id] = value;
		public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
		public void SetFloat(int id, float value) => _floats[id] = value;
	}

	public class SkinnedMeshRenderer : Component { }

	public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

	public enum ParticleSystemSimulationSpace { Local, World, Custom }

	public enum ParticleSystemRenderMode { Billboard, Stretch }

	public class ParticleSystem : Component
	{
		public MainModule main;

		public struct MainModule
		{
			public ParticleSystemScalingMode scalingMode;
			public ParticleSystemSimulationSpace simulationSpace;
		}
	}

	public class ParticleSystemRenderer : Component
	{
		public ParticleSystemRenderMode renderMode;
		public float lengthScale = 1f;
	}
}
