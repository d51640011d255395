using System.IO;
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
		Assert.DoesNotContain(Host.Logged, line => line.StartsWith("[Warning"));
		Assert.NotNull(Host.Local().GetComponent<PlayerScaler>());
	}

	[Fact]
	public void LocalResize_ScalesRootAndBonesAndKeepsTheSolesOnTheGround()
	{
		var player = Host.Local((Part.Overall, 2f), (Part.Legs, 1.5f), (Part.Head, 0.5f), (Part.Chest, 1.2f), (Part.Feet, 3f));
		Host.Frames(20);

		Assert.Equal(new Vector3(2f, 2f, 2f), player.transform.localScale);
		Assert.Equal(3f, Host.Bone(player, HumanBodyBones.LeftLowerLeg).lossyScale.y, 4);
		Assert.Equal(1f, Host.Bone(player, HumanBodyBones.Head).lossyScale.y, 4);
		Assert.Equal(6f, Host.Bone(player, HumanBodyBones.RightToes).lossyScale.y, 4);
		Assert.Equal(2f, Host.Bone(player, HumanBodyBones.Spine).lossyScale.y, 4);
		var foot = Host.Bone(player, HumanBodyBones.LeftFoot);
		var sole = foot.position.y - (0.08f * foot.lossyScale.y);
		Assert.Equal(player.transform.position.y, sole, 3);
		Assert.Equal(Host.Bone(player, HumanBodyBones.Head).position.y, player.m_eye.position.y, 3);
		var animEvent = player.m_animator.GetComponent<CharacterAnimEvent>();
		Assert.Equal(0.1f * 6f, animEvent.m_footOffset, 4);
		Assert.Equal(0.2f * 6f, animEvent.m_feets[1].m_footStepHeight, 4);

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 12f;
		Host.Frames();
		Assert.Equal(10f, player.transform.localScale.x);
	}
}
