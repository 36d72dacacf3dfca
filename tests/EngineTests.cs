// The engine rules the game rests on: Unity's null, coroutine timing, message order, Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class EngineTests
	{
		class Recorder : MonoBehaviour
		{
			public List<string> calls = new List<string>();
			void Awake() { calls.Add("Awake"); }
			void Start() { calls.Add("Start"); }
			void Update() { calls.Add("Update"); }
		}

		class Waiter : MonoBehaviour
		{
			public bool resumed;
			public IEnumerator WaitOneSecond()
			{
				yield return new WaitForSeconds(1f);
				resumed = true;
			}
		}

		class Marker : MonoBehaviour { }

		class Holder : MonoBehaviour
		{
			public GameObject part;
			public Marker partMarker;
			public GameObject outside;
		}

		// Every test starts on an empty world.
		public EngineTests() { EngineLoop.Reset(); }

		[Fact]
		public void ADestroyedObjectEqualsNullOnceTheFrameEnds()
		{
			var go = new GameObject("doomed");
			var marker = go.AddComponent<Marker>();
			UnityEngine.Object.Destroy(go);
			Assert.False(go == null);

			EngineLoop.RunFrame();

			Assert.True(go == null);
			Assert.True(marker == null);
			Assert.False(go);
		}

		[Fact]
		public void WaitForSecondsResumesOnlyAfterThatMuchVirtualTime()
		{
			var waiter = new GameObject("waiter").AddComponent<Waiter>();
			waiter.StartCoroutine(waiter.WaitOneSecond());
			int framesUnderASecond = (int)Math.Ceiling(1.0 / EngineLoop.FrameTime) - 1;

			for (int i = 0; i < framesUnderASecond; i++) EngineLoop.RunFrame();
			Assert.False(waiter.resumed);

			EngineLoop.RunFrame();
			EngineLoop.RunFrame();
			Assert.True(waiter.resumed);
		}

		[Fact]
		public void StartRunsOnceBeforeTheFirstUpdate()
		{
			var recorder = new GameObject("recorder").AddComponent<Recorder>();
			Assert.Equal(new[] { "Awake" }, recorder.calls);

			EngineLoop.RunFrame();
			EngineLoop.RunFrame();

			Assert.Equal(new[] { "Awake", "Start", "Update", "Update" }, recorder.calls);
		}

		[Fact]
		public void InstantiateRepointsReferencesIntoTheCopy()
		{
			var outside = new GameObject("outside");
			var root = new GameObject("root");
			var child = new GameObject("child");
			child.transform.SetParent(root.transform, false);
			var marker = child.AddComponent<Marker>();
			var holder = root.AddComponent<Holder>();
			holder.part = child;
			holder.partMarker = marker;
			holder.outside = outside;

			Holder copy = UnityEngine.Object.Instantiate(holder);

			GameObject copiedChild = copy.transform.Find("child").gameObject;
			Assert.NotSame(child, copiedChild);
			Assert.Same(copiedChild, copy.part);
			Assert.Same(copiedChild.GetComponent<Marker>(), copy.partMarker);
			Assert.Same(outside, copy.outside);
		}
	}
}
