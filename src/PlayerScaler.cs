using System;
using System.Collections.Generic;
using UnityEngine;

namespace Calvezo.ResizePlayer
{
    /// <summary>
    /// Applies each peer's local scaling preferences to their player. Local players always use
    /// their own settings; on remote players the values arrive through the ZDO.
    /// </summary>
    internal sealed class PlayerScaler : MonoBehaviour
    {
        private static readonly (HumanBodyBones bone, Part part)[] BoneMap =
        {
            (HumanBodyBones.Hips,          Part.Hips),
            (HumanBodyBones.Spine,         Part.Belly),
            (HumanBodyBones.Chest,         Part.Chest),
            (HumanBodyBones.UpperChest,    Part.Chest),
            (HumanBodyBones.Neck,          Part.Neck),
            (HumanBodyBones.Head,          Part.Head),
            (HumanBodyBones.LeftUpperArm,  Part.Arms),
            (HumanBodyBones.RightUpperArm, Part.Arms),
            (HumanBodyBones.LeftLowerArm,  Part.Arms),
            (HumanBodyBones.RightLowerArm, Part.Arms),
            (HumanBodyBones.LeftHand,      Part.Hands),
            (HumanBodyBones.RightHand,     Part.Hands),
            (HumanBodyBones.LeftUpperLeg,  Part.Legs),
            (HumanBodyBones.RightUpperLeg, Part.Legs),
            (HumanBodyBones.LeftLowerLeg,  Part.Legs),
            (HumanBodyBones.RightLowerLeg, Part.Legs),
            (HumanBodyBones.LeftFoot,      Part.Feet),
            (HumanBodyBones.RightFoot,     Part.Feet),
            (HumanBodyBones.LeftToes,      Part.Feet),
            (HumanBodyBones.RightToes,     Part.Feet),
        };

        /// <summary>
        /// Hashed once; Apply reads it every frame.
        /// </summary>
        private static readonly int s_inWater = ZSyncAnimation.GetHash("inWater");

        /// <summary>The local player's current overall scale.</summary>
        internal static float LocalOverall = 1f;

        /// <summary>The local player's current leg length relative to normal.</summary>
        internal static float LocalStride = 1f;

        /// <summary>True while the local player is being resized, for the patches to check.</summary>
        internal static bool LocalResized;

        /// <summary>The local player's animation sync, for the patches to compare against.</summary>
        internal static ZSyncAnimation LocalZAnim;

        private readonly List<Bone> _bones = new List<Bone>();
        /// <summary>
        /// Never cleared when the bones are re-cached, so a bone already scaled by Apply keeps its
        /// first-seen scale as its original.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _originals = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Filled and returned by LocalTarget every frame instead of allocating a new set.
        /// </summary>
        private readonly PartValues _localTarget = PartValues.Identity();
        private readonly PartValues _remote = PartValues.Identity();
        private PartValues _lastPublished;
        private bool _haveRemote;
        private uint _lastRevision;

        private Player _player;
        private ZNetView _nview;

        private Animator _cachedAnimator;
        private bool _rootOriginalKnown;
        private Vector3 _rootOriginal = Vector3.one;

        private Transform _hips;
        private Transform _head;
        private Transform _armature;
        private Vector3 _armatureOriginal;
        // The armature is the skeleton's root, moved to keep the sole on the ground.
        private bool _armatureMoved;
        private CharacterAnimEvent _animEvent;
        // CharacterAnimEvent's foot IK distances are world distances, so they scale by the
        // resize factor at the feet.
        private Vector3 _ikOriginal;
        private Vector3[] _ikFootOriginals;
        private Transform _eye;
        private Vector3 _eyeOriginal;
        private bool _eyeMoved;
        /// <summary>How far the eye is currently lifted along the player's up direction, smoothed over time.</summary>
        private float _eyeLift;
        private const float EyeSmoothing = 0.5f; // seconds to settle

        private bool _applied;
        private bool _wasLocal;

