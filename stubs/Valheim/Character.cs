// Stand-in for the game's characters (assembly_valheim): Character, Player, status effects and attacks.
// Not the game: only the members the plug-in, the example and the tests call, with plain bodies. Every member is
// public, as in the publicized assembly the plug-in compiles against.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
	public CapsuleCollider m_collider;
	public Rigidbody m_body;
	public ZNetView m_nview;
	public ZSyncAnimation m_zanim;
	public Animator m_animator;
	public Transform m_eye;
	public GameObject m_visual;
	public SEMan m_seman;

	public float m_walkSpeed = 1.6f;
	public float m_speed = 4f;
	public float m_runSpeed = 7f;
	public float m_crouchSpeed = 2f;
	public float m_swimSpeed = 2f;
	public float m_acceleration = 1f;
	public float m_jumpForce = 8f;
	public float m_jumpForceForward = 2f;
	public float m_swimDepth = 1.5f;

	public float m_health = 100f;
	public bool m_groundContact;
	public float m_maxAirAltitude;
	public float m_waterLevel = -10000f;
	public float m_tarLevel = -10000f;
	public bool m_attached;
	public bool m_debugFly;
	public bool m_teleporting;

	public virtual void Awake()
	{
		m_collider = GetComponent<CapsuleCollider>();
		m_body = GetComponent<Rigidbody>();
		m_nview = GetComponent<ZNetView>();
		m_zanim = GetComponent<ZSyncAnimation>();
		m_animator = GetComponentInChildren<Animator>();
		m_seman = new SEMan(this);
		m_maxAirAltitude = transform.position.y;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetRadius() => m_collider.radius;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetHeight() => m_collider.height;

	public bool IsOnGround() => m_groundContact;
	public bool IsSwimming() => InLiquidSwimDepth();
	public bool IsAttached() => m_attached;
	public bool IsDebugFlying() => m_debugFly;
	public bool IsTeleporting() => m_teleporting;
	public bool IsDead() => m_health <= 0f;

	/// <summary>How deep the character stands in water or tar.</summary>
	public float InLiquidDepth() => Mathf.Max(0f, Mathf.Max(m_waterLevel, m_tarLevel) - transform.position.y);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool InLiquidSwimDepth() => InLiquidDepth() > m_swimDepth;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool InLiquidSwimDepth(float depth) => depth > m_swimDepth;

	/// <summary>Landing more than 4 m below the peak costs health for the excess; then the peak follows the body.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateGroundContact(float dt)
	{
		var y = transform.position.y;
		if (m_groundContact && m_maxAirAltitude - y > 4f)
			m_health -= (m_maxAirAltitude - y - 4f) * 10f;
		m_maxAirAltitude = m_groundContact ? y : Mathf.Max(m_maxAirAltitude, y);
	}

	/// <summary>Ground contact: a point below the capsule's centre and within its radius of the bottom.</summary>
	public void OnCollisionStay(Collision collision)
	{
		var radius = m_collider.radius;
		var centre = transform.position + m_collider.center;
		foreach (var point in collision.points)
		{
			if (point.y < centre.y && point.y - transform.position.y < radius)
				m_groundContact = true;
		}
	}

	/// <summary>Slows the speed by how deep the character wades, against a third of its height.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ApplyLiquidResistance(ref float speed)
	{
		var depth = InLiquidDepth();
		if (depth <= 0f || m_seman.HaveStatusEffect(SEMan.s_statusEffectTared))
			return;
		var drag = m_tarLevel > m_waterLevel ? 0.1f : 0.05f;
		var swimming = Mathf.Min(1f, depth / (m_collider.height / 3f));
		speed -= speed * speed * swimming * drag;
	}
}

public class Player : Character
{
	public static Player m_localPlayer;

	public float m_maxInteractDistance = 5f;
	public float m_maxPlaceDistance = 8f;
	public GameObject m_hoveringPiece;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void Awake() => base.Awake();

	/// <summary>Hides the body while the camera is close to the eye.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void FixedUpdate()
	{
		var camera = GameCamera.instance;
		if (camera != null)
			m_visual.SetActive(!(Vector3.Distance(camera.transform.position, m_eye.position) < 2f));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void FindHoverObject(out GameObject hover) => hover = CameraRay(50f, m_maxInteractDistance, out var hit) ? hit.collider.gameObject : null;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool PieceRayTest(out Vector3 point)
	{
		var found = CameraRay(50f, m_maxPlaceDistance, out var hit);
		point = hit.point;
		return found;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool RemovePiece()
	{
		if (!CameraRay(50f, m_maxInteractDistance, out var hit))
			return false;
		Destroy(hit.collider.gameObject);
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool CopyPiece() => CameraRay(50f, m_maxInteractDistance, out _);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateWearNTearHover() => m_hoveringPiece = CameraRay(50f, m_maxInteractDistance, out var hit) ? hit.collider.gameObject : null;

	/// <summary>The nearest hit of the camera ray, other than this player, within reach of the eye.</summary>
	private bool CameraRay(float length, float reach, out RaycastHit hit)
	{
		var camera = GameCamera.instance;
		var hits = camera == null ? new RaycastHit[0] : Physics.RaycastAll(camera.transform.position, camera.transform.forward, length, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
		var inReach = hits.Where(h => !h.collider.transform.IsChildOf(transform) && Vector3.Distance(h.point, m_eye.position) <= reach).OrderBy(h => h.distance).ToArray();
		hit = inReach.FirstOrDefault();
		return inReach.Length > 0;
	}
}

public class StatusEffect
{
	public string m_name;
	public Character m_character;
}

public class SE_Stats : StatusEffect
{
	public float m_maxMaxFallSpeed;

	/// <summary>Caps the fall speed.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ModifyWalkVelocity(ref Vector3 vel)
	{
		if (m_maxMaxFallSpeed > 0f && vel.y < -m_maxMaxFallSpeed)
			vel.y = -m_maxMaxFallSpeed;
	}
}

public class SEMan
{
	public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
	public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
	private readonly Character m_character;

	public SEMan(Character character) => m_character = character;

	public void AddStatusEffect(StatusEffect statusEffect)
	{
		statusEffect.m_character = m_character;
		m_statusEffects.Add(statusEffect);
	}

	public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.m_name.GetStableHashCode() == nameHash);
}

public class Attack
{
	public Character m_character;
	public bool m_useCharacterFacing;
	public Vector3 m_spawnOffset = new Vector3(0f, 0f, 0.5f);

	public Transform GetAttackOrigin() => m_character.m_eye;

	/// <summary>The spawn point lies a fixed offset from the attack origin; the aim is the character's forward.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
	{
		spawnPoint = GetAttackOrigin().position + m_spawnOffset;
		aimDir = m_character.transform.forward;
	}
}
