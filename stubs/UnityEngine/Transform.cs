// Stand-in for Unity's engine (UnityEngine): transforms, vectors and Mathf.
// Not Unity: there is no rotation, so up is always (0, 1, 0) and forward (0, 0, 1).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Two-way link: SetParent keeps this list and the child's _parent in step, removing the child
	/// from its old parent first so it is never listed twice.
	/// </summary>
	public class Transform : Component
	{
		private readonly List<Transform> _children = new List<Transform>();
		private Transform _parent;

		public Vector3 localPosition { get; set; } = Vector3.zero;
		public Vector3 localScale { get; set; } = Vector3.one;
		public Transform parent => _parent;
		public int childCount => _children.Count;
		public Transform GetChild(int index) => _children[index];
		public Vector3 up => Vector3.up;
		public Vector3 forward => new Vector3(0f, 0f, 1f);

		/// <summary>Moves the transform under another, keeping its local position and scale.</summary>
		public void SetParent(Transform value)
		{
			// Unity's one-argument SetParent keeps the world position and adjusts the local
			// values, while this stub keeps localPosition and localScale, so the world position
			// changes with the new parent.
			_parent?._children.Remove(this);
			_parent = value;
			value?._children.Add(this);
		}

		public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

		public Vector3 position
		{
			get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
			set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
		}

		public Vector3 TransformPoint(Vector3 point) => _parent == null ? Local(point) : _parent.TransformPoint(Local(point));

		private Vector3 Local(Vector3 point) => localPosition + Vector3.Scale(localScale, point);

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			var inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
			return Vector3.Divide(inParent - localPosition, localScale);
		}

		public Vector3 InverseTransformVector(Vector3 vector) => Vector3.Divide(vector, lossyScale);

		public bool IsChildOf(Transform other)
		{
			for (var t = this; t != null; t = t._parent)
			{
				if (t == other)
					return true;
			}
			return false;
		}

		/// <summary>Finds a descendant by a path of names separated by '/'.</summary>
		public Transform Find(string path)
		{
			var at = this;
			foreach (var part in path.Split('/'))
			{
				at = at._children.Find(c => c.name == part);
				if (at == null)
					return null;
			}
			return at;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0f, 0f, 0f);
		public static Vector3 one => new Vector3(1f, 1f, 1f);
		public static Vector3 up => new Vector3(0f, 1f, 0f);

		public float magnitude => (float)Math.Sqrt(Dot(this, this));
		public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

		public static float Dot(Vector3 a, Vector3 b) => (a.x * b.x) + (a.y * b.y) + (a.z * b.z);
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
		internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
		public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
		/// <summary>
		/// Exact per-component comparison in this stub, unlike Unity, whose == counts vectors
		/// closer than about 1e-5 as equal; Equals is exact in both.
		/// </summary>
		public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object other) => other is Vector3 v && this == v;
		public override int GetHashCode() => (x, y, z).GetHashCode();
		public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
	}

	public static class Mathf
	{
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Abs(float f) => Math.Abs(f);
	}
}
