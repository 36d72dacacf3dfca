/*
 * Drives a two-panel defeat result popup through one animator. Init shows the replay panel and
 * opens it. Quit clears IsOpen, and each OnClosingEnded call toggles between the replay panel and
 * the quit-confirmation panel and reopens. ConfirmQuit also fires the Off trigger, and OnQuit
 * opens the castle battle menu and takes rewards in its callback.
 */
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
	public class PopupFightResultControlDefeated : PopupFightResultControl
	{
		public GameObject PopupReplay;
		public GameObject PopupConfirm;

		private bool mIsShowingQuitConfirm;

		public void Start()
		{
			Init();
		}

		public override void Init()
		{
			base.Init();

			mIsShowingQuitConfirm = false;

			PopupReplay.SetActive(true);
			PopupConfirm.SetActive(false);

			animator.SetBool("IsOpen", true);
		}

		public override void OnClosingEnded()
		{
			if (!mIsShowingQuitConfirm)
			{
				mIsShowingQuitConfirm = true;

				PopupReplay.SetActive(false);
				PopupConfirm.SetActive(true);

				animator.SetBool("IsOpen", true);
			}
			else
			{
				mIsShowingQuitConfirm = false;

				PopupReplay.SetActive(true);
				PopupConfirm.SetActive(false);

				animator.SetBool("IsOpen", true);
			}
		}

		public override void Quit()
		{
			animator.SetBool("IsOpen", false);
		}

		public override void ConfirmQuit()
		{
			animator.SetTrigger("Off");
			animator.SetBool("IsOpen", false);
		}

		public override void OnQuit()
		{
            MenuManager.Instance.ShowMenu(typeof(CastleBattleMenu).Name, () =>
            {
                CastleBattleManager.Instance.TakeRewards(null);
            });
		}

	}
}
