/*
 * Popup shown when a score attack is lost, offering three exits through MenuManager: Replay hides
 * it, reloads the fight scene and then starts a new score attack fight in the FightMenu2 found
 * there; Quit returns to the score attack main menu; Restart reuses the shared general popup as a
 * confirmation dialog. Enter picks the opening animation from lastMenu, which Replay sets to
 * FightMenu2 so the next opening uses transition 1.
 */
using UnityEngine;
using CotcSdk;
using UnityEngine.UI;
using I2.Loc;

namespace BraneBex
{
	public class PopupScoreAttackDefeated : Popup
	{
		public const string scene = "Page_SCORE_ATTACK_DEFEATED";

		//use Awake instead of Start to avoid the message "[Screwed upTransform hierarchy] Got rect transformas a parent of rect transform"
		//for more information see http://unity3d.com/fr/support/documentation/Manual/UIAutoLayout.html
		public override void Awake ()
		{
			//use Awake for your init variable
			nameID = GetType().Name;
			
			base.Awake();
		}
		
		//manage here your popup stuff when open please
		public override void Enter()
		{
			base.Enter();
		
			//select correct animation
			if(lastMenu != string.Empty)
			{
				// Coming back from FightMenu2 plays transition 1; any other previous menu plays
				// transition 0.
				if(lastMenu != string.Empty && lastMenu == typeof(FightMenu2).Name)
				{
					animator.SetInteger("TransitionIndex",1);
				}
				else
				{
					animator.SetInteger("TransitionIndex",0);
				}
			}
			else
			{
				// With no previous menu recorded, the same transition as after a fight is used.
				animator.SetInteger("TransitionIndex",1);
			}
		}

		public void Replay()
		{
			animator.SetInteger("TransitionIndex",1);

			Singleton<MenuManager>.Instance.HidePopup(this);

			StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate() {

				FightMenu2 curFightMenu = (FightMenu2) Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
				// Set only after the fight scene has loaded, so the next Enter of this popup
				// selects transition 1.
				lastMenu = typeof(FightMenu2).Name;
				
				curFightMenu.ShowScoreAttackFight();
			}));
		}
		
		public void Quit()
		{
			Singleton<MenuManager>.Instance.HidePopup(this);
			Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
		}

		public void Restart()
		{
			// The shared general popup is configured fully before ShowPopup at the end, and its
			// close button is hidden so only the two buttons can dismiss it.
			PopupGeneral popupScript = (PopupGeneral) Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Title"), LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Retry_Body"), LocalizationManager.GetTermTranslation("UI/BTN_START_NEW_GAME"), LocalizationManager.GetTermTranslation("UI/BTN_CONTINUE"));
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.SetCallbackRight( delegate() {
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});

			// The left button aborts the running score attack and, once the abort completes,
			// resets the haveQuit flag to 0 and opens team selection.
			popupScript.SetCallbackLeft( delegate () {
				Singleton<ScoreAttackManager>.Instance.AbortScoreAttack( delegate () {
					Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["haveQuit"] = 0;
					Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name, true);
				});
			});
			popupScript.closeButton.gameObject.SetActive(false);
			Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
		}
		
		public override void BackTrigger(){
		}
		
		void OnApplicationPause(bool isPaused)
		{
		}
	}
}
