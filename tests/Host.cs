// Does the host's part for the tests, as the example does: loads the plug-in once per process (PatchAll must run
// once), makes the scene, spawns players and runs frames. Tests run one at a time: the code has statics.
using System.Collections.Generic;
using BepInEx.Logging;
using Calvezo.ResizePlayer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvezo.ResizePlayer.Tests;

static class Host
{
	public static readonly Vector3 Forward = new Vector3(0f, 0f, 1f);
	public static readonly List<string> Logged = new List<string>();
	private static readonly List<GameObject> s_made = new List<GameObject>();

	static Host()
	{
		ManualLogSource.Logged += Logged.Add;
		new GameObject("BepInEx").AddComponent<ResizePlayerPlugin>();
		new GameObject("_NetScene").AddComponent<ZNetScene>();
	}

	/// <summary>Clears what the last test made, sets the sizes and spawns the local player, owned by this peer.</summary>
	public static Player Local(params (Part part, float size)[] sizes)
	{
		foreach (var go in s_made)
			Object.Destroy(go);
		s_made.Clear();
		ResizePlayerPlugin.Enabled.Value = true;
		foreach (var part in BodyParts.All)
			ResizePlayerPlugin.Sizes[part].Value = 1f;
		foreach (var (part, size) in sizes)
			ResizePlayerPlugin.Sizes[part].Value = size;
		Player.m_localPlayer = Spawn(new ZDO(ZDO.s_localPeer));
		return Player.m_localPlayer;
	}

	/// <summary>Spawns the player a ZDO stands for; with another peer's ZDO, a remote player.</summary>
	public static Player Spawn(ZDO zdo) => Made(ZNetScene.instance.CreateObject(zdo)).GetComponent<Player>();

	public static T Add<T>() where T : Component => Made(new GameObject(typeof(T).Name)).AddComponent<T>();

	public static GameObject Made(GameObject go)
	{
		s_made.Add(go);
		return go;
	}

	/// <summary>A capsule collider at a world position, the camera's ray target.</summary>
	public static GameObject Capsule(Vector3 position, Transform parent = null)
	{
		var go = Made(new GameObject("capsule"));
		go.AddComponent<CapsuleCollider>();
		go.transform.SetParent(parent);
		go.transform.position = position;
		return go;
	}

	public static void Frames(int count = 1)
	{
		for (var i = 0; i < count; i++)
			MonoBehaviour.RunFrame(0.5f);
	}

	public static Transform Bone(Player player, HumanBodyBones bone) => player.m_animator.GetBoneTransform(bone);
}
