/*
 * Checks that each player's body and projectiles follow that player's own size. Local players get
 * sizes from the plugin config through Host.Local, and RemoteGiant's remote player gets its size
 * from a ZDO float. Every test runs Host.Frames after changing a size and before asserting. The
 * projectile tests place a GameCamera 8 behind and 1 to the side of the eye and put capsules along
 * its forward ray as crosshair targets.
 */
using UnityEngine;
using Xunit;

namespace Calvezo.ResizePlayer.Tests;

public class BodyTests
{
	/// <summary>
	/// A remote player sized only by the overall float of 3 stored under the plugin's ZDO key, with
	/// no local config involved.
	/// </summary>
	private static Player RemoteGiant()
	{
		var zdo = new ZDO(2);
		zdo.Set(BodyParts.ZdoKey(Part.Overall).GetStableHashCode(), 3f);
		return Host.Spawn(zdo);
	}

	[Fact]
	public void BodySize_RadiusHeightAndGroundContactFollowEachPlayersSize()
	{
		var player = Host.Local((Part.Overall, 2f));
		var remote = RemoteGiant();
		var boar = Host.Capsule(Vector3.zero);
		boar.transform.localScale = Vector3.one * 2f;
		Host.Frames();
		// Worked numbers: a radius of 0.8 at size 2 implies 0.4 per unit of size, so the remote at
		// size 3 is expected at 1.2.
		Assert.Equal((0.8f, 3.7f), (player.GetRadius(), player.GetHeight()));
		Assert.Equal(1.2f, remote.GetRadius(), 4);
		// A capsule that is not a player keeps radius 0.5 even with its transform scaled by 2, so
		// only players get size-based bodies.
		Assert.Equal(0.5f, boar.AddComponent<Character>().GetRadius());

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 3f;
		Host.Frames();
		foreach (var giant in new[] { player, remote })
			giant.OnCollisionStay(new Collision(giant.transform.position + new Vector3(0.5f, 1f, 0f)));
		Assert.True(player.m_groundContact);
		Assert.False(remote.m_groundContact);
	}

	[Fact]
	public void Projectiles_SpawnByTheOverallSizeAndAimAtTheCrosshair()
	{
		var player = Host.Local((Part.Overall, 2f));
		var camera = Host.Add<GameCamera>();
		Host.Frames();
		var eye = player.m_eye.position;
		camera.transform.position = eye + new Vector3(1f, 0f, -8f);
		var target = Host.Capsule(camera.transform.position + (Host.Forward * 30f));
		var attack = new Attack { m_character = player };
		attack.GetProjectileSpawnPoint(out var spawn, out var aim);
		// The spawn is 0.5 of Host.Forward ahead of the eye per unit of size: 0.5 × 2 gives one
		// Host.Forward. The remote case below keeps the plain 0.5.
		Assert.Equal(eye + Host.Forward, spawn);
		// The aim passes through the crosshair hit, 0.5 short of the target's centre, which is the
		// capsule radius.
		Assert.Equal((target.transform.position - (Host.Forward * 0.5f) - spawn).normalized, aim);

		Object.Destroy(target);
		attack.GetProjectileSpawnPoint(out spawn, out aim);
		Assert.Equal((camera.transform.position + (Host.Forward * 1009f) - spawn).normalized, aim);

		attack.m_useCharacterFacing = true;
		attack.GetProjectileSpawnPoint(out _, out aim);
		Assert.Equal(Host.Forward, aim);

		var remote = RemoteGiant();
		new Attack { m_character = remote }.GetProjectileSpawnPoint(out spawn, out aim);
		Assert.Equal((remote.m_eye.position + (Host.Forward * 0.5f), Host.Forward), (spawn, aim));
	}

	[Fact]
	public void Aim_SkipsOwnCollidersAndKeepsTwiceTheSideOffset()
	{
		var player = Host.Local((Part.Overall, 2f));
		var camera = Host.Add<GameCamera>();
		Host.Frames();
		camera.transform.position = player.m_eye.position + new Vector3(1f, 0f, -8f);
		// Parented under the player, this capsule counts as the player's own collider. The second
		// half shows it is skipped, because the aim then passes it at 12 and reaches the far
		// capsule at 20.
		Host.Capsule(camera.transform.position + (Host.Forward * 12f), player.transform);
		var near = Host.Capsule(camera.transform.position + (Host.Forward * 10f));
		var attack = new Attack { m_character = player };
		attack.GetProjectileSpawnPoint(out var spawn, out var aim);
		// The near hit lies 9.5 along the camera ray, only 0.5 past the spawn at 9 (8 to the eye
		// plus 1). The expected aim point at 11 keeps it twice the 1-unit side offset beyond the
		// spawn.
		Assert.Equal((camera.transform.position + (Host.Forward * 11f) - spawn).normalized, aim);

		Object.Destroy(near);
		var far = Host.Capsule(camera.transform.position + (Host.Forward * 20f));
		attack.GetProjectileSpawnPoint(out spawn, out aim);
		Assert.Equal((far.transform.position - (Host.Forward * 0.5f) - spawn).normalized, aim);
	}
}
