// Stand-in for Unity's UnityEngine.Animator: no clips; parameters are kept and Play/SetTrigger move the current state name.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animator : Behaviour
	{
		readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

		// The state the animator is in: the last state played or trigger set.
		public string currentState { get; private set; } = "";

		// The clips' animation events are not there: the host hears what an animator is told to play
		// (a state, trigger or parameter and its value) and sends the events those clips carried.
		public static System.Action<Animator, string, object> played = (a, n, v) => { };

		// Unity restarts an animator's default state when its object comes on: heard as "Entry".
		internal void Entered() { played(this, "Entry", null); }

		public void Play(string stateName) { currentState = stateName; played(this, stateName, null); }
		public void Play(string stateName, int layer) { Play(stateName); }

		public void SetTrigger(string name)
		{
			parameters[name] = true;
			currentState = name;
			played(this, name, true);
		}

		public void SetBool(string name, bool value) { parameters[name] = value; played(this, name, value); }
		public void SetInteger(string name, int value) { parameters[name] = value; played(this, name, value); }
		public int GetInteger(string name) { return parameters.TryGetValue(name, out object v) && v is int i ? i : 0; }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(currentState); }
		public bool IsInTransition(int layerIndex) { return false; }
	}

	public struct AnimatorStateInfo
	{
		readonly string state;
		internal AnimatorStateInfo(string state) { this.state = state; }
		public bool IsName(string name) { return state == name; }
		public float length { get { return 0f; } }
		public float normalizedTime { get { return 1f; } }
	}
}
