// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour): only what the plug-in calls, with Unity's null rules, component
// messages found by name, and destroys deferred to the end of the frame. No rendering, physics
// or layout. The host drives it through EngineHost.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	/// <summary>
	/// Destroyed objects are only flagged, so they count as null and drop out of component lookups,
	/// while Awake, OnEnable and the like are called by reflection.
	/// </summary>
	public class Object
	{
		internal bool destroyed;

		public string name { get; set; } = "";

		// A destroyed object counts as false and equals null, as in Unity.
		public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

		public static bool operator ==(Object a, Object b)
		{
			bool aAlive = a, bAlive = b;
			if (!aAlive || !bAlive)
			{
				return !aAlive && !bAlive;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		/// <summary>
		/// Reference equality only, so a destroyed object does not Equals null here, unlike Unity,
		/// where Equals follows the == rules.
		/// </summary>
		public override bool Equals(object other) => ReferenceEquals(this, other);

		public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

		/// <summary>
		/// Gives just the name, unlike Unity, which adds the type in parentheses.
		/// </summary>
		public override string ToString() => name;

		public static void Destroy(Object obj) => EngineHost.DestroyAtEndOfFrame(obj);

		// Nothing here ever unloads a scene, so every object already survives loads.
		public static void DontDestroyOnLoad(Object target)
		{
		}

		internal virtual void DestroyNow()
		{
			destroyed = true;
		}
	}

	public class ScriptableObject : Object
	{
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public int layer;

		public GameObject(string name) : this(name, Type.EmptyTypes)
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
			foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
			{
				AddComponent(type);
			}
		}

		public Transform transform => (Transform)components[0];

		public GameObject gameObject => this;

		public bool activeSelf { get; private set; } = true;

		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type, true);
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			if (component is MonoBehaviour behaviour)
			{
				EngineHost.Register(behaviour);
				behaviour.SendMessage("Awake");
				if (activeInHierarchy && behaviour.enabled)
				{
					behaviour.SendMessage("OnEnable");
				}
			}
			return component;
		}

		public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

		// Searches this object and then its children, depth first.
		public T GetComponentInChildren<T>()
		{
			// Inactive objects are searched too, unlike Unity, whose GetComponentInChildren skips
			// them unless told to include them.
			T found = GetComponent<T>();
			if (found != null)
			{
				return found;
			}
			foreach (Transform child in transform)
			{
				found = child.gameObject.GetComponentInChildren<T>();
				if (found != null)
				{
					return found;
				}
			}
			return default;
		}

		public void SetActive(bool value)
		{
			if (activeSelf == value)
			{
				return;
			}
			bool wasActive = activeInHierarchy;
			activeSelf = value;
			if (wasActive != activeInHierarchy)
			{
				SendToEnabledBehaviours(value ? "OnEnable" : "OnDisable");
			}
		}

		// Tells every enabled behaviour here and in the children that are active in themselves.
		internal void SendToEnabledBehaviours(string message)
		{
			foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList())
			{
				behaviour.SendMessage(message);
			}
			foreach (Transform child in transform)
			{
				if (child.gameObject.activeSelf)
				{
					child.gameObject.SendToEnabledBehaviours(message);
				}
			}
		}

		internal override void DestroyNow()
		{
			if (destroyed)
			{
				return;
			}
			foreach (Transform child in transform.Cast<Transform>().ToList())
			{
				child.gameObject.DestroyNow();
			}
			transform.SetParent(null, false);
			foreach (Component component in components.ToList())
			{
				component.DestroyNow();
			}
			base.DestroyNow();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject.transform;

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
	}

	public class Behaviour : Component
	{
		bool _enabled = true;

		public bool enabled
		{
			get => _enabled;
			set
			{
				if (_enabled == value)
				{
					return;
				}
				_enabled = value;
				if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
				{
					behaviour.SendMessage(value ? "OnEnable" : "OnDisable");
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		// Calls a message method of this behaviour by name, private ones included, as Unity does.
		internal void SendMessage(string message)
		{
			for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (method != null)
				{
					try
					{
						method.Invoke(this, null);
					}
					catch (TargetInvocationException e)
					{
						// An exception in a message reaches the caller here, unlike Unity, which
						// logs it and goes on.
						System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					}
					return;
				}
			}
		}

		internal override void DestroyNow()
		{
			if (destroyed)
			{
				return;
			}
			if (gameObject.activeInHierarchy && enabled)
			{
				SendMessage("OnDisable");
			}
			SendMessage("OnDestroy");
			base.DestroyNow();
		}
	}
}