        // The player's reach, swim depth and speeds before any resize.
        private bool _reachOriginalsKnown;
        private float _interactOriginal;
        private float _placeOriginal;
        private float _swimDepthOriginal;
        private float _walkSpeedOriginal;
        private float _jogSpeedOriginal;
        private float _runSpeedOriginal;
        private float _crouchSpeedOriginal;
        private float _swimSpeedOriginal;
        private float _accelerationOriginal;
        private float _jumpForceOriginal;
        private float _jumpForwardOriginal;

        /// <summary>
        /// Shared by every instance and never cleared, so each key logs once per session.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        /// <summary>
        /// Index 0 is the left foot and 1 the right.
        /// </summary>
        private readonly Transform[] _feet = new Transform[2];
        private readonly Vector3[] _soleLocal = new Vector3[2];
        private readonly bool[] _soleKnown = new bool[2];
        // One collected chain, reused across frames.
        private readonly List<(float vertical, float factor)> _chain = new List<(float vertical, float factor)>();
        private readonly List<(float solePos, float y)> _soles = new List<(float solePos, float y)>();

        private float _ikFactor = 1f;

        /// <summary>
        /// Shared by all instances; it is only passed where it is compared against or copied from.
        /// </summary>
        private static readonly PartValues s_identity = PartValues.Identity();

        /// <summary>The ZDO keys behind each part, hashed once.</summary>
        private static readonly int[] s_zdoHashes = Array.ConvertAll(BodyParts.All, p => BodyParts.ZdoKey(p).GetStableHashCode());

        /// <summary>The item effects that are scaled along with the avatar.</summary>
        private readonly List<ItemEffects> _effects = new List<ItemEffects>();

        /// <summary>One animated bone and the factor it gets.</summary>
        private sealed class Bone
        {
            /// <summary>The bone.</summary>
            public Transform T;

            /// <summary>The part the bone scales by.</summary>
            public Part Part;

            /// <summary>The part of the bone this one hangs from, or null when the part stands alone.</summary>
            public Part? ParentPart;

            /// <summary>The nearest bone that is also in the table.</summary>
            public Transform ParentT;

            /// <summary>The bone's scale before any resize.</summary>
            public Vector3 Original;
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            // Applies every frame, after the Animator and anything animation driven
            // has written its bones.

            if (_player == null || _nview == null || !_nview.IsValid())
            {
                return;
            }

            // Taken from the prefab, not this transform, whose scale Apply overwrites.
            if (!_rootOriginalKnown)
            {
                CaptureRootOriginal();
            }

            // Captured once, before ApplyReach and ApplySpeed overwrite these same fields. Every
            // later frame scales from these values, so nothing compounds.
            if (!_reachOriginalsKnown)
            {
                _interactOriginal = _player.m_maxInteractDistance;
                _placeOriginal = _player.m_maxPlaceDistance;
                _swimDepthOriginal = _player.m_swimDepth;
                _walkSpeedOriginal = _player.m_walkSpeed;
                _jogSpeedOriginal = _player.m_speed;
                _runSpeedOriginal = _player.m_runSpeed;
                _crouchSpeedOriginal = _player.m_crouchSpeed;
                _swimSpeedOriginal = _player.m_swimSpeed;
                _accelerationOriginal = _player.m_acceleration;
                _jumpForceOriginal = _player.m_jumpForce;
                _jumpForwardOriginal = _player.m_jumpForceForward;
                _reachOriginalsKnown = true;
            }

            // No usable bones yet.
            if (!EnsureBones())
            {
                return;
            }

            bool enabled = ResizePlayerPlugin.Enabled.Value;

