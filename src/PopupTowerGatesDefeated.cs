/*
 * Drives the popup shown after a tower-gates defeat. Enter hides the header and footer, picks an
 * animator transition from the previous menu, and uses the tower-gates config to choose between
 * the end-of-run view and the single-lost-fight view. Replay reloads the fight scene. Restart
 * aborts the run and opens team selection. Quit goes home. Continue collects rewards and returns
 * to the tower-gates main menu.
 */
using CotcSdk;
using UnityEngine;

namespace BraneBex
{
    public class PopupTowerGatesDefeated : Popup
    {
        public GameObject textRounds;
        public GameObject textBoss;
        public GameObject lostLoopContainer;
        public GameObject lostOneFightContainer;

        public const string scene = "Popup_TOWER_GATES_DEFEATED";

        public override void Awake()
        {
            // The key is the runtime type name, so a subclass gets its own name; it is set before
            // base.Awake runs.
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            Singleton<MenuManager>.Instance.HideFooter();
            Singleton<MenuManager>.Instance.HideHeader();

            // TransitionIndex is 1 when there is no previous menu or the previous menu was
            // FightMenu2, and 0 for any other previous menu.
            if (lastMenu != string.Empty)
            {
                if (lastMenu != string.Empty && lastMenu == typeof(FightMenu2).Name)
                {
                    animator.SetInteger("TransitionIndex", 1);
                }
                else
                {
                    animator.SetInteger("TransitionIndex", 0);
                }
            }
            else
            {
                animator.SetInteger("TransitionIndex", 1);
            }

            // The round check comes first. With round 10 and teamDefeats 3, the boss text is
            // shown, not the rounds text.
            if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) == 10)
            {
                lostLoopContainer.SetActive(true);
                lostOneFightContainer.SetActive(false);
                textRounds.gameObject.SetActive(false);
                textBoss.gameObject.SetActive(true);
            }
            else if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["teamDefeats"].AsInt(0) == 3)
            {
                lostLoopContainer.SetActive(true);
                lostOneFightContainer.SetActive(false);
                textRounds.gameObject.SetActive(true);
                textBoss.gameObject.SetActive(false);
            }
            else
            {
                // Only the two containers are switched here, so textRounds and textBoss keep
                // whatever state they had before.
                lostLoopContainer.SetActive(false);
                lostOneFightContainer.SetActive(true);
            }
        }

        public void Replay()
        {
            animator.SetInteger("TransitionIndex", 1);

            // The flag is cleared before the fight scene loads.
            Singleton<TowerGatesManager>.Instance.comeFromPopupEnded = false;

            StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(
                TowerGatesFight.scene,
                new Callback(() =>
                {
                    // This runs once the scene has loaded; the cast expects the menu registered
                    // under TowerGatesFight's name to be that type.
                    Singleton<MenuManager>.Instance.HidePopup();
                    TowerGatesFight menuTowerGatesFight = (TowerGatesFight)Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesFight).Name);
                    menuTowerGatesFight.ShowTowerGatesFight();
                })));
        }

        public void Restart()
        {
            // The popup is hidden and team selection shown only in the abort callback, after the
            // abort completes.
            Singleton<TowerGatesManager>.Instance.AbortTowerGates(new Callback(() =>
            {
                Singleton<MenuManager>.Instance.HidePopup();
                Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesSelectTeam).Name);
            }));
        }

        public void Quit()
        {
            Singleton<MenuManager>.Instance.HidePopup();
            Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
        }

        public void Continue()
        {
            Singleton<TowerGatesManager>.Instance.TakeRewards((bundle) =>
            {
                Menu menuTowerGatesMain = Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesMain).Name);

                // The main menu may not exist yet, so it is refreshed only when GetMenu returns
                // one.
                if (null != menuTowerGatesMain)
                {
                    menuTowerGatesMain.UpdateContent();
                }

                // This popup is hidden in the ShowMenu callback, after the main menu has been
                // shown.
                Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesMain).Name, () =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(this);
                });
            });
        }

        /// <summary>
        /// This override is empty, so the back action does nothing while this popup is open.
        /// </summary>
        public override void BackTrigger()
        {
            
        }
    }
}
