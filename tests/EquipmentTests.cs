/*
 * Checks how equipment attached to a resized player is scaled and how particle effects inside it
 * are corrected. Equipped must run before Prefab, because it creates the ObjectDB that Prefab
 * registers items into. AttachItem and AttachArmor then find those prefabs by the stable hash of
 * their names. Node builds a prefab hierarchy with optional particle systems, so the assertions
 * can read each node's localScale, localPosition and stretch length after attachment and after a
 * size change.
 */
using UnityEngine;
using Xunit;

namespace Calvezo.ResizePlayer.Tests;

public class EquipmentTests
{
	/// <summary>A node under the parent, with a particle system when a scaling mode is given.</summary>
	private static Transform Node(string name, Transform parent, ParticleSystemScalingMode? scaling = null, ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local)
	{
		// Every node sits one unit up from its parent, so a changed localPosition in an assertion
		// shows how much a parent's scale was undone.
		var t = new GameObject(name).transform;
		t.SetParent(parent);
		t.localPosition = Vector3.up;
		if (scaling != null)
		{
			// Only nodes given a scaling mode get a ParticleSystem and a Stretch renderer with
			// length 3; nodes without one stay plain transforms.
			t.gameObject.AddComponent<ParticleSystem>().main = new ParticleSystem.MainModule { scalingMode = scaling.Value, simulationSpace = space };
			var renderer = t.gameObject.AddComponent<ParticleSystemRenderer>();
			renderer.renderMode = ParticleSystemRenderMode.Stretch;
			renderer.lengthScale = 3f;
		}
		return t;
	}

	private static Transform Prefab(string name)
	{
		var prefab = Host.Made(new GameObject(name));
		// The prefab is kept inactive and registered in ObjectDB.instance, which is null until
		// Equipped has added the ObjectDB.
		prefab.SetActive(false);
		ObjectDB.instance.m_items.Add(prefab);
		return prefab.transform;
	}

	private static (Player, VisEquipment) Equipped(params (Part part, float size)[] sizes)
	{
		var player = Host.Local(sizes);
		Host.Add<ObjectDB>();
		Host.Frames();
		return (player, player.GetComponent<VisEquipment>());
	}

	[Fact]
	public void Equipment_ScalesWithItsJointAndItsEffectsFollowTheSize()
	{
		var (player, equipment) = Equipped((Part.Overall, 2f), (Part.Hands, 1.5f));
		Node("spark", Node("fx", Prefab("Sword"), ParticleSystemScalingMode.Local, ParticleSystemSimulationSpace.World));
		var helmet = Prefab("Helmet");
		Node("glow", Node("Head", helmet), ParticleSystemScalingMode.Local);
		Node("cape", helmet).gameObject.AddComponent<SkinnedMeshRenderer>();

		var sword = equipment.AttachItem("Sword".GetStableHashCode(), 0, Host.Bone(player, HumanBodyBones.RightHand)).transform;
		var fx = sword.GetChild(0);
		// The right-hand item's scale is overall 2 times hands 1.5, which gives 3.
		Assert.Equal(Vector3.one * 3f, sword.localScale);
		// The Local-scaling system in World space is scaled by the item's 3, and its stretch
		// length of 3 is divided by 3 to give 1.
		Assert.Equal((Vector3.one * 3f, 1f), (fx.localScale, fx.GetComponent<ParticleSystemRenderer>().lengthScale));
		// The plain child under that system undoes the 3 again, in both scale and offset.
		Assert.Equal((Vector3.one / 3f, Vector3.up / 3f), (fx.GetChild(0).localScale, fx.GetChild(0).localPosition));

		var armor = equipment.AttachArmor("Helmet".GetStableHashCode());
		Assert.Equal((Vector3.one * 2f, Vector3.one * 2f), (armor[0].transform.localScale, armor[0].transform.GetChild(0).localScale));
		// The piece with a SkinnedMeshRenderer is moved under m_visual and left at scale 1, while
		// the rest of the helmet is scaled by the overall 2.
		Assert.Equal((Vector3.one, player.m_visual.transform), (armor[1].transform.localScale, armor[1].transform.parent));

		ResizePlayerPlugin.Sizes[Part.Overall].Value = 1f;
		Host.Frames();
		// With overall back at 1, only hands 1.5 remains: the effect scale becomes 1.5 and the
		// length becomes 3 / 1.5 = 2.
		Assert.Equal((Vector3.one * 1.5f, 2f), (fx.localScale, fx.GetComponent<ParticleSystemRenderer>().lengthScale));
		Assert.Equal(Vector3.one, armor[0].transform.GetChild(0).localScale);
	}

	[Fact]
	public void ItemEffects_NestedSystemsUndoTheSizeOncePerSystemAndLocalStretchKeepsItsLength()
	{
		var (player, equipment) = Equipped((Part.Overall, 2f));
		var prefab = Prefab("Staff");
		Node("spark", Node("inner", Node("outer", prefab, ParticleSystemScalingMode.Local), ParticleSystemScalingMode.Local));
		Node("leaf", Node("plain", prefab, ParticleSystemScalingMode.Hierarchy));

		var staff = equipment.AttachItem("Staff".GetStableHashCode(), 0, Host.Bone(player, HumanBodyBones.LeftHand)).transform;
		var outer = staff.Find("outer");
		// The outer system simulates in Local space, so its stretch length stays 3 while its scale
		// takes the size 2.
		Assert.Equal((Vector3.one * 2f, 3f), (outer.localScale, outer.GetComponent<ParticleSystemRenderer>().lengthScale));
		Assert.Equal((Vector3.one * 2f, Vector3.up / 2f), (outer.Find("inner").localScale, outer.Find("inner").localPosition));
		// Worked trace: inner is itself a system and keeps scale 2 with its offset halved, while
		// spark sits under two Local systems and gets 1/4 in both scale and offset. The
		// Hierarchy-mode branch below is left untouched.
		Assert.Equal((Vector3.one / 4f, Vector3.up / 4f), (outer.Find("inner/spark").localScale, outer.Find("inner/spark").localPosition));
		Assert.Equal((Vector3.one, Vector3.up), (staff.Find("plain/leaf").localScale, staff.Find("plain/leaf").localPosition));
	}

	[Fact]
	public void ItemEffects_OfADestroyedItemAreDropped()
	{
		var (player, equipment) = Equipped((Part.Overall, 2f));
		Node("fx", Prefab("Torch"), ParticleSystemScalingMode.Local);
		var torch = equipment.AttachItem("Torch".GetStableHashCode(), 0, Host.Bone(player, HumanBodyBones.RightHand));
		var fx = torch.transform.GetChild(0);
		fx.SetParent(null);
		Host.Made(fx.gameObject);
		Object.Destroy(torch);
		ResizePlayerPlugin.Sizes[Part.Overall].Value = 3f;
		Host.Frames();
		// Once detached and its item destroyed, the effect keeps the scale 2 it had and ignores
		// the later change to size 3.
		Assert.Equal(Vector3.one * 2f, fx.localScale);
	}
}
