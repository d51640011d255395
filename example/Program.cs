// The start: does the host's part, as BepInEx and the game would, and no more. It loads the plug-in, makes the
// scene, spawns the local player and one other peer's view of it, runs a few frames and prints their sizes.
using System;
using System.IO;
using Calvezo.ResizePlayer;
using UnityEngine;

var plugin = new GameObject("BepInEx").AddComponent<ResizePlayerPlugin>();
new GameObject("_NetScene").AddComponent<ZNetScene>();
Console.WriteLine($"Config: {Path.GetFullPath(plugin.Config.ConfigFilePath)}");

var local = ZNetScene.instance.CreateObject(new ZDO(ZDO.s_localPeer)).GetComponent<Player>();
Player.m_localPlayer = local;
var remote = ZNetScene.instance.CreateObject(local.m_nview.GetZDO()).GetComponent<Player>();
for (var i = 0; i < 10; i++)
	MonoBehaviour.RunFrame(0.1f);

Console.WriteLine($"{"",-14}{"local",-24}{"remote",-24}");
Console.WriteLine($"{"root scale",-14}{local.transform.localScale,-24}{remote.transform.localScale,-24}");
foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
	Console.WriteLine($"{bone,-14}{local.m_animator.GetBoneTransform(bone).lossyScale,-24}{remote.m_animator.GetBoneTransform(bone).lossyScale,-24}");
var skeletonRoot = local.m_animator.GetBoneTransform(HumanBodyBones.Hips).parent;
Console.WriteLine($"Skeleton root lifted {skeletonRoot.position.y - local.transform.position.y:0.###} m to keep the soles on the ground.");
