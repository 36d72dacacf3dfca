/*
 * Drives a heal effect through its Animator's HEAL flag: StartAnim waits for the Animator cached
 * in Awake, then enables it and turns HEAL on.
 */
using System.Collections;
using UnityEngine;

namespace BraneBex
{
	public class controlFxHeal : MonoBehaviour
	{
		private int count;
		private Animator animator;
		
		void Awake ()
		{
			animator = GetComponent<Animator> ();

		}

		public IEnumerator StartAnim ()
		{
			count = 0;
			while (animator == null) {				
				yield return null;				
			}
			
			if (animator != null) {
				animator.enabled = true;
				animator.SetBool ("HEAL", true);
			}
		}
	
		public void AnimEnded ()
		{
			count++;
			// The object is hidden only on the second AnimEnded call after StartAnim reset count,
			// while DeactiveFxHeal only clears HEAL.
			if (count == 2)  {
				if (animator != null) {
					animator.SetBool ("HEAL", false);
					this.gameObject.SetActive (false);
				}
			}
		}

		public void DeactiveFxHeal ()
		{
			if (animator != null) {
				animator.SetBool ("HEAL", false);
			}
		}

	}
}
