using CotcSdk;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Shown after a won tower gates fight (FightMenu2 at the end of the replay, TowerGatesManager
    /// after a quick fight): the round just won, the points and the rank. Continue takes the round
    /// reward and goes back to the tower.
    /// </summary>
    public class PopupTowerGatesVictory : Popup
    {
        public Text textRound;
        public Text textLoopPoints;
        public Text textTotalPoints;
        public Text textRank;

        public static string scene = "Popup_TOWER_GATES_VICTORY";

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            Singleton<MenuManager>.Instance.HideFooter();
            Singleton<MenuManager>.Instance.HideHeader();

            Bundle config = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig;
            textRound.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOWER_GATES_LOOP").Replace("XX", config["loop"].AsString()) + " - " + config["round"].AsInt(0) + "/10";
            textLoopPoints.text = config["loopPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());
            textTotalPoints.text = config["totalPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());
            // No score yet leaves the placeholder rank, shown as "-".
            textRank.text = LeaderboardMenu.currentScore == 0 ? "-" : LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
        }

        /// <summary>
        /// Plays the fight again from the stored description, as PopupTowerGatesDefeated does.
        /// </summary>
        public void Replay()
        {
            Singleton<TowerGatesManager>.Instance.comeFromPopupEnded = false;

            StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(
                TowerGatesFight.scene,
                new Callback(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup();
                    TowerGatesFight menuTowerGatesFight = (TowerGatesFight)Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesFight).Name);
                    menuTowerGatesFight.ShowTowerGatesFight();
                })));
        }

        /// <summary>
        /// Takes the round reward, then shows the tower with the new round; the popup hides once
        /// the tower is shown, unless the tower replaced it meanwhile.
        /// </summary>
        public void Continue()
        {
            Singleton<TowerGatesManager>.Instance.TakeRewards((bundle) =>
            {
                Menu menuTowerGatesMain = Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesMain).Name);
                if (null != menuTowerGatesMain)
                {
                    menuTowerGatesMain.UpdateContent();
                }

                Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesMain).Name, () =>
                {
                    // After the last gate the tower has already replaced it with the ended popup
                    // (and its scene is gone): hiding it then would hide that one.
                    if (this != null)
                    {
                        Singleton<MenuManager>.Instance.HidePopup(this);
                    }
                });
            });
        }

        /// <summary>
        /// Left empty: the round must be continued or replayed.
        /// </summary>
        public override void BackTrigger()
        {
        }
    }
}
