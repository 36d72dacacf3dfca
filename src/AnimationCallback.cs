using System;
using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Tells its owner when the animation of animator ends: the clip's last animation event calls
	/// OnAnimationEnded, and Update also sees the current state reach its end. action runs once per
	/// animation.
	/// </summary>
	public class AnimationCallback : MonoBehaviour
	{
		public Animator animator;

		public Action<Animator> action;

		private bool playing;

		private void Update()
		{
			if (animator == null)
			{
				return;
			}
			bool nowPlaying = animator.IsInTransition(0) || animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
			if (playing && !nowPlaying)
			{
				OnAnimationEnded();
			}
			playing = nowPlaying;
		}

		public void OnAnimationEnded()
		{
			playing = false;
			if (action != null)
			{
				action(animator);
			}
		}
	}
}