            if (_player == Player.m_localPlayer)
            {
                // Latched and never cleared here, so OnDestroy knows to reset the statics.
                _wasLocal = true;

                // Disabled yields a null target. Apply restores once, the statics fall back to 1,
                // and the owner publishes identity.
                PartValues target = enabled ? LocalTarget() : null;
                Apply(target);

                LocalOverall = target != null ? target[Part.Overall] : 1f;
                LocalResized = target != null && !target.ApproximatelyEquals(s_identity);
                // Runs after Apply, since the reach uses the eye lift Apply just updated.
                ApplyReach(LocalOverall);

                // Stride Factor is given the overall size and the legs separately.
                LocalStride = target != null ? BodyParts.StrideFactor(target[Part.Overall], target[Part.Legs]) : 1f;
                ApplySpeed(LocalStride);

                LocalZAnim = _player.m_zanim;

                LogSyncFlagsOnce();

                // The owner is the one that simulates this player: normally themselves, but
                // possibly a neighbouring client that picked the unowned peer up.
                if (_nview.IsOwner())
                {
                    // Identity while disabled, so other players stop showing the old size.
                    Publish(_nview.GetZDO(), target ?? s_identity);
                }
            }
            else
            {
                if (enabled)
                {
                    // While disabled, the ZDO isn't read and _remote keeps its last values.
                    RefreshRemote(_nview.GetZDO());
                }

                Apply(enabled ? _remote : null);
            }

            UpdateEffects();
        }

        /// <summary>
        /// Adds the stride's extra gravity to the local player while their body is simulated by
        /// physics on its own (not swimming, attached, flying, teleporting or dead).
        /// </summary>
        private void FixedUpdate()
        {
            // An exact stride of 1 adds nothing, so the physics step is skipped.
            if (!_wasLocal || LocalStride == 1f || _player != Player.m_localPlayer)
            {
                return;
            }

            Rigidbody body = _player.m_body;
            // Sleeping bodies are skipped because AddForce wakes a sleeping rigidbody.
            if (body == null || !body.useGravity || body.isKinematic || body.IsSleeping() ||
                _player.IsSwimming() || _player.IsAttached() || _player.IsDebugFlying() ||
                _player.IsTeleporting() || _player.IsDead())
            {
                return;
            }

            // Acceleration mode ignores mass, so the extra pull is the same for any body weight.
            body.AddForce(Physics.gravity * BodyParts.ExtraGravity(LocalStride), ForceMode.Acceleration);
        }

        /// <summary>
        /// Scales an item's particle or light effects to match the avatar, using the joint the
        /// item hangs off; the label names the item in the log.
        /// </summary>
        internal void TrackEffects(Transform item, Transform joint, string label)
        {
            var effects = ItemEffects.Capture(item, joint);
            if (effects == null)
            {
                return;
            }

            // Applied right away so the effect matches before the next LateUpdate.
            effects.Apply(ScaleFactorAt(joint));
            _effects.Add(effects);

            // s_logged is static, so each label is logged once per session across all players.
            if (s_logged.Add("effects:" + label))
            {
                ResizePlayerPlugin.Log.LogInfo(
                    $"Item effects: {label} on {joint.name}, size {ScaleFactorAt(joint):0.###}, {effects.Count} transforms");
            }
        }

        /// <summary>Re-applies the tracked effects after the resize, dropping any that were destroyed.</summary>
        private void UpdateEffects()
        {
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                if (_effects[i].Destroyed)
                {
                    _effects.RemoveAt(i);
                    continue;
                }

                _effects[i].Apply(ScaleFactorAt(_effects[i].Joint));
            }
        }

        /// <summary>
        /// Writes the local player's settings to the ZDO when they change, only the parts that
        /// differ from what was last published.
        /// </summary>
        private void Publish(ZDO zdo, PartValues values)
        {
            if (values.ApproximatelyEquals(_lastPublished))
            {
                return;
            }

            foreach (Part part in BodyParts.All)
            {
                // Only parts that moved by more than 0.0001 are written. On the first publish,
                // every part is written.
                if (_lastPublished == null || Mathf.Abs(_lastPublished[part] - values[part]) > PartValues.Tolerance)
                {
                    // Indexing by (int)part relies on BodyParts.All listing every Part at the
                    // index equal to its value, since s_zdoHashes was built in that order.
                    zdo.Set(s_zdoHashes[(int)part], values[part]);
                }
            }

            if (_lastPublished == null)
            {
                _lastPublished = PartValues.Identity();
            }

            // Copies rather than keeping the reference, because values is often the reused
            // _localTarget, which LocalTarget overwrites every frame. A held reference would
            // always compare equal, and nothing would be published again.
            _lastPublished.CopyFrom(values);
        }

