/*
 * Checks that reach, wading and the game camera follow the local player's overall size. A
 * GameCamera added by Host.Add is driven by Host.Frames, and capsules from Host.Capsule are placed
 * in front of the eye as hover targets. In the reach test the camera is put 60 behind the eye, so
 * only the size-scaled reach can reach a target.
 */
using UnityEngine;
using Xunit;

namespace Calvezo.ResizePlayer.Tests;

public class ReachCameraTests
{
	[Fact]
	public void ReachAndWater_FollowTheOverallSize()
	{
		var player = Host.Local((Part.Overall, 3f));
		var camera = Host.Add<GameCamera>();
		Host.Frames(3);
		Assert.Equal((15f, 24f, 4.5f), (player.m_maxInteractDistance, player.m_maxPlaceDistance, player.m_swimDepth));

		var eye = player.m_eye.position;
		camera.transform.position = eye - (Host.Forward * 60f);
		var piece = Host.Capsule(eye + (Host.Forward * 10f));
		player.FindHoverObject(out var hover);
		player.UpdateWearNTearHover();
		// A capsule 10 ahead of the eye is found at size 3 even with the camera 60 behind it. At
		// size 1, further below, one only 3 ahead is not found.
		Assert.Same(piece, hover);
		Assert.Same(piece, player.m_hoveringPiece);
		Assert.True(player.PieceRayTest(out var point));
		// The piece ray stops at the capsule surface, 0.5 short of its centre at 10.
		Assert.Equal(eye.z + 9.5f, point.z, 3);
		Assert.True(player.CopyPiece());
		Assert.True(player.RemovePiece());
		// A destroyed object compares equal to null, so this shows that RemovePiece destroyed the
		// piece.
		Assert.True(piece == null);

		Assert.True(player.InLiquidSwimDepth(4f));
		player.m_waterLevel = 1f;
		var speed = 8f;
		player.ApplyLiquidResistance(ref speed);
		Assert.Equal(BodyParts.WadingSpeed(8f, 1f, 1.85f, 0.05f, 3f, 3f), speed);
		player.m_seman.AddStatusEffect(new StatusEffect { m_name = "Tared" });
		speed = 8f;
		player.ApplyLiquidResistance(ref speed);
		// With the status effect named Tared active, the liquid slowdown is skipped and the speed
		// stays at 8.
		Assert.Equal(8f, speed);

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 1f;
		Host.Frames();
		eye = player.m_eye.position;
		camera.transform.position = eye - (Host.Forward * 60f);
		Host.Capsule(eye + (Host.Forward * 3f));
		player.FindHoverObject(out hover);
		Assert.Null(hover);
	}

	[Fact]
	public void Camera_FollowsTheOverallSizeAndKeepsATinyBodyVisible()
	{
		var player = Host.Local((Part.Overall, 2f));
		var camera = Host.Add<GameCamera>();
		camera.m_distance = 5f;
		Host.Frames();
		// At size 2 the camera distance of 5 doubles to 10, and the limits scale with it.
		Assert.Equal((10f, 2f, 12f, 12f, 20f), (camera.m_distance, camera.m_minDistance, camera.m_maxDistance, camera.m_maxDistanceBoat, camera.m_zoomSens));
		Assert.Equal((0.1f, 0.5f), (camera.m_nearClipPlaneMin, camera.m_nearClipPlaneMax));
		Assert.Equal(player.m_eye.position - (Host.Forward * 10f), camera.transform.position);

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 0.5f;
		Host.Frames();
		Assert.Equal((2.5f, 0.5f, 3f), (camera.m_distance, camera.m_minDistance, camera.m_maxDistance));
		// At 0.5 the near clip planes halve, yet at size 2 they stayed 0.1 and 0.5, so they only
		// shrink.
		Assert.Equal((0.05f, 0.25f), (camera.m_nearClipPlaneMin, camera.m_nearClipPlaneMax));

		camera.transform.position = player.m_eye.position - (Host.Forward * 1.5f);
		player.FixedUpdate();
		Assert.True(player.m_visual.activeSelf);
		camera.transform.position = player.m_eye.position - (Host.Forward * 0.9f);
		player.FixedUpdate();
		// At size 0.5 the body stays visible with the camera 1.5 behind the eye and is hidden at
		// 0.9.
		Assert.False(player.m_visual.activeSelf);
	}

	[Fact]
	public void Camera_ANewCameraRecapturesItsVanillaLimits()
	{
		Host.Local((Part.Overall, 2f));
		var first = Host.Add<GameCamera>();
		Host.Frames();
		Object.Destroy(first.gameObject);
		var second = Host.Add<GameCamera>();
		second.m_maxDistance = 8f;
		Host.Frames();
		// The second camera's own limit of 8 is captured afresh and doubled to 16, instead of
		// reusing the first camera's limits.
		Assert.Equal((16f, 8f), (second.m_maxDistance, second.m_distance));
	}
}
