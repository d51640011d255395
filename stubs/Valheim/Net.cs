// Stand-in for the game's network objects and scene (assembly_valheim): ZDO, ZNetView, ZNetScene, ZSync*.
// Not the game's network: a peer's player on another peer is a Player whose ZNetView holds the very ZDO its owner
// writes to. ZNetScene builds a placeholder humanoid Player in code (no art).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
	/// <summary>A hash of the characters that is the same in every process.</summary>
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			var hash = 5381;
			foreach (var c in str)
				hash = (hash * 33) ^ c;
			return hash;
		}
	}
}

/// <summary>An object's shared data: floats by hash, a revision that grows with each change, and its owner.</summary>
public class ZDO
{
	/// <summary>This peer's id.</summary>
	public static long s_localPeer = 1;
	private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
	public long m_owner;

	public ZDO(long owner) => m_owner = owner;

	public uint DataRevision { get; private set; }

	public bool IsOwner() => m_owner == s_localPeer;

	public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out var value) ? value : defaultValue;

	public void Set(int hash, float value)
	{
		m_floats[hash] = value;
		DataRevision++;
	}
}

public class ZNetView : MonoBehaviour
{
	public ZDO m_zdo;
	public bool m_syncInitialScale;

	public bool IsValid() => m_zdo != null;
	public bool IsOwner() => IsValid() && m_zdo.IsOwner();
	public ZDO GetZDO() => m_zdo;
}

public class ZSyncTransform : MonoBehaviour
{
	public bool m_syncScale;
}

public class ZSyncAnimation : MonoBehaviour
{
	private Animator m_animator;

	private void Awake() => m_animator = GetComponentInChildren<Animator>();

	public static int GetHash(string name) => name.GetStableHashCode();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetFloat(int hash, float value) => m_animator.SetFloat(hash, value);
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

	private void Awake()
	{
		instance = this;
		m_namedPrefabs["Player"] = BuildPlayer();
	}

	public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;

	/// <summary>Spawns the player a ZDO stands for, its ZNetView holding that ZDO.</summary>
	public GameObject CreateObject(ZDO zdo)
	{
		var go = BuildPlayer();
		go.GetComponent<ZNetView>().m_zdo = zdo;
		go.SetActive(true);
		return go;
	}

	/// <summary>An inactive placeholder humanoid: bones named after HumanBodyBones at plain human heights.</summary>
	private static GameObject BuildPlayer()
	{
		var root = new GameObject("Player");
		root.SetActive(false);
		var visual = Child("Visual", root.transform, 0f, 0f);
		visual.gameObject.AddComponent<Animator>();
		var body = Child("body", visual, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
		var hips = Child("Hips", Child("Armature", visual, 0f, 0f), 0f, 1f);
		var upperChest = Child("UpperChest", Child("Chest", Child("Spine", hips, 0f, 0.1f), 0f, 0.2f), 0f, 0.15f);
		Child("Head", Child("Neck", upperChest, 0f, 0.15f), 0f, 0.1f);
		var feet = new List<CharacterAnimEvent.Foot>();
		foreach (var side in new[] { -1f, 1f })
		{
			var name = side < 0f ? "Left" : "Right";
			var knee = Child(name + "LowerLeg", Child(name + "UpperLeg", hips, 0.1f * side, -0.05f), 0f, -0.45f);
			var foot = Child(name + "Foot", knee, 0f, -0.42f);
			Child(name + "Toes", foot, 0f, -0.05f).localPosition += new Vector3(0f, 0f, 0.12f);
			Child(name + "Hand", Child(name + "LowerArm", Child(name + "UpperArm", upperChest, 0.2f * side, 0.05f), 0.28f * side, 0f), 0.25f * side, 0f);
			feet.Add(new CharacterAnimEvent.Foot());
		}
		visual.gameObject.AddComponent<CharacterAnimEvent>().m_feets = feet.ToArray();

		var player = root.AddComponent<Player>();
		player.m_eye = Child("EyePos", root.transform, 0f, 1.7f);
		player.m_visual = visual.gameObject;
		root.AddComponent<ZNetView>();
		root.AddComponent<ZSyncTransform>();
		root.AddComponent<ZSyncAnimation>();
		root.AddComponent<Rigidbody>();
		var capsule = root.AddComponent<CapsuleCollider>();
		capsule.radius = 0.4f;
		capsule.height = 1.85f;
		capsule.center = new Vector3(0f, 0.925f, 0f);
		root.AddComponent<VisEquipment>().m_bodyModel = body;
		return root;
	}

	private static Transform Child(string name, Transform parent, float x, float y)
	{
		var t = new GameObject(name).transform;
		t.SetParent(parent);
		t.localPosition = new Vector3(x, y, 0f);
		return t;
	}
}
