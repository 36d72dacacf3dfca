// The animation events that the game's clips carried (Unity's part: the clips are art, not code). When an
// animator is told to play a state, trigger or parameter value listed here, the clip "ends" on the next
// frame and its event calls the method on the receiving component, as Unity would.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BraneBex;

namespace GameHost
{
	public static class AnimationEvents
	{
		// receiver type, the receiver's Animator field, what is played (and the value, if a parameter), event method
		static readonly (Type receiver, string animator, string played, object value, string method)[] events =
		{
			(typeof(FightMenu2), "bandStart", "IsOn", true, "LaunchFight"),
		};

		public static void Register()
		{
			Animator.played = Played;
		}

		static void Played(Animator animator, string name, object value)
		{
			foreach (var e in events.Where(e => e.played == name && Equals(e.value, value)))
				foreach (Component receiver in animator.GetComponentsInParent<Component>(true).Where(c => e.receiver.IsInstanceOfType(c)))
				{
					FieldInfo field = e.receiver.GetField(e.animator, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					if (field == null || (Animator)field.GetValue(receiver) != animator) continue;
					EngineLoop.Post(() => receiver.GetType().GetMethod(e.method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(receiver, null));
				}
		}
	}
}
