// Stand-in for Unity's player loop (and UnityEngine.Time): the host runs frames; messages, coroutines, Invoke and Destroy run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		// Virtual seconds one frame advances.
		public static float FrameTime = 1f / 30f;
		public static int Frame { get; private set; }

		// Queued posts + unfinished AsyncOperations (scene loads and unloads).
		public static int Pending { get { lock (posted) return posted.Count + operations.Count; } }

		// Queues an action for the start of the next frame.
		public static void Post(Action action) { lock (posted) posted.Add(action); }

		// A finger tapping the screen: Input sees the button go down during the next frame.
		public static void Touch() { Input.touchFrame = Frame + 1; }

		internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		static readonly List<Action> posted = new List<Action>();
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Invocation> invokes = new List<Invocation>();
		internal static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
		static readonly List<KeyValuePair<Object, float>> toDestroy = new List<KeyValuePair<Object, float>>();
		static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();

		internal class Invocation
		{
			public MonoBehaviour owner;
			public string method;
			public float at, repeat;
		}

		public static void RunFrame()
		{
			Frame++;
			// Every frame advances by exactly FrameTime; Unity measures the real elapsed time.
			Time.Advance(FrameTime);

			Action[] actions;
			lock (posted) { actions = posted.ToArray(); posted.Clear(); }
			foreach (Action a in actions) Guard(a);

			foreach (AsyncOperation op in operations.ToArray()) Guard(op.Tick);
			operations.RemoveAll(o => o.isDone);

			foreach (MonoBehaviour mb in toStart.ToArray())
			{
				if (mb.started || !mb.live || mb.destroyed) continue;
				mb.started = true;
				Send(mb, "Start");
			}
			toStart.RemoveAll(mb => mb.started || mb.destroyed);

			// No FixedUpdate or physics step runs here; Unity calls FixedUpdate at its fixed
			// timestep before Update.
			Each("Update");

			foreach (Invocation inv in invokes.ToArray())
			{
				if (!invokes.Contains(inv) || Time.time < inv.at) continue;
				if (inv.owner.destroyed) { invokes.Remove(inv); continue; }
				if (inv.repeat > 0f) inv.at += inv.repeat; else invokes.Remove(inv);
				MethodInfo m = Message(inv.owner.GetType(), inv.method);
				if (m == null) Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
				else Send(inv.owner, inv.method);
			}

			ResumeCoroutines(false);
			Each("LateUpdate");
			ResumeCoroutines(true);

			var due = toDestroy.Where(p => p.Value <= Time.time).ToArray();
			toDestroy.RemoveAll(p => p.Value <= Time.time);
			foreach (var pair in due) DestroyNow(pair.Key);
			Purge();
		}

		// Destroyed objects leave the registries in one pass (objects are many, a scene unload destroys most of them).
		static bool purge;

		// Ends the world, as quitting the app would: every object goes at once and nothing stays queued.
		public static void Reset()
		{
			foreach (GameObject go in objects.ToArray()) Guard(() => DestroyNow(go));
			lock (posted) posted.Clear();
			coroutines.Clear(); invokes.Clear(); operations.Clear(); toDestroy.Clear(); toStart.Clear();
			Time.timeScale = 1f;
			Purge();
		}

		internal static void Purge()
		{
			if (!purge) return;
			purge = false;
			objects.RemoveAll(g => g.destroyed);
			behaviours.RemoveAll(b => b.destroyed);
		}

		static void Guard(Action a)
		{
			try { a(); }
			catch (Exception e) { Debug.LogException(e); }
		}

		static void Each(string message)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (mb.started && mb.live && !mb.destroyed && Message(mb.GetType(), message) != null) Send(mb, message);
		}

		// ---- messages (Awake, OnEnable, Start, Update, ...), found by reflection, public or private, base classes included

		static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

		internal static MethodInfo Message(Type type, string name)
		{
			if (!messages.TryGetValue(type, out var byName)) messages[type] = byName = new Dictionary<string, MethodInfo>();
			if (!byName.TryGetValue(name, out MethodInfo m))
			{
				for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(name, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				byName[name] = m;
			}
			return m;
		}

		internal static void Send(Component c, string message)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if ((object)mb == null) return;
			MethodInfo m = Message(c.GetType(), message);
			if (m == null) return;
			try
			{
				if (m.Invoke(c, null) is IEnumerator routine && mb.gameObject.activeInHierarchy) StartCoroutine(mb, routine);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}

		// ---- activation

		internal static void ActivateTree(GameObject go)
		{
			if (!go.activeInHierarchy) return;
			foreach (Component c in go.components.ToArray()) Wake(c);
			foreach (Transform t in go.transform.children.ToArray()) ActivateTree(t.gameObject);
		}

		static void Wake(Component c)
		{
			if (c.destroyed || !c.go.activeInHierarchy) return;
			if (!c.awoken)
			{
				c.awoken = true;
				Send(c, "Awake");
			}
			if (!c.live && c is Behaviour b && b.enabled && !c.destroyed && c.go.activeInHierarchy)
			{
				c.live = true;
				Send(c, "OnEnable");
				if (c is Animator animator) animator.Entered();
				if (c is MonoBehaviour mb && !mb.started) toStart.Add(mb);
			}
		}

		internal static void DeactivateTree(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
			{
				Sleep(c);
				if (c is MonoBehaviour mb) mb.StopAllCoroutines();
			}
			foreach (Transform t in go.transform.children.ToArray()) DeactivateTree(t.gameObject);
		}

		static void Sleep(Component c)
		{
			if (!c.live) return;
			c.live = false;
			Send(c, "OnDisable");
		}

		internal static void EnabledChanged(Behaviour b)
		{
			if (b.enabled) Wake(b); else Sleep(b);
		}

		// ---- coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			var co = new Coroutine { owner = owner, routine = routine };
			coroutines.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			bool more;
			try { more = co.routine.MoveNext(); }
			catch (Exception e) { Debug.LogException(e); more = false; }
			if (!more || co.done)
			{
				co.done = true;
				return;
			}
			object y = co.routine.Current;
			co.yieldFrame = Frame;
			if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
			else if (y is IEnumerator nested) y = StartCoroutine(co.owner, nested);
			co.waitFor = y;
		}

		static void ResumeCoroutines(bool endOfFrame)
		{
			foreach (Coroutine co in coroutines.ToArray())
			{
				if (co.done) continue;
				if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
				if (Ready(co, endOfFrame)) Step(co);
			}
			coroutines.RemoveAll(c => c.done);
		}

		static bool Ready(Coroutine co, bool endOfFrame)
		{
			object y = co.waitFor;
			if (y is WaitForEndOfFrame) return endOfFrame;
			if (endOfFrame || co.yieldFrame >= Frame) return false;
			if (y is WaitForSeconds) return Time.time >= co.resumeAt;
			if (y is Coroutine c) return c.done;
			if (y is AsyncOperation op) return op.isDone;
			if (y is CustomYieldInstruction cy) return !cy.keepWaiting;
			return true;
		}

		// ---- destruction

		internal static void QueueDestroy(Object obj, float delay)
		{
			toDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed) return;
			if (obj is GameObject go)
			{
				Transform parent = go.transform.parentT;
				DestroyTree(go);
				if ((object)parent != null) parent.children.Remove(go.transform);
			}
			else if (obj is Component c)
			{
				if (c is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
				Kill(c);
				c.go.components.Remove(c);
			}
			else obj.destroyed = true;
		}

		static void DestroyTree(GameObject go)
		{
			foreach (Component c in go.components.ToArray()) Kill(c);
			foreach (Transform t in go.transform.children.ToArray()) DestroyTree(t.gameObject);
			go.destroyed = true;
			purge = true;
		}

		static void Kill(Component c)
		{
			if (c.destroyed) return;
			Sleep(c);
			if (c.awoken) Send(c, "OnDestroy");
			c.destroyed = true;
			if (c is MonoBehaviour mb)
			{
				mb.StopAllCoroutines();
				mb.CancelInvoke();
			}
		}
	}

	public static class Time
	{
		static double now, real;

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		/// <summary>
		/// Virtual like Time.time: it grows by FrameTime per frame, not by wall-clock time as in
		/// Unity.
		/// </summary>
		public static float realtimeSinceStartup { get { return (float)real; } }
		public static float timeScale { get; set; } = 1f;

		internal static void Advance(float frame)
		{
			unscaledDeltaTime = frame;
			deltaTime = frame * timeScale;
			now += deltaTime;
			real += frame;
			time = (float)now;
		}
	}
}
