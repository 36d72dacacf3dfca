/*
 * Lets the player choose a team before starting a score attack. `Enter` sets the slider range to
 * the number of team slots, starts it on the favourite team and shows the Battle_Point cost. Each
 * clamp of the slider stores the chosen index as the score-attack team ID. `CreateScoreAttack`
 * blocks teams with no members and otherwise navigates to the score-attack screen.
 */
using CotcSdk;
using I2.Loc;
using LitJson;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{   
    public class ScoreAttackSelectTeam : Popup
    {
        public ClampSlider clampSlider;
        public const string scene = "Popup_BATTLE_SCORING_SELECT_TEAM";
        public TMPro.TMP_Text costText;

        #region Methods

        /// <summary>
        /// `nameID` is the runtime type name, `ScoreAttackSelectTeam`, and is assigned before the
        /// base `Awake` runs.
        /// </summary>
        public override void Awake()
        {
            nameID = this.GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            int max = Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot;
            clampSlider.enabled = true;
            clampSlider.max = max;
            clampSlider.sliderClamped = new Callback(UpdateContent);
            // The team whose `isFavourite` is set becomes the initial selection. Its ID is used
            // both as the team ID and as the slider position, so team IDs are treated as slot
            // indices.
            PersistentDatasManager.Team favTeam = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => { return (Item.isFavourite == true); });
            Singleton<ScoreAttackManager>.Instance.teamID = favTeam.ID;
            clampSlider.Set(favTeam.ID);
            // Refreshes one slot view per team slot, from child 0 up to `team_slot - 1`.
            for (int i=0;i<Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot;i++)
            {
                clampSlider.listContainer.GetChild(i).GetComponent<TeamPlayerSlot>().UpdateInfos(i, false);
            }
            JsonData item = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "score_attack");
            int priceD = (int)item["Battle_Point"];
            // The cost is formatted with no decimals in the current culture, so 1500 shows as
            // `1,500` under a US culture before it replaces `XX`.
            costText.text = LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Cost_Body").Replace("XX", priceD.ToString("N00", Utility.GetCurrentCultureInfo()));
        }
        public override void UpdateContent()
        {
            Singleton<ScoreAttackManager>.Instance.teamID = clampSlider.currentIndex;
        }
        public void CreateScoreAttack()
        {
            // Reads the slider again here, so the last position counts even if no clamp callback
            // ran.
            Singleton<ScoreAttackManager>.Instance.teamID = clampSlider.currentIndex;
            PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => { return (Item.ID == Singleton<ScoreAttackManager>.Instance.teamID); });
            // A team whose five slots all hold -1 counts as empty. In that case a popup is shown
            // instead of starting: the left button opens the teams menu and the right button just
            // closes the popup.
            if (team.slots.FindAll(id => { return (id == -1); }).Count == 5)
            {
                PopupGeneral popupScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_Team_Empty_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_Team_Empty_Body");
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackLeft(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    Singleton<MenuManager>.Instance.ShowMenu(MenuManager.TEAMS_MENU);
                });
                popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackRight(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
            }
            else
            {
                Singleton<NavigationManager>.Instance.NaviguateToScoreAttackScreen(true);
            }
        }

        public override void BackTrigger()
        {
            // Back presses are ignored until the popup is ready and unlocked. After that, Back
            // returns to the home menu.
            if (!this.isReady || this.isLocked())
                return;
            Singleton<MenuManager>.Instance.HidePopup(this);
            Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
        }
        #endregion
    }
}
