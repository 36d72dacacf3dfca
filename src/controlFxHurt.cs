/*
 * Drives a hurt effect through its Animator's HURT flag: StartAnim waits for the Animator cached
 * in Awake, then enables it and turns HURT on.
 */
using System.Collections;
using UnityEngine;

namespace BraneBex
{
	public class controlFxHurt : MonoBehaviour
	{
		private Animator animator;
		
		void Awake ()
		{
			animator = GetComponent<Animator> ();

		}

		public IEnumerator StartAnim ()
		{
			while (animator == null) {				
				yield return null;				
			}
			
			if (animator != null) {
				animator.enabled = true;
				animator.SetBool ("HURT", true);
			}
		}
	
		/// <summary>
		/// A single call clears HURT and hides the object, while DeactiveFx clears HURT but leaves
		/// the object active.
		/// </summary>
		public void AnimEnded ()
		{
			if (animator != null) {
				animator.SetBool ("HURT", false);
				this.gameObject.SetActive (false);
			}
		}

		public void DeactiveFx ()
		{
			if (animator != null) {
				animator.SetBool ("HURT", false);
			}
		}

	}
}
