/*
 * Receives animation events from the skill FX animator and passes the end of an activation and the
 * end of a skill animation to the SlotFightCutItem that FirstInit assigns.
 */
using UnityEngine;

namespace BraneBex
{
	public class SlotFightFxAnimControl : MonoBehaviour
	{
		public SlotFightCutItem mercenaryControl { get; set; }

		public void NotifyEndSkilActivation()
		{
			mercenaryControl.NotifyEndSkillActivation ();
		}
		public void NotifyEndSkillAnimation()
		{
			mercenaryControl.NotifyEndSkillAnimation ();
		}
		public void UpdateAnimationTextureAlpha()
		{

		}
		public void UpdateAnimationFreezeTextureAlpha()
		{

		}
		[System.Obsolete("This is an obsolete method")]
		public void PlaySFX(string name)
		{
			Singleton<SoundManager>.Instance.PlaySound (name, 1f, false);
		}
	}
}
