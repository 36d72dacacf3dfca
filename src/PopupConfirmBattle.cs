/*
 * Runs the confirmation popup shown before a castle battle fight. Two clamp sliders pick one of
 * the player's teams and one of eight opponent teams, and both indices are mirrored into
 * CastleBattleManager as teamId and opponentId. Enter prepares the sliders, moves off a defeated
 * opponent and starts the countdown, while the start of the open animation calls UpdateContent,
 * which fills the opponent panel, starts the staggered slot refresh and ends in
 * CheckTeamAvaibility. Slider moves go through ClampOpponentUpdate or CheckTeamAvaibility, which
 * set the fight buttons and draw win-streak ATK/HP boosts on the selected team. Fight starts the
 * battle, offers the quick-fight purchase or offers a life refill, and isReady gates callbacks,
 * back navigation and the timer loop.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using Fabric.Crashlytics;
using CotcSdk;
using I2.Loc;

namespace BraneBex
{
	public class PopupConfirmBattle : Popup
	{
        public static string scene = "Popup_Confirm_BATTLE";

		public Text opponentNumber;
		public ClampSlider opponentClampSlider;
		public Text opponentName;
		public ButtonCharacterList opponentIcon;
        public Text opponentLevel;
		public GameObject pointsContainer;
		public Text opponentPointsForAWin;
		public GameObject defeadtedText;
		public Text TimerRefresh;

        public ClampSlider teamClampSlider;

        public Text ATKorHPboost;
        public Text ATKorHPboostin;
        public GameObject ATKorHPboostContainer;

        public GameObject buttonCancel;

        public Button fightButton;
        public Button buttonRefresh;
        public GameObject buttonFightOff;

        public Button quickFightButton;
        public GameObject quickFightButtonOff;

        public GameObject contextualTutoAttack;
        public GameObject contextualTutoQuickAttack;
        public GameObject contextualTutoRAZ;

        public TMPro.TMP_Text procReduction;

		/// <summary>
		/// Wires both sliders' change callbacks but keeps the sliders disabled; Enter enables them
		/// only when a castle battle config exists. All three contextual tutorial bubbles start
		/// hidden so that Enter and CheckTeamAvaibility can each decide whether to show one.
		/// </summary>
		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();

            opponentClampSlider.sliderClamped = ClampOpponentUpdate;
            teamClampSlider.sliderClamped = CheckTeamAvaibility;
			opponentClampSlider.enabled = false;
            teamClampSlider.enabled = false;

            opponentIcon.icon.sprite = null;

            contextualTutoAttack.SetActive(false);
            contextualTutoRAZ.SetActive(false);
            contextualTutoQuickAttack.SetActive(false);
        }       

        /// <summary>
        /// Recomputes fight availability for the team selected on teamClampSlider, stores it as
        /// CastleBattleManager.teamId and syncs the CastleBattleMenu slider. When a config exists,
        /// it also writes win-streak boosted ATK/HP values onto that team's slot. It is the team
        /// slider's callback and also the last step of ClampOpponentUpdate and UpdateContent, so
        /// its fightButton state overrides the one they set.
        /// </summary>
        public void CheckTeamAvaibility()
		{
            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                // Teams are matched by ID against the slider index; Find returns null when no team
                // has that ID, so every reachable index needs a matching team.
                var team = PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.ID == teamClampSlider.currentIndex);
                var emptyTeam = true;
                // A slot holding -1 is empty; the team counts as empty only if all five slots are
                // -1.
                for (int i = 0; i < 5; i++)
                {
                    if (team.slots[i] != -1)
                    {
                        emptyTeam = false;
                    }
                }

                var opponentDefeated = CastleBattleManager.Instance.mCastleBattleConfig.teams[CastleBattleManager.Instance.opponentId];

                fightButton.interactable = !emptyTeam && !opponentDefeated.isDefeated;
                buttonFightOff.SetActive(!fightButton.interactable);

                // With quick fight unlocked (quick_fight == 1), the quick button mirrors the
                // normal fight button. Otherwise the off variant stays visible, but its own Button
                // component still follows fightButton's interactable state.
                if(PersistentDatasManager.Instance.mUserConfig.quick_fight == 1)
                {
                    quickFightButton.interactable = fightButton.interactable;
                    quickFightButtonOff.GetComponent<UnityEngine.UI.Button>().interactable = fightButton.interactable;
                    quickFightButtonOff.SetActive(!quickFightButton.interactable);
                }
                else
                {
                    quickFightButtonOff.GetComponent<UnityEngine.UI.Button>().interactable = fightButton.interactable;
                    quickFightButtonOff.SetActive(true);
                }

            }
            else
            {
                // Without a config no fight is possible; the quick button is only changed when
                // quick fight is unlocked.
                fightButton.interactable = false;
                buttonFightOff.SetActive(!fightButton.interactable);
                if (PersistentDatasManager.Instance.mUserConfig.quick_fight == 1)
                {
                    quickFightButton.interactable = false;
                    quickFightButtonOff.SetActive(!quickFightButton.interactable);
                }
            }

            CastleBattleManager.Instance.teamId = teamClampSlider.currentIndex;

            // Keeps the castle battle menu's team slider on the same index; the sync is skipped
            // when no menu is returned.
            var popupCB = (CastleBattleMenu)MenuManager.Instance.GetMenu(typeof(CastleBattleMenu).Name);

            if (popupCB != null)
            {
                popupCB.clampSlider.Set(teamClampSlider.currentIndex);
            }

            // The quick-attack tutorial appears at most once, tracked by the CB_QUICK_FIGHT
            // PlayerPrefs flag, and never on top of the attack or RAZ tutorial.
            if (!contextualTutoAttack.activeSelf && !contextualTutoRAZ.activeSelf && quickFightButton.interactable && PlayerPrefs.GetInt("CB_QUICK_FIGHT") == 0)
            {
                contextualTutoQuickAttack.SetActive(true);
                PlayerPrefs.SetInt("CB_QUICK_FIGHT", 1);
                PlayerPrefs.Save();
            }

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                int win = 0;

                // The streak counts only while less than 600000 ms (ten minutes) of server time
                // has passed since winStreakStartTime; otherwise win stays 0. The streak is capped
                // at 8 wins.
                long t = GameManager.Instance.mServerTime - CastleBattleManager.Instance.mCastleBattleConfig.winStreakStartTime;
                long fifteenMinutes = 10 * 60 * 1000;
                if (t < fifteenMinutes)
                {
                    win = Math.Min(CastleBattleManager.Instance.mCastleBattleConfig.winStreakCountFightWin, 8);
                }

                double atkBoost = 0;
                double hpBoost = 0;

                // Boost percentages from the streak: win 4 gives ATK 100*(0.2/2)=10 and HP
                // 100*(0.1/2)=5, and win 5 gives ATK 10 and HP 10. The cap of 8 gives ATK 20 and
                // HP 15. Win 0 gives HP -5 and win 2 gives HP 0, so neither HP boost is drawn.
                if (win % 2 == 0)
                {
                    atkBoost = 100 * ((0.05 * win) / 2);
                    hpBoost = 100 * ((0.05 * (win - 2)) / 2);
                }
                else // floor because it means we won fought  against BOSS not counted in winStreakCountFightWin
                {
                    atkBoost = 100 * ((0.05 * Convert.ToDouble(win - 1)) / 2);
                    hpBoost = 100 * ((0.05 * (win - 1)) / 2);
                }

                // The selected team's slot is looked up by child index, so the list container's
                // children must follow team index order.
                var container = teamClampSlider.listContainer.GetChild(teamClampSlider.currentIndex).GetComponent<TeamPlayerSlot>();

                if (atkBoost > 0)
                {
                    // The boosted stat is floored: ATKTeam 1000 with a 10% boost shows 1100 in
                    // yellow. With no positive boost, the slot's own text and colour are left as
                    // they are.
                    int value = (int)Math.Floor(container.ATKTeam * (1 + atkBoost / 100f));
                    container.teamATK.text = value.ToString();
                    container.teamATK.color = new Color(1, 1, 0);
                }

                if (hpBoost > 0)
                {
                    int value = (int)Math.Floor(container.HPTeam * (1 + hpBoost / 100f));
                    container.teamHP.text = value.ToString();
                    container.teamHP.color = new Color(1, 1, 0);
                }
            }
        }

        public override void Leave()
		{
			base.Leave();
		}

		public override void Enter()
		{
			base.Enter();

            // quick_fight == 0 means quick fight is not unlocked, so only the off placeholder is
            // shown.
            if (PersistentDatasManager.Instance.mUserConfig.quick_fight == 0)
            {
                quickFightButton.gameObject.SetActive(false);
                quickFightButtonOff.SetActive(true);
            }
            else
            {
                quickFightButton.gameObject.SetActive(true);
            }

            // Marks the popup as open for NavigationManager; Fight, BackTrigger and Cancel clear
            // the flag again.
            NavigationManager.Instance.popupCBFightIsOpenAccessor = true;

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                opponentClampSlider.enabled = true;
                teamClampSlider.enabled = true;

                int team_slot = PersistentDatasManager.Instance.mUserConfig.team_slot;

                // The team slider spans the user's team_slot count and starts on the last used
                // team.
                teamClampSlider.max = team_slot;
                teamClampSlider.canMove = true;
                teamClampSlider.Set(CastleBattleManager.Instance.teamId);

                opponentClampSlider.canMove = true;

                var opponentDefeated = CastleBattleManager.Instance.mCastleBattleConfig.teams[CastleBattleManager.Instance.opponentId];

                // If the stored opponent is already defeated, the loop scans forward cyclically
                // through the 8 teams for the first undefeated one: starting from index 6 it
                // checks 7, then 0, then 1, and so on. If all eight are defeated, the scan wraps
                // back to the start and opponentId is unchanged.
                if (opponentDefeated.isDefeated)
                {
                    int startIndex = CastleBattleManager.Instance.opponentId;
                    int endIndex = startIndex;
                    var foundTeamNotDefeated = false;
                    do
                    {
                        endIndex = (endIndex + 1) % 8;
                        opponentDefeated = CastleBattleManager.Instance.mCastleBattleConfig.teams[endIndex];
                        foundTeamNotDefeated = !opponentDefeated.isDefeated;
                    }
                    while (endIndex != startIndex && !foundTeamNotDefeated);

                    CastleBattleManager.Instance.opponentId = endIndex;
                }

                opponentClampSlider.Set(CastleBattleManager.Instance.opponentId);
                // In retry mode the opponent slider cannot move, so the opponent being retried
                // stays selected.
                opponentClampSlider.canMove = !CastleBattleManager.Instance.wantToRetryFight;

                // From here on, ClampOpponentUpdate and UpdateContent stop returning early, and
                // UpdateTimer keeps looping while the flag stays true.
                isReady = true;

                // At most one tutorial appears per Enter. The attack tutorial shows the first time
                // outside retry mode; otherwise the RAZ tutorial shows the first time life is
                // below max_life. Each PlayerPrefs flag is set to 1 when its bubble is shown, so
                // neither repeats.
                if (PlayerPrefs.GetInt("CB_ATTACK") == 0 && !CastleBattleManager.Instance.wantToRetryFight)
                {
                    contextualTutoAttack.SetActive(true);
                    PlayerPrefs.SetInt("CB_ATTACK", 1);
                    PlayerPrefs.Save();
                }
                else if (PlayerPrefs.GetInt("CB_RAZ") == 0 && PersistentDatasManager.Instance.mUserConfig.life < PersistentDatasManager.Instance.mUserConfig.max_life)
                {
                    contextualTutoRAZ.SetActive(true);
                    PlayerPrefs.SetInt("CB_RAZ", 1);
                    PlayerPrefs.Save();
                }

                StartCoroutine(UpdateTimer());

                float procF = 1;

                // The proc multiplier is read from the matchmaking entry for the config's current
                // loop, and the label reads, for example, "Proc x1.5".
                procF = CastleBattleManager.Instance.mCastleBattleMatchMaking[CastleBattleManager.Instance.mCastleBattleConfig.currentLoop]["proc"].AsFloat(1);

                procReduction.text = "Proc x" + procF + "";
            }
            else
            {
                // Without a castle battle config the popup has nothing to show, so navigation
                // returns to the home screen.
                NavigationManager.Instance.GotoHomeScreen();
            }
        }

        /// <summary>
        /// Refreshes slot visuals in two passes. The first pass updates the selected team, the
        /// selected opponent and all eight opponent nav dots (green for defeated, red otherwise).
        /// After 1.5 s, the second pass updates every other team and opponent slot, one per 0.05 s,
        /// spreading the work over many frames. UpdateContent starts this coroutine on each call.
        /// </summary>
        public IEnumerator UpdateIconInfos()
        {
            teamClampSlider.listContainer.GetChild(CastleBattleManager.Instance.teamId).GetComponent<TeamPlayerSlot>().UpdateInfos(CastleBattleManager.Instance.teamId, false);

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (i == CastleBattleManager.Instance.opponentId)
                    {
                        opponentClampSlider.listContainer.GetChild(i).GetComponent<OpponentPlayerSlot>().UpdateInfos(i);
                    }

                    var opponentE = CastleBattleManager.Instance.mCastleBattleConfig.teams[i];
                    var opponentDefeated = opponentE.isDefeated;

                    Color color;

                    if (opponentDefeated)
                    {
                        color = new Color(0.3f, 0.75f, 0.2f);
                    }
                    else
                    {
                        color = new Color(1f, 0.1f, 0.0f);
                    }

                    opponentClampSlider.navDots.GetChild(i).Find("PICTO_TICK_ON").GetComponent<Image>().color = color;
                    opponentClampSlider.navDots.GetChild(i).Find("PICTO_TICK_OFF").GetComponent<Image>().color = color;
                }
            }

            yield return new WaitForSeconds(1.5f);

            for (int i = 0; i < PersistentDatasManager.Instance.mUserConfig.team_slot; i++)
            {
                if (CastleBattleManager.Instance.teamId != i)
                {
                    teamClampSlider.listContainer.GetChild(i).GetComponent<TeamPlayerSlot>().UpdateInfos(i, false);
                }

                // The wait runs on every iteration, including the one for the already refreshed
                // selected team.
                yield return new WaitForSeconds(0.05f);
            }

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (i != CastleBattleManager.Instance.opponentId)
                    {
                        opponentClampSlider.listContainer.GetChild(i).GetComponent<OpponentPlayerSlot>().UpdateInfos(i);
                    }

                    yield return new WaitForSeconds(0.05f);
                }
            }
        }

        /// <summary>
        /// Callback of the opponent slider, ignored until isReady. It stores the new index as
        /// opponentId and fills the opponent panel, then CheckTeamAvaibility re-evaluates the
        /// buttons against the selected team.
        /// </summary>
        public void ClampOpponentUpdate()
        {
            if (!isReady)
                return;

            CastleBattleManager.Instance.opponentId = opponentClampSlider.currentIndex;

            // The int addition runs before the string concatenation: index 2 gives 2+1=3, shown as
            // "3/8".
            opponentNumber.text = CastleBattleManager.Instance.opponentId + 1 + "/8";

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                var opponentE = CastleBattleManager.Instance.mCastleBattleConfig.teams[CastleBattleManager.Instance.opponentId];

                opponentName.text = opponentE.playerName;
                if (opponentE.isDefeated)
                {
                    defeadtedText.SetActive(true);
                    pointsContainer.SetActive(false);
                }
                else
                {
                    defeadtedText.SetActive(false);
                    pointsContainer.SetActive(true);
                    // "N00" formats with group separators and no decimals in the current culture;
                    // for example, 12345 becomes 12,345 under an English culture.
                    opponentPointsForAWin.text = opponentE.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
                }

                opponentIcon.UpdateInfos(opponentE.pool_opponents[0], CastleBattleManager.Instance.opponentId, false, false, true, true, false, 12);

                opponentIcon.canPress = true;

                opponentLevel.text = opponentE.level.ToString();

                // Set from defeat state only; the CheckTeamAvaibility call at the end also
                // disables it for an empty team.
                fightButton.interactable = !opponentE.isDefeated;

                buttonFightOff.SetActive(!fightButton.interactable);
            }

            CheckTeamAvaibility();
        }

        /// <summary>
        /// Full refresh of the popup, run when the open animation starts. Retry mode shows the
        /// cancel button and disables the opponent refresh button. It repeats ClampOpponentUpdate's
        /// opponent-panel work and starts UpdateIconInfos. It then uses the streak either to draw
        /// boosted stats or to show the "ATK" hint with the wins still needed.
        /// </summary>
        public override void UpdateContent()
		{
			if (!isReady)
				return;

			base.UpdateContent();

            buttonCancel.SetActive(CastleBattleManager.Instance.wantToRetryFight);
			buttonRefresh.interactable = !CastleBattleManager.Instance.wantToRetryFight;

			CastleBattleManager.Instance.opponentId = opponentClampSlider.currentIndex;

			opponentNumber.text = CastleBattleManager.Instance.opponentId + 1 + "/8";

            int win = 0;

            if (CastleBattleManager.Instance.mCastleBattleConfig != null)
            {
                StartCoroutine(UpdateIconInfos());

                var opponentE = CastleBattleManager.Instance.mCastleBattleConfig.teams[CastleBattleManager.Instance.opponentId];

                opponentName.text = opponentE.playerName;
                if (opponentE.isDefeated)
                {
                    defeadtedText.SetActive(true);
                    pointsContainer.SetActive(false);
                }
                else
                {
                    defeadtedText.SetActive(false);
                    pointsContainer.SetActive(true);
                    opponentPointsForAWin.text = opponentE.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
                }

                opponentIcon.UpdateInfos(opponentE.pool_opponents[0], CastleBattleManager.Instance.opponentId, false, false, true, true, false, 12);

                opponentIcon.canPress = true;

                opponentLevel.text = opponentE.level.ToString();

                fightButton.interactable = !opponentE.isDefeated;

                buttonFightOff.SetActive(!fightButton.interactable);

                long t = GameManager.Instance.mServerTime - CastleBattleManager.Instance.mCastleBattleConfig.winStreakStartTime;
                long fifteenMinutes = 10 * 60 * 1000;
                if (t < fifteenMinutes)
                {
                    win = Math.Min(CastleBattleManager.Instance.mCastleBattleConfig.winStreakCountFightWin, 8);
                }
            }

            // Below two streak wins, the hint shows how many wins remain before the ATK boost: win
            // 0 shows 2 and win 1 shows 1. From two wins on, the hint is hidden and boosted values
            // are drawn instead, using the same formula as CheckTeamAvaibility.
            if (win > 1)
            {
                ATKorHPboostContainer.SetActive(false);

                double atkBoost = 0;
                double hpBoost = 0;

                if (win % 2 == 0)
                {
                    atkBoost = 100 * ((0.05 * win) / 2);
                    hpBoost = 100 * ((0.05 * (win - 2)) / 2);
                }
                else // floor because it means we won fought  against BOSS not counted in winStreakCountFightWin
                {
                    atkBoost = 100 * ((0.05 * Convert.ToDouble(win - 1)) / 2);
                    hpBoost = 100 * ((0.05 * (win - 1)) / 2);
                }

                var container = teamClampSlider.listContainer.GetChild(teamClampSlider.currentIndex).GetComponent<TeamPlayerSlot>();

                if (atkBoost > 0)
                {
                    int value = (int)Math.Floor(container.ATKTeam * (1 + atkBoost / 100f));
                    container.teamATK.text = value.ToString();
                    container.teamATK.color = new Color(1, 1, 0);
                }

                if (hpBoost > 0)
                {
                    int value = (int)Math.Floor(container.HPTeam * (1 + hpBoost / 100f));
                    container.teamHP.text = value.ToString();
                    container.teamHP.color = new Color(1, 1, 0);
                }
            }
            else
            {
                ATKorHPboostContainer.SetActive(true);
                ATKorHPboost.text = "ATK";
                ATKorHPboostin.text = "" + (2 - win);
            }

            CheckTeamAvaibility();
            isReady = true;
        }

        /// <summary>
        /// Opens the general popup to confirm a paid opponent refresh. In the localized body, XX
        /// becomes 1 and YY becomes the player's diamond count. The confirming left button is
        /// hidden when the player has no diamonds, and the right button only closes the popup.
        /// </summary>
        public void ForceRefresh()
        {
            var popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

            popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Title");

            var nbDiamonds = PersistentDatasManager.Instance.mUserConfig.diamonds;

            popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Body").Replace("XX", 1.ToString()).Replace("YY", nbDiamonds.ToString());

            if (nbDiamonds <= 0)
            {
                popupScript.buttonLeft.gameObject.SetActive(false);
            }
            else
            {
                popupScript.buttonLeft.gameObject.SetActive(true);
            }

            popupScript.buttonRight.gameObject.SetActive(true);

            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Button_A");
            popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Button_B");

            popupScript.SetCallbackLeft(ConfirmRefresh);

            popupScript.SetCallbackRight(() =>
            {
                MenuManager.Instance.HidePopup(popupScript);
            });

            MenuManager.Instance.ShowPopup(popupScript);
        }

        private void ConfirmRefresh()
        {
            CastleBattleManager.Instance.ForceRefresh();
        }

        /// <summary>
        /// Has three outcomes. A quick fight requested before quick fight is unlocked offers a trip
        /// to the upgrades section of the buy menu. With at least one life, the fight starts with
        /// both slider indices, the retry flag and the quick flag. With no lives, a refill popup is
        /// shown. Any exception shows the Support popup once a connection is available and is
        /// reported to Crashlytics under the selected environment's name.
        /// </summary>
        public void Fight(bool quick = false)
        {
            try
            {
                if (quick && PersistentDatasManager.Instance.mUserConfig.quick_fight == 0)
                {
                    var popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

                    popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Title");

                    popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Body");

                    popupScript.buttonRight.gameObject.SetActive(true);
                    popupScript.buttonLeft.gameObject.SetActive(true);

                    popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
                    popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");

                    popupScript.SetCallbackRight(() =>
                    {
                        MenuManager.Instance.HidePopup(popupScript);
                    });

                    popupScript.SetCallbackLeft(() =>
                    {
                        // The buy menu opens only once the popup has finished hiding, with the
                        // upgrades section preselected.
                        MenuManager.Instance.HidePopup(popupScript, true, () => {
                            BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.UPGRADES;
                            MenuManager.Instance.ShowMenu(MenuManager.BUY_MENU, null);
                        });
                    });

                    MenuManager.Instance.ShowPopup(popupScript);
                }
                else
                {
                    if (PersistentDatasManager.Instance.mUserConfig.life > 0)
                    {
                        NavigationManager.Instance.popupCBFightIsOpenAccessor = false;
                        // Clears the open flag and sets the transition animation index before
                        // handing the fight to CastleBattleManager.
                        animator.SetInteger("TransitionIndex", 1);
                        CastleBattleManager.Instance.StartCastleBattleFight(teamClampSlider.currentIndex, opponentClampSlider.currentIndex, CastleBattleManager.Instance.wantToRetryFight, quick);
                    }
                    else
                    {
                        var popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

                        popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");

                        var nbDiamonds = PersistentDatasManager.Instance.mUserConfig.diamonds;
                        var nbFlans = PersistentDatasManager.Instance.mUserConfig.mini_diamonds;

                        // XX becomes the diamond count and YY the mini_diamonds count; the right
                        // button is wired to BuyLifeDiamond and the left to BuyLifeMini.
                        popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Body").Replace("XX", nbDiamonds.ToString()).Replace("YY", nbFlans.ToString());

                        if (nbDiamonds <= 0)
                        {
                            popupScript.buttonRight.interactable = false;
                        }
                        else
                        {
                            popupScript.buttonRight.gameObject.SetActive(true);
                        }

                        if (nbFlans <= 0)
                        {
                            popupScript.buttonLeft.gameObject.SetActive(false);
                        }
                        else
                        {
                            popupScript.buttonLeft.gameObject.SetActive(true);
                        }

                        // With neither currency, the right button is rewired: its listeners are
                        // cleared so the earlier callback cannot run, and it then opens
                        // BuyDiamonds and hides this popup. The left button offers giving up only
                        // in retry mode.
                        if (nbDiamonds == 0 && nbFlans == 0)
                        {
                            popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");

                            popupScript.buttonRight.interactable = true;
                            popupScript.buttonRight.gameObject.SetActive(true);

                            popupScript.buttonRight.onClick.RemoveAllListeners();

                            popupScript.buttonRight.onClick.AddListener(() => MenuManager.Instance.ShowPopup(typeof(BuyDiamonds).Name));
                            popupScript.buttonRight.onClick.AddListener(() => MenuManager.Instance.HidePopup(popupScript));

                            if (CastleBattleManager.Instance.wantToRetryFight)
                            {
                                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Button_GiveUp");
                                popupScript.buttonLeft.gameObject.SetActive(true);
                                popupScript.SetCallbackLeft(AcceptDefeat);
                            }
                            else
                            {
                                popupScript.buttonLeft.gameObject.SetActive(false);
                            }
                        }
                        else
                        {
                            popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_A");
                            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_B");

                            popupScript.SetCallbackRight(BuyLifeDiamond);
                            popupScript.SetCallbackLeft(BuyLifeMini);
                        }

                        MenuManager.Instance.ShowPopup(popupScript);
                    }
                }
            }
            catch (Exception e)
            {
                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Popup Confirm Fight", "" + e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Give-up path from the refill popup: it leaves retry mode and collects rewards through
        /// CastleBattleManager.
        /// </summary>
        private void AcceptDefeat()
        {
            CastleBattleManager.Instance.wantToRetryFight = false;
            CastleBattleManager.Instance.TakeRewards(null);
        }

        /// <summary>
        /// Hides the current popup first and calls BuyLife only in the completion callback, passing
        /// true here and false in BuyLifeDiamond.
        /// </summary>
        private void BuyLifeMini()
        {
            MenuManager.Instance.HidePopup(null, false, () =>
            {
                CastleBattleManager.Instance.BuyLife(true);
            });
        }

        private void BuyLifeDiamond()
        {
            MenuManager.Instance.HidePopup(null, false, () =>
            {
                CastleBattleManager.Instance.BuyLife(false);
            });
        }

        /// <summary>
        /// Updates the remaining-time label once per second while isReady, using endTime minus
        /// server time in milliseconds. Minutes are floored and then increased by one: 290 s left
        /// gives floor(4.83)+1 = 5, shown as "05 min" in white, while 200 s gives 4, shown in red.
        /// The colour is written only when it changes, which is detected through the green channel.
        /// </summary>
        public IEnumerator UpdateTimer()
        {
            while (isReady)
            {
                if (CastleBattleManager.Instance.mCastleBattleConfig != null)
                {
                    int remainingTimeSeconds = Mathf.FloorToInt((CastleBattleManager.Instance.mCastleBattleConfig.endTime - GameManager.Instance.mServerTime) / 1000f);

                    float seconds = remainingTimeSeconds / 60f;
                    int remainingTimeMinutes = (int)Mathf.Floor(seconds) + 1;

                    remainingTimeSeconds = (int)((seconds - remainingTimeMinutes) * 60f);

                    if (TimerRefresh != null)
                    {
                        TimerRefresh.text = string.Format("{0:00} min", remainingTimeMinutes);

                        if (remainingTimeMinutes < 5)
                        {
                            if (TimerRefresh.color.g != 0)
                                TimerRefresh.color = new Color(1, 0, 0);
                        }
                        else if (remainingTimeMinutes >= 5)
                        {
                            if (TimerRefresh.color.g == 0)
                                TimerRefresh.color = new Color(1, 1, 1);
                        }
                    }
                }

                yield return new WaitForSeconds(1);
            }
        }

        /// <summary>
        /// Content is filled when the open animation starts, so it is in place while the popup
        /// appears.
        /// </summary>
        public override void AnimationOpenStarted()
        {
            base.AnimationOpenStarted();
            UpdateContent();
        }

        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
            isReady = true;
        }

        /// <summary>
        /// Back is ignored until the popup is ready or while it is locked; otherwise the popup
        /// closes and CastleBattleMenu is shown.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            NavigationManager.Instance.popupCBFightIsOpenAccessor = false;

            MenuManager.Instance.HidePopup(this, false);

            MenuManager.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
        }

        /// <summary>
        /// Leaves retry mode and collects rewards like AcceptDefeat, but also clears the popup-open
        /// flag.
        /// </summary>
        public void Cancel()
        {
            CastleBattleManager.Instance.wantToRetryFight = false;
            NavigationManager.Instance.popupCBFightIsOpenAccessor = false;
            CastleBattleManager.Instance.TakeRewards(null);
        }
    }
}
