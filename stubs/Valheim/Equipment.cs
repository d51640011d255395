// Stand-in for the game's equipment, item database, foot IK and camera (assembly_valheim).
// Not the game: only the members the plug-in, the example and the tests call, with plain bodies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class VisEquipment : MonoBehaviour
{
	public SkinnedMeshRenderer m_bodyModel;

	/// <summary>Instantiates the item prefab under the joint.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
	{
		var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
		return prefab == null ? null : Object.Instantiate(prefab, joint);
	}

	/// <summary>
	/// Instantiates each piece of the armour prefab under the bone its name names, or a skinned piece under the body
	/// model's parent.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public List<GameObject> AttachArmor(int itemHash, int variant = -1)
	{
		var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
		if (prefab == null)
			return null;
		var animator = m_bodyModel.GetComponentInParent<Animator>();
		var pieces = new List<GameObject>();
		for (var i = 0; i < prefab.transform.childCount; i++)
		{
			var piece = prefab.transform.GetChild(i);
			var parent = piece.GetComponent<SkinnedMeshRenderer>() != null ? m_bodyModel.transform.parent
				: animator.GetBoneTransform((HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), piece.name));
			pieces.Add(Object.Instantiate(piece.gameObject, parent));
		}
		return pieces;
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();

	private void Awake() => instance = this;

	public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class CharacterAnimEvent : MonoBehaviour
{
	public bool m_footIK = true;
	public bool m_useFeetValues;
	public float m_footOffset = 0.1f;
	public float m_footStepHeight = 0.2f;
	public float m_stabalizeDistance = 0.1f;
	public Foot[] m_feets = new Foot[0];

	public class Foot
	{
		public float m_footOffset = 0.1f;
		public float m_footStepHeight = 0.2f;
		public float m_stabalizeDistance = 0.1f;
	}
}

public class GameCamera : MonoBehaviour
{
	public static GameCamera instance;
	public float m_distance = 4f;
	public float m_minDistance = 1f;
	public float m_maxDistance = 6f;
	public float m_maxDistanceBoat = 6f;
	public float m_zoomSens = 10f;
	public float m_nearClipPlaneMin = 0.1f;
	public float m_nearClipPlaneMax = 0.5f;

	private void Awake() => instance = this;

	private void LateUpdate() => UpdateCamera(Time.deltaTime);

	/// <summary>Keeps the distance within its limits and places the camera that far behind the local player's eye.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateCamera(float dt)
	{
		m_distance = Mathf.Min(m_maxDistance, Mathf.Max(m_minDistance, m_distance));
		var player = Player.m_localPlayer;
		if (player != null)
			transform.position = player.m_eye.position - (transform.forward * m_distance);
	}
}
