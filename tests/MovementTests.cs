/*
 * Checks that movement, gravity, falling and animation speeds follow the local player's size while
 * a remote player keeps vanilla values. A local player sized through Host.Local sits next to a
 * remote spawned from a bare ZDO. The tests drive frames with Host.Frames and then read the speed
 * fields, the rigidbody velocity, fall damage, the SE_Stats fall cap and the animator floats.
 */
using System;
using UnityEngine;
using Xunit;

namespace Calvezo.ResizePlayer.Tests;

public class MovementTests
{
	private static readonly int s_forward = ZSyncAnimation.GetHash("forward_speed");

	[Fact]
	public void Movement_FollowsTheStrideOnTheLocalPlayerOnly()
	{
		var player = Host.Local((Part.Overall, 2f));
		var remote = Host.Spawn(new ZDO(2));
		Host.Frames(3);
		// All six values come from one frame-driven update; the remote keeping m_speed 4 shows
		// that only the local player's movement is changed.
		Assert.Equal((1.6f * 2f, 8f, 14f, 4f, 4f, 2f), (player.m_walkSpeed, player.m_speed, player.m_runSpeed, player.m_crouchSpeed, player.m_swimSpeed, player.m_acceleration));
		Assert.Equal((16f, 4f), (player.m_jumpForce, player.m_jumpForceForward));
		Assert.Equal(4f, remote.m_speed);

		player.m_body.velocity = Vector3.zero;
		Host.Frames();
		// With the velocity zeroed, a single frame adds a downward -9.81 × 0.5 at overall 2.
		Assert.Equal(-9.81f * 0.5f, player.m_body.velocity.y, 4);

		foreach (var character in new Character[] { player, remote })
		{
			character.m_groundContact = true;
			character.m_maxAirAltitude = character.transform.position.y + 8f;
			character.UpdateGroundContact(0.02f);
		}
		Assert.Equal(100f, player.m_health);
		// A drop 8 above the ground harms only the remote player, so the fall-damage height is
		// raised for the local player only.
		Assert.True(remote.m_health < 100f);

		var stats = new SE_Stats { m_name = "Falling", m_maxMaxFallSpeed = 20f };
		player.m_seman.AddStatusEffect(stats);
		var onGround = new Vector3(0f, -100f, 0f);
		stats.ModifyWalkVelocity(ref onGround);
		// At size 2 the falling cap of 20 becomes 40.
		Assert.Equal(-40f, onGround.y);

		player.m_zanim.SetFloat(s_forward, 8f);
		player.m_zanim.SetFloat(ZSyncAnimation.GetHash("sideway_speed"), 6f);
		player.m_zanim.SetFloat(ZSyncAnimation.GetHash("turn_speed"), 6f);
		remote.m_zanim.SetFloat(s_forward, 8f);
		// Forward and sideways animation speeds are divided by the size 2 (8 to 4, 6 to 3), and
		// turn speed is left at 6.
		Assert.Equal(4f, player.m_animator.GetFloat(s_forward));
		Assert.Equal(3f, player.m_animator.GetFloat(ZSyncAnimation.GetHash("sideway_speed")));
		Assert.Equal(6f, player.m_animator.GetFloat(ZSyncAnimation.GetHash("turn_speed")));
		Assert.Equal(8f, remote.m_animator.GetFloat(s_forward));
	}

	[Fact]
	public void ExtraGravity_SkipsABodyThatIsNotSimulatedOnItsOwn()
	{
		var player = Host.Local((Part.Legs, 2f));
		Host.Frames();
		// Each pair puts the body in one state where extra gravity must not act, then restores it.
		// Sleep is undone by AddForce, which wakes the body.
		var states = new (Action set, Action unset)[]
		{
			(() => player.m_body.Sleep(), () => player.m_body.AddForce(Vector3.zero, ForceMode.Acceleration)),
			(() => player.m_body.isKinematic = true, () => player.m_body.isKinematic = false),
			(() => player.m_body.useGravity = false, () => player.m_body.useGravity = true),
			(() => player.m_waterLevel = 5f, () => player.m_waterLevel = -10000f),
			(() => player.m_attached = true, () => player.m_attached = false),
			(() => player.m_debugFly = true, () => player.m_debugFly = false),
			(() => player.m_teleporting = true, () => player.m_teleporting = false),
			(() => player.m_health = 0f, () => player.m_health = 100f),
		};
		foreach (var (set, unset) in states)
		{
			set();
			player.m_body.velocity = Vector3.zero;
			Host.Frames();
			Assert.Equal(Vector3.zero, player.m_body.velocity);
			unset();
		}
		Host.Frames();
		// After every state is undone the body falls again, which shows that each state alone had
		// blocked the extra gravity.
		Assert.True(player.m_body.velocity.y < 0f);
	}

	[Fact]
	public void FallSpeedCap_CutsOnlyFallingSpeedPastTheAirLimit()
	{
		var player = Host.Local((Part.Overall, 4f));
		Host.Frames();
		var stats = new SE_Stats { m_name = "Falling", m_maxMaxFallSpeed = 20f };
		player.m_seman.AddStatusEffect(stats);
		var falling = new Vector3(1f, -100f, 0f);
		var rising = new Vector3(0f, 100f, 0f);
		stats.ModifyWalkVelocity(ref falling);
		stats.ModifyWalkVelocity(ref rising);
		// The cap is 40 here at size 4, just as at size 2, so it does not keep growing with the
		// size. The sideways 1 is left as it was.
		Assert.Equal(new Vector3(1f, -40f, 0f), falling);
		Assert.Equal(100f, rising.y);
	}
}
