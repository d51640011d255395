/*
 * Checks the plugin as a whole: config binding, resizing of the local root and bones, and sharing
 * sizes through the ZDO. It also checks clamping and restoring vanilla values when the plugin is
 * disabled. Sizes are set through ResizePlayerPlugin.Sizes and Enabled, and a remote player
 * spawned from the local player's own ZDO sees what the local player publishes. Assertions follow
 * a call to Host.Frames.
 */
using System.IO;
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Calvezo.ResizePlayer.Tests;

public class PluginTests
{
	[Fact]
	public void Load_BindsTheConfigAndPatchesWithoutWarnings()
	{
		Host.Local();
		var config = File.ReadAllText(Path.Combine("BepInEx", "config", "calvezo.ResizePlayer.cfg"));
		Assert.Contains("Enabled = ", config);
		Assert.All(BodyParts.All, part => Assert.Contains(part + " = ", config));
		// Host.Logged collects log lines, and none may begin with a warning tag.
		Assert.DoesNotContain(Host.Logged, line => line.StartsWith("[Warning"));
		Assert.NotNull(Host.Local().GetComponent<PlayerScaler>());
	}

	[Fact]
	public void LocalResize_ScalesRootAndBonesAndKeepsTheSolesOnTheGround()
	{
		var player = Host.Local((Part.Overall, 2f), (Part.Legs, 1.5f), (Part.Head, 0.5f), (Part.Chest, 1.2f), (Part.Feet, 3f));
		Host.Frames(20);

		Assert.Equal(new Vector3(2f, 2f, 2f), player.transform.localScale);
		// A bone's scale multiplies overall by its part: legs 2 × 1.5 = 3, head 2 × 0.5 = 1, toes
		// 2 × 3 = 6. The spine is expected at the overall 2 alone.
		Assert.Equal(3f, Host.Bone(player, HumanBodyBones.LeftLowerLeg).lossyScale.y, 4);
		Assert.Equal(1f, Host.Bone(player, HumanBodyBones.Head).lossyScale.y, 4);
		Assert.Equal(6f, Host.Bone(player, HumanBodyBones.RightToes).lossyScale.y, 4);
		Assert.Equal(2f, Host.Bone(player, HumanBodyBones.Spine).lossyScale.y, 4);
		var foot = Host.Bone(player, HumanBodyBones.LeftFoot);
		// The sole is 0.08 below the foot bone per unit of the foot's scale, and it must land on
		// the root's height, so the skeleton is shifted to keep the player standing on the ground.
		var sole = foot.position.y - (0.08f * foot.lossyScale.y);
		Assert.Equal(player.transform.position.y, sole, 3);
		Assert.Equal(Host.Bone(player, HumanBodyBones.Head).position.y, player.m_eye.position.y, 3);
		var animEvent = player.m_animator.GetComponent<CharacterAnimEvent>();
		// Foot IK values scale with the foot's lossy scale of 6: 0.1 becomes 0.6 and 0.2 becomes
		// 1.2.
		Assert.Equal(0.1f * 6f, animEvent.m_footOffset, 4);
		Assert.Equal(0.2f * 6f, animEvent.m_feets[1].m_footStepHeight, 4);

		// The game rebuilds the animator while resized: the new anim event's foot IK is scaled too.
		UnityEngine.Object.Destroy(animEvent);
		UnityEngine.Object.Destroy(player.m_animator);
		player.m_animator = player.m_visual.AddComponent<Animator>();
		animEvent = player.m_visual.AddComponent<CharacterAnimEvent>();
		Host.Frames();
		Assert.Equal(0.1f * 6f, animEvent.m_footOffset, 4);

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 12f;
		Host.Frames();
		// Overall 12 is clamped to 10.
		Assert.Equal(10f, player.transform.localScale.x);
	}

	/// <summary>
	/// ZDO key hash for a part's shared size; other players read their sizes under these keys.
	/// </summary>
	private static int Key(Part part) => BodyParts.ZdoKey(part).GetStableHashCode();

	[Fact]
	public void Share_RemotePlayersShowThePublishedSizeClamped()
	{
		var local = Host.Local((Part.Overall, 2f), (Part.Arms, 1.5f));
		var zdo = local.m_nview.GetZDO();
		var remote = Host.Spawn(zdo);
		Host.Frames(2);
		Assert.Equal(2f, remote.transform.localScale.x);
		// The remote copies both the overall 2 and the arm part: its lower arm is 2 × 1.5 = 3.
		Assert.Equal(3f, Host.Bone(remote, HumanBodyBones.LeftLowerArm).lossyScale.x, 4);

		var revision = zdo.DataRevision;
		Host.Frames();
		// An unchanged size must not rewrite the ZDO, so DataRevision stays the same across
		// frames.
		Assert.Equal(revision, zdo.DataRevision);
		ResizePlayerPlugin.Sizes[Part.Overall].Value = 3f;
		Host.Frames(2);
		Assert.Equal(3f, remote.transform.localScale.x);

		var other = new ZDO(2);
		other.Set(Key(Part.Overall), 0.1f);
		var stranger = Host.Spawn(other);
		Host.Frames();
		// A published 0.1 is clamped up to 0.25, and the bones follow without a further factor.
		Assert.Equal(0.25f, stranger.transform.localScale.x);
		Assert.Equal(0.25f, Host.Bone(stranger, HumanBodyBones.LeftLowerLeg).lossyScale.x, 4);
	}

	[Fact]
	public void TurnOff_RestoresVanillaForEveryoneAndOnAgainResizes()
	{
		var local = Host.Local((Part.Overall, 2f), (Part.Legs, 1.5f), (Part.Feet, 2f), (Part.Neck, 2f));
		var remote = Host.Spawn(local.m_nview.GetZDO());
		var animEvent = local.m_animator.GetComponent<CharacterAnimEvent>();
		var skeletonRoot = Host.Bone(local, HumanBodyBones.Hips).parent;
		Host.Frames(3);
		// The skeleton root has been moved while resized, so the check below shows that disabling
		// puts it back at zero.
		Assert.NotEqual(Vector3.zero, skeletonRoot.localPosition);

		ResizePlayerPlugin.Enabled.Value = false;
		Host.Frames();
		foreach (var player in new[] { local, remote })
		{
			Assert.Equal(Vector3.one, player.transform.localScale);
			Assert.All(Enum.GetValues<HumanBodyBones>(), bone => Assert.Equal(Vector3.one, Host.Bone(player, bone).localScale));
		}
		Assert.Equal(Vector3.zero, skeletonRoot.localPosition);
		Assert.Equal(new Vector3(0f, 1.7f, 0f), local.m_eye.localPosition);
		Assert.Equal(0.1f, animEvent.m_feets[0].m_footOffset);
		Assert.Equal(1f, PlayerScaler.LocalOverall);
		Assert.Equal(1f, PlayerScaler.LocalStride);
		// While disabled, the ZDO publishes overall 1, so remote players also see the vanilla
		// size.
		Assert.Equal(1f, local.m_nview.GetZDO().GetFloat(Key(Part.Overall), 0f));

		ResizePlayerPlugin.Enabled.Value = true;
		Host.Frames();
		Assert.Equal(2f, local.transform.localScale.x);
	}
}
