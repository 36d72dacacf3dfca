/*
 * Forwards the end of the evolve animation to the CharacterEvolveConfirm menu's AnimIsEnded.
 */
using UnityEngine;

namespace BraneBex
{
	public class EvolveAnimControl : MonoBehaviour
	{
		public void AnimEnded()
		{
			CharacterEvolveConfirm popup = (CharacterEvolveConfirm)Singleton<MenuManager>.Instance.GetMenu(nameof(CharacterEvolveConfirm));
			popup.AnimIsEnded();
		}
	}
}
