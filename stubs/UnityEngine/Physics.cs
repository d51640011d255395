// Stand-in for Unity's engine (UnityEngine): rigid bodies, capsule colliders, ray casts and layers.
// Not Unity's physics: no simulation step; a ray hits a capsule as a sphere of its radius around its centre.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum ForceMode { Acceleration }

	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public class Rigidbody : Component
	{
		private bool _sleeping;
		public bool useGravity = true;
		public bool isKinematic;
		public Vector3 velocity;

		public bool IsSleeping() => _sleeping;
		public void Sleep() => _sleeping = true;

		/// <summary>Wakes the body and changes its velocity as the force would over this step.</summary>
		public void AddForce(Vector3 force, ForceMode mode)
		{
			_sleeping = false;
			velocity += force * Time.deltaTime;
		}
	}

	public class CapsuleCollider : Component
	{
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public Vector3 center { get; set; }
	}

	/// <summary>What a collision hands to OnCollisionStay: the world points where the bodies touch.</summary>
	public class Collision
	{
		public readonly Vector3[] points;

		public Collision(params Vector3[] points) => this.points = points;
	}

	public struct RaycastHit
	{
		public float distance;
		public Vector3 point;
		public CapsuleCollider collider;
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

		/// <summary>Every live capsule on an active object of the mask's layers that the ray enters within maxDistance.</summary>
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			var dir = direction.normalized;
			var hits = new List<RaycastHit>();
			foreach (var go in GameObject.s_all.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0))
			{
				foreach (var capsule in go.components.OfType<CapsuleCollider>())
				{
					var centre = capsule.transform.TransformPoint(capsule.center);
					var radius = capsule.radius * capsule.transform.lossyScale.x;
					var along = Vector3.Dot(centre - origin, dir);
					var miss = Vector3.Dot(centre - origin, centre - origin) - (along * along);
					var distance = along - (float)Math.Sqrt(Math.Max(0f, (radius * radius) - miss));
					if (miss <= radius * radius && distance >= 0f && distance <= maxDistance)
						hits.Add(new RaycastHit { distance = distance, point = origin + (dir * distance), collider = capsule });
				}
			}
			return hits.ToArray();
		}
	}

	public struct LayerMask
	{
		private static readonly List<string> s_layers = new List<string> { "Default" };

		/// <summary>The layer of a name; a name not seen before takes the next free layer.</summary>
		private static int NameToLayer(string layerName)
		{
			if (!s_layers.Contains(layerName))
				s_layers.Add(layerName);
			return s_layers.IndexOf(layerName);
		}

		public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | (1 << NameToLayer(n)));
	}
}
