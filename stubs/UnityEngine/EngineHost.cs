// Stand-in for the Unity engine's player loop, Time and Input. EngineHost is the stand-in's own:
// the host program (example/ and tests/) calls it to run frames and press keys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

		// A key pressed by the host is down, and held, for the one frame it is pressed in.
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);

		public static bool GetKey(KeyCode key) => down.Contains(key);
	}

	// The stand-in's own host side.
	public static class EngineHost
	{
		public const float FrameSeconds = 0.05f;

		static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
		static readonly List<Object> _toDestroy = new List<Object>();
		static readonly List<Action> _nextFrame = new List<Action>();

		internal static void Register(MonoBehaviour behaviour) => _behaviours.Add(behaviour);

		internal static void DestroyAtEndOfFrame(Object obj)
		{
			if (obj)
			{
				_toDestroy.Add(obj);
			}
		}

		// Runs once at the start of the next frame.
		public static void NextFrame(Action action) => _nextFrame.Add(action);

		// One frame: time moves on, every live, active and enabled behaviour gets Update, then the
		// objects destroyed during the frame go. Keys pressed for this frame are released after it.
		public static void Frame(params KeyCode[] keys)
		{
			Time.time += FrameSeconds;
			Time.unscaledTime += FrameSeconds;
			Time.frameCount++;
			Input.down.UnionWith(keys);
			try
			{
				List<Action> callbacks = _nextFrame.ToList();
				_nextFrame.Clear();
				callbacks.ForEach(callback => callback());
				_behaviours.RemoveAll(behaviour => !behaviour);
				foreach (MonoBehaviour behaviour in _behaviours.ToList())
				{
					if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
					{
						behaviour.SendMessage("Update");
					}
				}
			}
			finally
			{
				Input.down.Clear();
				DestroyPending();
			}
		}

		// Runs frames until the given seconds have passed.
		public static void Wait(float seconds)
		{
			for (float waited = 0f; waited < seconds - 0.001f; waited += FrameSeconds)
			{
				Frame();
			}
		}

		public static void DestroyPending()
		{
			while (_toDestroy.Count > 0)
			{
				Object obj = _toDestroy[0];
				_toDestroy.RemoveAt(0);
				obj.DestroyNow();
			}
		}

		// Every live object of a type, oldest first.
		public static List<T> FindAll<T>() where T : MonoBehaviour => _behaviours.OfType<T>().Where(b => b).ToList();
	}
}
