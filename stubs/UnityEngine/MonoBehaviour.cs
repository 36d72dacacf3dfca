// Stand-in for Unity's UnityEngine.MonoBehaviour and ScriptableObject, with coroutines, yield instructions and Invoke.
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		// Runs at once up to the first yield, then on the engine loop; refused on an inactive object, as Unity does.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) return null;
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			return EngineLoop.StartCoroutine(this, routine);
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in EngineLoop.coroutines) if (c.owner == this && c.routine == routine) c.done = true;
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null && routine.owner == this) routine.done = true;
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine c in EngineLoop.coroutines) if ((object)c.owner == this) c.done = true;
		}

		public void Invoke(string methodName, float time) { InvokeRepeating(methodName, time, 0f); }

		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			EngineLoop.invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, at = Time.time + time, repeat = repeatRate });
		}

		public void CancelInvoke() { EngineLoop.invokes.RemoveAll(i => (object)i.owner == this); }
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

		public static ScriptableObject CreateInstance(Type type)
		{
			// No Awake or OnEnable is sent; Unity sends both to a new ScriptableObject.
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			return so;
		}
	}

	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal bool done;
		internal object waitFor;
		internal float resumeAt;
		internal int yieldFrame;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public abstract class CustomYieldInstruction
	{
		public abstract bool keepWaiting { get; }
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return !predicate(); } }
	}

	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return predicate(); } }
	}

	// A load that completes on a later frame of the engine loop (scenes); EngineLoop.Pending counts the unfinished ones.
	public class AsyncOperation : YieldInstruction
	{
		internal Action work;
		internal int frames;
		public bool isDone { get; internal set; }
		/// <summary>
		/// Fixed at 0.5 until done; Unity reports the real loading progress.
		/// </summary>
		public float progress { get { return isDone ? 1f : 0.5f; } }

		internal AsyncOperation(Action work, int frames)
		{
			this.work = work;
			this.frames = frames;
			if (frames <= 0) { work?.Invoke(); isDone = true; }
			else EngineLoop.operations.Add(this);
		}

		internal void Tick()
		{
			if (--frames > 0) return;
			work?.Invoke();
			isDone = true;
		}
	}
}
