/*
 * Relays two parameterless calls to the assigned SlotFightCutItem and plays a sound by name
 * through the SoundManager singleton.
 */
using UnityEngine;

namespace BraneBex
{
	public class FightAnimControl : MonoBehaviour 
	{
		/// <summary>
		/// Must be assigned before either relay method is called.
		/// </summary>
		public SlotFightCutItem mercenaryControl;

		public void ScaleMaxReach()
		{
			mercenaryControl.NotifyScaleReached();
		}

		public void UnScaleEnded()
		{
			mercenaryControl.NotifyUnScaleEnded();
		}

		[System.Obsolete("This is an obsolete method")] 
		public void PlaySFX(string name)
		{
			SoundManager.Instance.PlaySound(name, 1f, false);
		}
	}
}
