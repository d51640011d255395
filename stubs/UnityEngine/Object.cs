// Stand-in for Unity's engine (UnityEngine): objects, game objects, components and the frame loop.
// Not Unity: only the members the plug-in, the example and the tests call, with plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
	public class Object
	{
		private string _name;
		internal bool destroyed;

		public virtual string name { get => _name; set => _name = value; }

		private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

		// A destroyed object compares equal to null, as in Unity.
		public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);
		public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
		public override int GetHashCode() => base.GetHashCode();

		/// <summary>Marks the object destroyed: a game object with its components and children, after their OnDestroy.</summary>
		public static void Destroy(Object obj)
		{
			if (obj is GameObject go)
			{
				go.transform.SetParent(null);
				go.DestroyTree();
			}
			else if (obj is Component c)
			{
				c.gameObject.components.Remove(c);
				c.Destroyed();
			}
		}

		/// <summary>Copies a game object tree under the parent, components as plain field copies.</summary>
		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			var copy = Copy(original, parent);
			if (copy.activeInHierarchy)
				copy.Awaken();
			return copy;
		}

		private static GameObject Copy(GameObject original, Transform parent)
		{
			var copy = new GameObject(original.name, original.activeSelf) { layer = original.layer };
			copy.transform.SetParent(parent);
			copy.transform.localPosition = original.transform.localPosition;
			copy.transform.localScale = original.transform.localScale;
			foreach (var c in original.components.Where(c => !(c is Transform)))
			{
				var clone = (Component)c.MemberwiseClone();
				clone.gameObject = copy;
				if (clone is MonoBehaviour mb)
					mb.awoken = false;
				copy.components.Add(clone);
			}
			for (var i = 0; i < original.transform.childCount; i++)
				Copy(original.transform.GetChild(i).gameObject, copy.transform);
			return copy;
		}
	}

	public sealed class GameObject : Object
	{
		// Every live game object, for the frame loop and the physics queries.
		internal static readonly List<GameObject> s_all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		private bool _active;

		public GameObject(string name) : this(name, true) { }

		internal GameObject(string name, bool active)
		{
			this.name = name;
			_active = active;
			transform = new Transform { gameObject = this };
			components.Add(transform);
			s_all.Add(this);
		}

		public Transform transform { get; }
		public int layer;
		public bool activeSelf => _active;
		public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		/// <summary>Activating runs Awake on every behaviour below that has not woken yet.</summary>
		public void SetActive(bool value)
		{
			_active = value;
			if (activeInHierarchy)
				Awaken();
		}

		/// <summary>Adds a component; a behaviour on an active object wakes at once.</summary>
		public T AddComponent<T>() where T : Component
		{
			var c = (T)Activator.CreateInstance(typeof(T), true);
			c.gameObject = this;
			components.Add(c);
			if (c is MonoBehaviour mb && activeInHierarchy)
				mb.Wake();
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		internal void Awaken()
		{
			foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
				mb.Wake();
			for (var i = 0; i < transform.childCount; i++)
			{
				var child = transform.GetChild(i).gameObject;
				if (child.activeSelf)
					child.Awaken();
			}
		}

		internal void DestroyTree()
		{
			foreach (var c in components.ToArray())
				c.Destroyed();
			for (var i = 0; i < transform.childCount; i++)
				transform.GetChild(i).gameObject.DestroyTree();
			destroyed = true;
			s_all.Remove(this);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T GetComponentInChildren<T>()
		{
			var own = GetComponent<T>();
			for (var i = 0; own == null && i < transform.childCount; i++)
				own = transform.GetChild(i).GetComponentInChildren<T>();
			return own;
		}

		public T GetComponentInParent<T>()
		{
			var own = GetComponent<T>();
			return own != null || transform.parent == null ? own : transform.parent.GetComponentInParent<T>();
		}

		internal virtual void Destroyed() => destroyed = true;
	}

	public class MonoBehaviour : Component
	{
		private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
		internal bool awoken;

		internal void Wake()
		{
			if (awoken)
				return;
			awoken = true;
			Send("Awake");
		}

		internal override void Destroyed()
		{
			if (awoken && !destroyed)
				Send("OnDestroy");
			base.Destroyed();
		}

		/// <summary>Calls the message method of that name, declared on the behaviour's class or a base class.</summary>
		private void Send(string message)
		{
			var key = (GetType(), message);
			if (!s_messages.TryGetValue(key, out var method))
			{
				for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				s_messages[key] = method;
			}
			try
			{
				method?.Invoke(this, null);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
		}

		/// <summary>Runs one frame: FixedUpdate, then LateUpdate, on every awake behaviour of an active object.</summary>
		public static void RunFrame(float deltaTime)
		{
			Time.deltaTime = deltaTime;
			foreach (var message in new[] { "FixedUpdate", "LateUpdate" })
			{
				var live = GameObject.s_all.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
				foreach (var mb in live.Where(mb => mb.awoken && !mb.destroyed))
					mb.Send(message);
			}
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
	}
}
