// A plain stand-in for the Unity engine, which does not run here: objects, behaviours and the coroutine
// scheduler, with only the members the game's code calls. The host steps frames with MonoBehaviour.StepFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		public static void Destroy(Object obj)
		{
			MonoBehaviour.live.RemoveAll(b => b == obj || b.gameObject == obj);
		}

		// There are no scenes to load, so nothing is ever destroyed on a load.
		public static void DontDestroyOnLoad(Object target)
		{
		}
	}

	public sealed class GameObject : Object
	{
		// Creates T and calls its Awake, as Unity does.
		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			T component = new T { gameObject = this };
			MonoBehaviour.live.Add(component);
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
			return component;
		}
	}

	public class MonoBehaviour : Object
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

		private readonly List<Coroutine> _routines = new List<Coroutine>();

		public GameObject gameObject;

		public static void print(object message)
		{
			Debug.Log(message);
		}

		// Runs the routine at once up to its first yield, as Unity does.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			Coroutine coroutine = new Coroutine(routine);
			_routines.Add(coroutine);
			coroutine.Resume();
			return coroutine;
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine coroutine in _routines)
			{
				coroutine.done = true;
			}
			_routines.Clear();
		}

		// The host's frame loop: one frame of every live behaviour's coroutines; false once none is left running.
		public static bool StepFrame()
		{
			bool running = false;
			foreach (MonoBehaviour behaviour in live.ToArray())
			{
				foreach (Coroutine coroutine in behaviour._routines.ToArray())
				{
					if (!coroutine.done && coroutine.Ready())
					{
						coroutine.Resume();
					}
				}
				behaviour._routines.RemoveAll(c => c.done);
				running |= behaviour._routines.Count > 0;
			}
			return running;
		}
	}

	public sealed class Coroutine
	{
		// The routine and the IEnumerators it yielded, which run nested inside it.
		private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();

		private Func<bool> _ready;

		internal bool done;

		internal Coroutine(IEnumerator routine)
		{
			_stack.Push(routine);
		}

		internal bool Ready()
		{
			return _ready == null || _ready();
		}

		internal void Resume()
		{
			while (!done)
			{
				if (_stack.Count == 0)
				{
					done = true;
					return;
				}
				bool moved;
				try
				{
					moved = _stack.Peek().MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogError(e);
					done = true;
					return;
				}
				if (done || !moved)
				{
					// Stopped from inside, or the innermost routine ended and its parent goes on.
					_stack.Pop();
					continue;
				}
				object yielded = _stack.Peek().Current;
				if (yielded is IEnumerator nested)
				{
					_stack.Push(nested);
					continue;
				}
				_ready = Until(yielded);
				return;
			}
		}

		// null, a number, WaitForEndOfFrame and WaitForFixedUpdate resume at the next frame.
		private static Func<bool> Until(object yielded)
		{
			switch (yielded)
			{
				case WaitForSeconds wait:
					DateTime at = DateTime.UtcNow.AddSeconds(wait.seconds);
					return () => DateTime.UtcNow >= at;
				case AsyncOperation operation:
					return () => operation.isDone;
				case WWW www:
					return () => www.isDone;
				case Coroutine coroutine:
					return () => coroutine.done;
				default:
					return null;
			}
		}
	}

	public sealed class WaitForEndOfFrame
	{
	}

	public sealed class WaitForFixedUpdate
	{
	}

	public sealed class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public class AsyncOperation
	{
		public bool isDone { get; internal set; }
	}
}