        /// <summary>
        /// Reads a remote player's settings from the ZDO when its data revision changes,
        /// clamping each value.
        /// </summary>
        private void RefreshRemote(ZDO zdo)
        {
            // _haveRemote forces the first read even when the revision happens to equal the
            // default 0.
            if (_haveRemote && zdo.DataRevision == _lastRevision)
            {
                return;
            }

            foreach (Part part in BodyParts.All)
            {
                // A key that was never written reads as 1, so a peer that never published shows at
                // normal size. Clamping bounds whatever a peer wrote.
                _remote[part] = BodyParts.Clamp(zdo.GetFloat(s_zdoHashes[(int)part], 1f));
            }

            _lastRevision = zdo.DataRevision;
            _haveRemote = true;
        }

        private void OnDestroy()
        {
            // Only an instance that was the local player resets the statics, so destroying a
            // remote player leaves the local values alone.
            if (_wasLocal)
            {
                LocalOverall = 1f;
                LocalStride = 1f;
                LocalResized = false;
                LocalZAnim = null;
            }
        }

        /// <summary>
        /// Takes the root's scale of the unmodified character from the vanilla prefab.
        /// </summary>
        private void CaptureRootOriginal()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            // Without a scene or prefab, the original is taken as one.
            _rootOriginal = prefab != null ? prefab.transform.localScale : Vector3.one;
            _rootOriginalKnown = true;
        }

        /// <summary>
        /// Finds the humanoid bones, remembers their resting scales, and works out which part's
        /// bone each bone hangs inside of. Re-caches when Valheim rebuilds the animator.
        /// </summary>
        private bool EnsureBones()
        {
            var animator = _player.m_animator;
            if (animator == null || !animator.isHuman)
            {
                LogOnce("no-humanoid", "Player has no humanoid animator; body parts can't be resized.");
                return false;
            }

            // Re-caches when the animator object changes or any cached bone has been destroyed.
            if (animator == _cachedAnimator && _bones.Count > 0 && AllBonesAlive())
            {
                return true;
            }

            _cachedAnimator = animator;
            _bones.Clear();

            var partOfBone = new Dictionary<Transform, Part>();

            foreach (var (hbb, part) in BoneMap)
            {
                var t = animator.GetBoneTransform(hbb);
                if (t == null)
                {
                    LogOnce("bone-" + hbb, $"Bone {hbb} not found on the player; it is skipped ({part}).");
                    continue;
                }

                // Remember each bone's resting scale across animator rebuilds, so
                // anything already applied doesn't get mistaken for the original.
                if (!_originals.TryGetValue(t, out var original))
                {
                    original = t.localScale;
                    _originals[t] = original;
                }

                partOfBone[t] = part;
                _bones.Add(new Bone { T = t, Part = part, Original = original });
            }

            // Each bone remembers the part of the nearest table bone above it. Ancestors that
            // aren't in the table can't stand in for one.
            foreach (var bone in _bones)
            {
                // The walk stops at the animator's transform, so nothing above the avatar counts
                // as a parent part.
                for (var p = bone.T.parent; p != null && p != animator.transform; p = p.parent)
                {
                    if (partOfBone.TryGetValue(p, out var parent))
                    {
                        bone.ParentPart = parent;
                        bone.ParentT = p;
                        break;
                    }
                }
            }

            CacheLegData(animator);
            CacheEye();
            CacheFootIk(animator);

            // False when no table bone was found, which skips the whole frame.
            return _bones.Count > 0;
        }

        /// <summary>
        /// Caches the eye and its resting place, while nothing is applied.
        /// </summary>
        private void CacheEye()
        {
            // Only cached while nothing is applied, because afterwards the eye's local position
            // carries the lift.
            if (_eye == null && _player.m_eye != null && !_applied)
            {
                _eye = _player.m_eye;
                _eyeOriginal = _eye.localPosition;
                // Fresh eye, fresh flag.
                _eyeMoved = false;
            }
        }

        /// <summary>
        /// Caches the animator's <see cref="CharacterAnimEvent"/> and its original foot IK distances.
        /// </summary>
        /// <param name="animator">The player's animator.</param>
        private void CacheFootIk(Animator animator)
        {
            // A destroyed component reads as null, so a rebuilt animator's new one is cached even
            // while applied; only the cached one is ever scaled, so its values are the originals.
            if (_animEvent != null)
            {
                return;
            }

            _animEvent = animator.GetComponent<CharacterAnimEvent>();
            if (_animEvent == null)
            {
                LogOnce("foot-ik", $"No {nameof(CharacterAnimEvent)} on the player's animator; a tiny player's feet may look lifted.");
                return;
            }

            // x is the foot offset, y the step height and z the stabilize distance; SetFootIk
            // reads them in that order.
            _ikOriginal = new Vector3(_animEvent.m_footOffset, _animEvent.m_footStepHeight, _animEvent.m_stabalizeDistance);

            var feet = _animEvent.m_feets;
            _ikFootOriginals = new Vector3[feet.Length];
            for (int i = 0; i < feet.Length; i++)
            {
                _ikFootOriginals[i] = new Vector3(feet[i].m_footOffset, feet[i].m_footStepHeight, feet[i].m_stabalizeDistance);
            }

            // The cached values are the unscaled ones.
            _ikFactor = 1f;

            if (s_logged.Add("foot-ik-values"))
            {
                ResizePlayerPlugin.Log.LogInfo(
                    $"Foot IK: enabled={_animEvent.m_footIK}, per-foot values={_animEvent.m_useFeetValues}, " +
                    $"ankle offset={_animEvent.m_footOffset:F3} m, step height={_animEvent.m_footStepHeight:F3} m, " +
                    $"feet={feet.Length}");
            }
        }

        /// <summary>
        /// Sets the IK parameters of a <see cref="CharacterAnimEvent"/>, once for the global settings and
        /// once for each foot.
        /// </summary>
        /// <param name="factor">The resize factor to scale the IK distances by.</param>
        private void ApplyFootIk(float factor)
        {
            // Nothing to do when the factor hasn't changed.
            if (_animEvent == null || Mathf.Abs(factor - _ikFactor) < PartValues.Tolerance)
            {
                return;
            }

            _ikFactor = factor;

            SetFootIk(ref _animEvent.m_footOffset, ref _animEvent.m_footStepHeight,
                ref _animEvent.m_stabalizeDistance, _ikOriginal, factor);

            var feet = _animEvent.m_feets;
            // Bounded by both arrays in case the feet array's length differs from when the
            // originals were captured.
            for (int i = 0; i < feet.Length && i < _ikFootOriginals.Length; i++)
            {
                SetFootIk(ref feet[i].m_footOffset, ref feet[i].m_footStepHeight,
                    ref feet[i].m_stabalizeDistance, _ikFootOriginals[i], factor);
            }
        }

        /// <summary>
        /// Sets one set of foot IK distances from their originals, through <see cref="BodyParts.FootIkDistance(float, float)"/>.
        /// </summary>
        /// <param name="factor">The current resize factor.</param>
        private static void SetFootIk(ref float offset, ref float stepHeight, ref float stabilize, Vector3 original, float factor)
        {
            offset = BodyParts.FootIkDistance(original.x, factor);
            stepHeight = BodyParts.FootIkDistance(original.y, factor);
            stabilize = BodyParts.FootIkDistance(original.z, factor);
        }

        private bool AllBonesAlive()
        {
            foreach (var bone in _bones)
            {
                if (bone.T == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the skeleton root and the feet to make grounding resized players easier.
        /// </summary>
        private void CacheLegData(Animator animator)
        {
            _hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            _head = animator.GetBoneTransform(HumanBodyBones.Head);
            _feet[0] = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _feet[1] = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            for (int i = 0; i < _feet.Length; i++)
            {
                // Computed once per side and kept across animator rebuilds.
                if (_feet[i] != null && !_soleKnown[i])
                {
                    _soleLocal[i] = RestSoleLocal(_feet[i]);
                    _soleKnown[i] = true;
                }
            }

            if (_hips == null || (!_soleKnown[0] && !_soleKnown[1]))
            {
                LogOnce("legs", "Couldn't find the hips or feet; feet may sink or float when Legs, Hips or Feet isn't 1.");
            }

            // The skeleton's root: the hips' parent. Nulled below when there's no clean single
            // bone above Hips to lift.
            var armature = _hips != null ? _hips.parent : null;
            // The parent check guarantees the armature has a parent, which Apply uses to turn the
            // lift into local space. The animator's own transform is excluded so the whole avatar
            // isn't treated as the skeleton root.
            if (armature == null || armature == animator.transform || armature.parent == null)
            {
                LogOnce("armature", "No separate skeleton root above the hips; feet may sink or float when Legs, Hips or Feet isn't 1.");
                armature = null;
            }

            if (armature != _armature)
            {
                _armature = armature;
                _armatureMoved = false;
                if (armature != null)
                {
                    _armatureOriginal = armature.localPosition;
                }
            }
        }

        /// <summary>
        /// Where a foot's sole sits: <see cref="BodyParts.RestSoleDepth"/> below its ankle in the vanilla rest pose, in the foot's own space.
        /// </summary>
        private Vector3 RestSoleLocal(Transform foot)
        {
            string path = foot.name;
            // The path leaves out this transform's own name because Transform.Find on the prefab
            // root takes paths relative to it.
            for (var p = foot.parent; p != null && p != transform; p = p.parent)
            {
                path = p.name + "/" + path;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            var vanilla = prefab != null ? prefab.transform.Find(path) : null;
            if (vanilla == null)
            {
                LogOnce("rest-foot", "Couldn't find " + path + " in the Player prefab; big feet stand on their ankles.");
                // Zero puts the sole at the ankle itself.
                return Vector3.zero;
            }

            var root = prefab.transform;
            // Dividing by the root's vertical scale gives the ankle height in unscaled units. A
            // zero scale falls back to 1 to avoid dividing by zero.
            float rootScale = root.lossyScale.y != 0f ? root.lossyScale.y : 1f;
            float ankle = Vector3.Dot(vanilla.position - root.position, root.up) / rootScale;
            float depth = BodyParts.RestSoleDepth(ankle);
            if (s_logged.Add("rest-sole"))
            {
                ResizePlayerPlugin.Log.LogInfo(
                    $"Ankle height in the Player prefab's rest pose: {ankle:F3} m (sole depth used: {depth:F3} m).");
            }

            // Moves down by the depth in world units and stores the point in the foot's own space,
            // so it follows the foot when animated or scaled. With a root scale of 2 and a depth
            // of 0.05, the point sits 0.1 below the ankle.
            return vanilla.InverseTransformPoint(vanilla.position - root.up * (depth * rootScale));
        }

        /// <summary>
        /// What should be showing right now.
        /// </summary>
        private PartValues LocalTarget()
        {
            foreach (Part part in BodyParts.All)
            {
                _localTarget[part] = BodyParts.Clamp(ResizePlayerPlugin.Sizes[part].Value);
            }

            return _localTarget;
        }

        /// <summary>
        /// Sets each bone to its local factor, then lifts the skeleton root by the feet's <see cref="BodyParts.GroundOffset"/> under the resize.
        /// </summary>
        private void Apply(PartValues target)
        {
            if (target == null)
            {
                if (_applied)
                {
                    Restore();
                }
                return;
            }

            // Each part's own factor at a bone, taking the parent part into account.
            foreach (var bone in _bones)
            {
                // A bone with no table bone above it, such as the hips, uses a parent factor of 1.
                float parent = bone.ParentPart.HasValue ? target[bone.ParentPart.Value] : 1f;
                // Always scaled from the recorded Original, never from the current scale, so
                // applying every frame doesn't compound: a factor of 1.1 stays 1.1 instead of
                // becoming 1.21 on the second frame.
                bone.T.localScale = bone.Original * BodyParts.LocalFactor(target[bone.Part], parent);
            }

            // The comparison avoids writing an unchanged scale every frame.
            var scale = _rootOriginal * target[Part.Overall];
            if (transform.localScale != scale)
            {
                transform.localScale = scale;
            }

            // Runs after the bone and root scales are written, so ScaleFactorAt sees this frame's
            // values. The left foot stands for both feet; without it, the root factor is used.
            ApplyFootIk(_feet[0] != null ? ScaleFactorAt(_feet[0]) : RootFactor);

            // The direction soles and the eye are measured and lifted along.
            var along = transform.up;

            float groundOffset = 0f;
            if (_armature != null)
            {
                _soles.Clear();
                bool inWater = _player.m_animator != null && _player.m_animator.GetBool(s_inWater);
                // While the animator reports inWater, the sole list stays empty and no foot
                // contributes to the ground offset.
                for (int i = 0; i < _feet.Length && !inWater; i++)
                {
                    // The sole is placed from the foot's current pose, so the chain measures where
                    // it is this frame.
                    if (_feet[i] != null && _soleKnown[i] && CollectChain(_feet[i],
                            _feet[i].TransformPoint(_soleLocal[i]), along))
                    {
                        _soles.Add((BodyParts.CurrentVertical(_chain), BodyParts.VanillaVertical(_chain)));
                    }
                }

                // A single applied value for the avatar as a whole, so the root is moved, not the bones.
                groundOffset = BodyParts.GroundOffset(_soles);
                // Writes while there is an offset, and once more after it returns to zero so the
                // armature goes back to its original. After that the flag stops further writes.
                if (Mathf.Abs(groundOffset) > 0.0001f || _armatureMoved)
                {
                    // Offset from the cached original, not the current position, so repeated
                    // frames don't accumulate. InverseTransformVector also undoes the parent's
                    // scale: with the parent at scale 2, a lift of 0.1 along up becomes 0.05
                    // locally.
                    _armature.localPosition = _armatureOriginal + _armature.parent.InverseTransformVector(along * groundOffset);
                    _armatureMoved = Mathf.Abs(groundOffset) > 0.0001f;
                }
            }

            // The eye follows the head, on top of the sole lift, smoothed over time.
            if (_eye != null)
            {
                float eyeTarget = groundOffset;
                if (_head != null && _head.parent != null && CollectChain(_head.parent, _head.position, along))
                {
                    // Adds how far the head now stands above or below its vanilla height over the
                    // hips.
                    eyeTarget += BodyParts.CurrentVertical(_chain) - BodyParts.VanillaVertical(_chain);
                }

                _eyeLift = BodyParts.SmoothToward(_eyeLift, eyeTarget, Time.deltaTime, EyeSmoothing);

                // Same pattern as the armature: one final write once the lift settles at zero,
                // then no more writes.
                if (Mathf.Abs(_eyeLift) > 0.0001f || _eyeMoved)
                {
                    _eye.localPosition = _eyeOriginal + _eye.parent.InverseTransformVector(along * _eyeLift);
                    _eyeMoved = Mathf.Abs(_eyeLift) > 0.0001f;
                }
            }

            _applied = true;
        }

        /// <summary>
        /// Sets the interact and place distances and the swim depth for the player's size.
        /// </summary>
        private void ApplyReach(float overall)
        {
            _player.m_maxInteractDistance = BodyParts.Reach(_interactOriginal, overall, _eyeLift);
            _player.m_maxPlaceDistance = BodyParts.Reach(_placeOriginal, overall, _eyeLift);
            // Swim depth scales linearly: an overall of 0.5 halves it.
            _player.m_swimDepth = _swimDepthOriginal * overall;
        }

        /// <summary>
        /// Sets the player's speeds and acceleration by the stride factor, and the jump forces by its jump factor.
        /// </summary>
        /// <param name="stride">The stride factor applied to the player's movement.</param>
        private void ApplySpeed(float stride)
        {
            _player.m_walkSpeed = _walkSpeedOriginal * stride;
            _player.m_speed = _jogSpeedOriginal * stride;
            _player.m_runSpeed = _runSpeedOriginal * stride;
            _player.m_crouchSpeed = _crouchSpeedOriginal * stride;
            _player.m_swimSpeed = _swimSpeedOriginal * stride;
            _player.m_acceleration = _accelerationOriginal * stride;
            float jump = BodyParts.JumpFactor(stride);
            _player.m_jumpForce = _jumpForceOriginal * jump;
            _player.m_jumpForceForward = _jumpForwardOriginal * jump;
        }

        /// <summary>
        /// How much this transform has been resized: the product of the resize factors of every
        /// animated bone from it up to the root, times the overall factor on the root itself.
        /// </summary>
        internal float ScaleFactorAt(Transform t) => PartFactorAt(t) * RootFactor;

        /// <summary>The root's scale relative to its original.</summary>
        internal float RootFactor =>
            _rootOriginalKnown && _rootOriginal.x != 0f
                ? transform.localScale.x / _rootOriginal.x
                : 1f;

        /// <summary>
        /// The resizing factor at a transform from the bones alone: the product of the bone
        /// factors from it up to the root.
        /// </summary>
        private float PartFactorAt(Transform t)
        {
            float factor = 1f;
            // Stops below this transform, whose scale RootFactor counts once instead.
            for (var p = t; p != null && p != transform; p = p.parent)
            {
                // Only bones with a recorded original scale contribute.
                if (_originals.TryGetValue(p, out var original) && original.x != 0f)
                {
                    factor *= p.localScale.x / original.x;
                }
            }

            return factor;
        }

        /// <summary>
        /// Walks up the parent chain from a bone to the hips, recording each level's current height on
        /// <paramref name="up"/> and the bone resize at it.
        /// </summary>
        /// <returns>False when the chain doesn't reach the hips.</returns>
        private bool CollectChain(Transform from, Vector3 tip, Vector3 up)
        {
            _chain.Clear();

            var at = tip;
            for (var p = from; p != null && p != transform; p = p.parent)
            {
                // Each entry is the height of the point below this level above this level's pivot
                // along up, with the resize at this level. The first point is the tip.
                _chain.Add((Vector3.Dot(at - p.position, up), PartFactorAt(p)));

                // The chain ends at the hips.
                if (p == _hips)
                {
                    return true;
                }

                at = p.position;
            }

            // Cleared on failure so no caller reads a partial chain.
            _chain.Clear();
            return false;
        }

        /// <summary>
        /// Puts every bone back to resting scale and the body back to its vanilla scale.
        /// </summary>
        private void Restore()
        {
            foreach (var bone in _bones)
            {
                if (bone.T != null)
                {
                    bone.T.localScale = bone.Original;
                }
            }

            transform.localScale = _rootOriginal;
            if (_armature != null)
            {
                _armature.localPosition = _armatureOriginal;
            }

            _armatureMoved = false;

            if (_eye != null)
            {
                _eye.localPosition = _eyeOriginal;
            }

            // After a resize _ikFactor isn't 1, so this writes the original distances back. When
            // it is already 1, nothing is written.
            ApplyFootIk(1f);

            // Already restored, so the eye doesn't keep writing its position back every frame.
            _eyeMoved = false;
            // Resetting the lift makes a later resize smooth up from the resting eye.
            _eyeLift = 0f;
            _applied = false;
        }

        /// <summary>Logs how vanilla Valheim handles player scale, once per session.</summary>
        private void LogSyncFlagsOnce()
        {
            if (!s_logged.Add("sync-flags"))
            {
                return;
            }

            var sync = GetComponent<ZSyncTransform>();
            string scaleSyncing = sync != null ? sync.m_syncScale.ToString() : "no ZSyncTransform";
            ResizePlayerPlugin.Log.LogInfo(
                $"Player scale sync in vanilla: ZSyncTransform.m_syncScale={scaleSyncing}, ZNetView.m_syncInitialScale={_nview.m_syncInitialScale}");
        }

        private static void LogOnce(string key, string message)
        {
            if (s_logged.Add(key))
            {
                ResizePlayerPlugin.Log.LogWarning(message);
            }
        }
    }
}
