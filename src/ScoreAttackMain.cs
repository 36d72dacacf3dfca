/*
 * Drives the ten-round score-attack event page from the event config held by the
 * ScoreAttackManager singleton. Enter counts the true entries in "rewardsTaken" to place the map
 * scroller and the battle-progress circles, then sets isReady and calls UpdateContent.
 * UpdateContent refreshes the potion stock, the leaderboard labels, the per-round icons and the
 * team's HP. A coroutine ticks while isReady stays true, drawing the countdown and the home
 * notification. Potion use runs from SwitchActivePotions or SelectPotion to the per-slot potion
 * buttons, whose healCallback is Heal, then to ScoreAttackManager.Heal; UpdateAfterHeal redraws HP
 * and reselects the potion while stock remains.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using I2.Loc;
using System;
using TMPro;

namespace BraneBex
{
    public class ScoreAttackMain : Page
    {
        public static string scene = "Page_SCORE_ATTACK";
        public TMP_Text currentBattleNumber = null;
        /// <summary>
        /// One circle per round, indexed 0 to 9. Enter and CbkMovementFiniched enable circles 0
        /// through the current battle and animate only the current one, so at least ten entries are
        /// needed.
        /// </summary>
        public Image[] currentBattleCircleState;
        public Text cbPoints;

        public Text teamRank;
        public Text tierText;
        public Text currentScore;
        public Button fightButton;
        public GameObject notificationHome;
        public MapScroller mapScrollerObject;
        public TeamPlayerSlot teamSlot;

        /// <summary>
        /// replayButtons, replayIcons, unknowIcons and exclamIcons are indexed by round 0 to 9 in
        /// Awake and UpdateContent, so each needs at least ten entries.
        /// </summary>
        public Button[] replayButtons;
        public GameObject[] replayIcons;
        public GameObject[] unknowIcons;
        public GameObject[] exclamIcons;

        public GameObject zonePotion;
        public GameObject buttonActivePotions;
        public Button[] potions;
        /// <summary>
        /// Index 0 shows small_potion, 1 big_potion and 2 revive_potion, the same order as the
        /// values of _potionSelected.
        /// </summary>
        public Text[] potionsNumbers;

        public GameObject layerHurt = null;
        public GameObject hurtHalo = null;
        public controlFxHeal fxHeal = null;// effets d'animation de heal

        public GameObject timersSlot;
        public Text timers;
        public GameObject timeRemaining;
        /// <summary>
        /// UpdateTimer uses timerOk while time remains before endTime and timerNOk once endTime has
        /// passed.
        /// </summary>
        public Color timerOk = new Color(1, 1, 1);
        public Color timerNOk = new Color(1, 1, 1);
        public ContextualTutorial contextualTuto = null;

        /// <summary>
        /// Only one of these four is activated per Enter: the first whose PlayerPrefs key
        /// SBS_TUTO_PART_1..4 is still 0.
        /// </summary>
        public GameObject contextualTuto1 = null;
        public GameObject contextualTuto2 = null;
        public GameObject contextualTuto3 = null;
        public GameObject contextualTuto4 = null;

        /// <summary>
        /// -1 means no potion is selected; 0, 1 and 2 pick the small, big and revive potion. The
        /// field is public, so it is writable even though potionSelected only reads it.
        /// </summary>
        public int _potionSelected = -1;


        public int potionSelected { get { return _potionSelected; } }

        /// <summary>
        /// nameID is taken from the runtime type name before base.Awake; Enter later uses it as the
        /// key for HaveSeenContextualTuto. movementFinished is registered here so every finished
        /// scroller move redraws the circles through CbkMovementFiniched.
        /// </summary>
        override public void Awake()
        {
            nameID = GetType().Name;
            base.Awake();

            mapScrollerObject.movementFinished = new Callback(CbkMovementFiniched);
            mapScrollerObject.FreeLocationSprite();

            // All ten rounds start hidden behind the unknown icon with replay disabled;
            // UpdateContent replaces this with the real state once the config is available.
            for (int i =0; i < 10;i++)
            {
                replayIcons[i].SetActive(false);
                exclamIcons[i].SetActive(false);
                unknowIcons[i].SetActive(true);
                replayButtons[i].interactable = false;
            }
        }

        override public void Start()
        {
            base.Start();

            mapScrollerObject.Init();
        }

        /// <summary>
        /// Re-initialises the scroller and frees its location sprite on exit, so the next Enter
        /// rebuilds the path from scratch.
        /// </summary>
        override public void Leave()
        {
            base.Leave();
            mapScrollerObject.Init();
            mapScrollerObject.FreeLocationSprite();
        }

        /// <summary>
        /// TransitionIndex is 1 only when the previous menu was FightMenu2, which pairs with
        /// ShowFight setting 1 before the fight scene loads; any other origin, including no
        /// previous menu, uses 0.
        /// </summary>
        override public void Enter()
        {
            base.Enter();

            if (Singleton<MenuManager>.Instance.LastMenu != string.Empty)
            {
                if (Singleton<MenuManager>.Instance.LastMenu == typeof(FightMenu2).Name)
                    animator.SetInteger("TransitionIndex", 1);
                else
                    animator.SetInteger("TransitionIndex", 0);
            }
            else
                animator.SetInteger("TransitionIndex", 0);


            // teamId is only read when mScoreAttackConfig exists.
            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
                Singleton<ScoreAttackManager>.Instance.teamID = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["teamId"].AsInt(0);
            // When the config is null, teamID keeps whatever value the manager already held.
            teamSlot.UpdateInfos(Singleton<ScoreAttackManager>.Instance.teamID, false);

            // Every one of the five slot potion buttons reports its slot index to Heal, so
            // teamSlot.buttonPotion needs five entries.
            for (int i = 0; i < 5; i++)
                teamSlot.buttonPotion[i].healCallback = Heal;

            mapScrollerObject.Init();

            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
            {
                // scoreCount is the number of true entries in rewardsTaken. It serves both as the
                // map location and as the zero-based index of the current battle.
                int scoreCount = 0;

                foreach (bool reward in Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["rewardsTaken"].AsArray())
                {
                    if (reward)
                        scoreCount++;
                }

                // A saved path is reused when one exists; otherwise a new path with ten locations
                // is created.
                if (!mapScrollerObject.LoadPath("score_attack_map", false))
                    mapScrollerObject.CreatePath("score_attack_map", 10, false);

                // Coming back from the result popup with at least one reward taken, the scroller
                // is placed one location back and then animated forward. For example, scoreCount 3
                // sets location 2 and moves to 3, and CbkMovementFiniched fires when the move
                // ends.
                if (Singleton<MenuManager>.Instance.LastMenu != string.Empty && Singleton<MenuManager>.Instance.LastMenu == typeof(PopupScoreAttackResult).Name && scoreCount != 0)
                {
                    mapScrollerObject.SetToLocation(scoreCount - 1, false);
                    mapScrollerObject.ToNextLocation(1.0f, 0.5f);
                }
                else
                    mapScrollerObject.SetToLocation(scoreCount, false);

                // With all ten rewards taken, scoreCount is 10 but there are only circles 0 to 9,
                // so it is clamped. The label then reads "10" rather than "11".
                if (scoreCount > 9)
                    scoreCount = 9;

                currentBattleNumber.text = (scoreCount + 1) + "";
                // Circles whose Animator is turned off get circle 0's colour at full opacity, so
                // any alpha the animation left on them is overwritten.
                Color nowColor = currentBattleCircleState[0].color;
                nowColor.a = 1;

                for (int i = 0; i < 10; i++)
                {
                    // Circles 0 through scoreCount are shown and the later ones are hidden. For
                    // example, with scoreCount 2, circles 0, 1 and 2 are visible and only circle 2
                    // animates.
                    currentBattleCircleState[i].enabled = scoreCount >= i;

                    if (i == scoreCount)
                    {
                        currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
                    }
                    else
                    {
                        currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
                        currentBattleCircleState[i].color = nowColor;
                    }
                }
            }
            else
            {
                // Without a config a path is still created so the scroller has locations;
                // UpdateContent then sends the player home.
                mapScrollerObject.CreatePath("score_attack_map", 10, false);
            }

            // Must be set before UpdateContent and UpdateTimer, because UpdateContent returns
            // early and the timer loop exits while isReady is false.
            isReady = true;

            if (contextualTuto != null)
            {
                // The prefab tutorial appears only until TutorialManager records it as seen for
                // this page's nameID.
                if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID))
                {
                    contextualTuto.gameObject.SetActive(true);
                    contextualTuto.InstantiatePrefab();
                }
                else
                {
                    contextualTuto.gameObject.SetActive(false);
                }
            }

            // Placeholder until the coroutine's first tick. The tick only rewrites the text while
            // state is 2, and it reveals timeRemaining only when time is left.
            timers.text = "10:00";
            timeRemaining.gameObject.SetActive(false);

            UpdateContent();

            // A new timer coroutine starts on each Enter and loops for as long as isReady stays
            // true.
            StartCoroutine(UpdateTimer());
            // Only the first unfinished part is shown. CloseContextualTuto sets that part's key to
            // 1, so the following Enter shows the next part.
            if (PlayerPrefs.GetInt("SBS_TUTO_PART_1", 0) == 0)
            {
                contextualTuto1.SetActive(true);
            }

            else if (PlayerPrefs.GetInt("SBS_TUTO_PART_2", 0) == 0)
            {
                contextualTuto2.SetActive(true);
            }

            else if (PlayerPrefs.GetInt("SBS_TUTO_PART_3", 0) == 0)
            {
                contextualTuto3.SetActive(true);
            }

            else if (PlayerPrefs.GetInt("SBS_TUTO_PART_4", 0) == 0)
            {
                contextualTuto4.SetActive(true);
            }

        }

        /// <summary>
        /// name is the PlayerPrefs key, for example "SBS_TUTO_PART_2". Save writes it to disk at
        /// once, so the part stays closed after a restart.
        /// </summary>
        public void CloseContextualTuto(string name)
        {
            PlayerPrefs.SetInt(name, 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Once a round above 0 is recorded, decides which popup follows the page opening.
        /// rewardsTaken[round - 1] tells whether the reward of the recorded round was taken, and
        /// the cached fight in mScoreAttackFight supplies the win flag.
        /// </summary>
        override public void AnimationOpenStarted()
        {
            base.AnimationOpenStarted();

            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null && Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] != 0)
            {
                // The round != 0 test above keeps this index at 0 or higher.
                bool scoreTook = (bool)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["rewardsTaken"][(int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] - 1];

                if (!scoreTook)
                {
                    // If the cached fight already matches the round, the popup is chosen from
                    // haveWin. Otherwise the fight for that round is fetched first, and a failed
                    // fetch shows no popup at all.
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight != null && (Bundle)Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.ID == Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"])
                    {
                        if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.haveWin)
                            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackResult).Name);
                        else
                            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackDefeated).Name);
                    }
                    else
                    {
                        Singleton<ScoreAttackManager>.Instance.ShowFight((int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"], (bool isSuccess) =>
                        {
                            if (isSuccess)
                            {
                                if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.haveWin)
                                    Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackResult).Name);
                                else
                                    Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackDefeated).Name);
                            }
                        });
                    }
                }
                else
                {
                    // Round 10 together with state 3 opens the final result instead of a per-round
                    // popup.
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] == 10 &&
                        Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 3)
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackFinalResult).Name);
                    }
                    else
                    {
                        // Even when the reward was taken, a cached fight with an ID past the
                        // recorded round that was lost still shows the defeat popup.
                        if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight != null && Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.ID > (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] && !Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.haveWin)
                        {
                            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackDefeated).Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing until Enter has set isReady. Without a config it sends the player home.
        /// </summary>
        override public void UpdateContent()
        {
            if (!isReady)
                return;

            base.UpdateContent();

            // Counts above 99 are capped in the label. For example, 120 shows "99+" and 99 shows
            // "99".
            int number = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
            if (number <= 99)
                potionsNumbers[0].text = number.ToString();
            else
                potionsNumbers[0].text = "99+";

            number = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
            if (number <= 99)
                potionsNumbers[1].text = number.ToString();
            else
                potionsNumbers[1].text = "99+";

            number = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
            if (number <= 99)
                potionsNumbers[2].text = number.ToString();
            else
                potionsNumbers[2].text = "99+";

            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
            {
                // The leaderboard request is asynchronous, so rank, score and tier are filled in
                // later than the rest of this method. "N00" gives group separators and no decimals
                // in the current culture. A score of 0 replaces rank and tier with "-".
                LeaderboardMenu.GetLeaderboardInfos(Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"], "score_attack", () =>
                {
                    teamRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
                    cbPoints.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
                    tierText.text = LeaderboardMenu.currentTier.ToString();
                    if (LeaderboardMenu.currentScore == 0)
                    {
                        tierText.text = "-";
                        teamRank.text = "-";
                    }
                });
                currentScore.text = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["totalPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());


                // The icon for each index is chosen by comparing it with "round". For example,
                // with round 3, rounds 0 to 2 get an enabled replay button, round 3 the
                // exclamation and rounds 4 to 9 the unknown icon.
                for (int i = 0; i < 10; i++)
                {
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] == i)
                    {
                        exclamIcons[i].SetActive(true);
                        replayIcons[i].SetActive(false);
                        unknowIcons[i].SetActive(false);
                        replayButtons[i].interactable = false;
                    }
                    else
                    {
                        exclamIcons[i].SetActive(false);

                        if ((int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["round"] < i)
                        {
                            replayIcons[i].SetActive(false);
                            unknowIcons[i].SetActive(true);
                            replayButtons[i].interactable = false;
                        }
                        else
                        {
                            replayIcons[i].SetActive(true);
                            unknowIcons[i].SetActive(false);
                            replayButtons[i].interactable = true;
                        }
                    }
                }

                // isTeamDead starts true and becomes false as soon as a slotted member has HP
                // above 0. isWounded becomes true when any slotted member is below initialHP.
                bool isWounded = false;
                bool isTeamDead = true;
                if (Singleton<ScoreAttackManager>.Instance.teamID != -1)
                {
                    PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.ID == Singleton<ScoreAttackManager>.Instance.teamID);

                    teamSlot.noPotionsIcon.SetActive(false);
                    foreach (Bundle merced in Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["team"].AsArray())
                    {
                        // leftHP acts as a fraction of initialHP. For example, initialHP 1200 with
                        // leftHP 0.25 gives floor(300.0) = 300; negative results are shown as 0
                        // below.
                        int hp = Mathf.FloorToInt((float)merced["initialHP"] * (float)merced["leftHP"]);
                        // Members are matched to on-screen slots by mercenaryID. Members not found
                        // in team.slots, or found past the fifth slot, are skipped.
                        int i = team.slots.IndexOf((int)merced["mercenaryID"]);
                        if (i != -1 && i < 5)
                        {
                            if (hp <= 0)
                            {
                                hp = 0;
                            }
                            else
                            {
                                isTeamDead = false;
                            }
                            teamSlot.mercenaries[i].info1LineLifeSlider.maxValue = merced["initialHP"];
                            teamSlot.mercenaries[i].SetLife(hp);
                            teamSlot.mercenaries[i].state = 17; //etat pour afficher la vie
                            teamSlot.mercenaries[i].zoneInfo1Line.SetActive(true);
                            teamSlot.mercenaries[i].slotinfo1LineLife.SetActive(true);
                            teamSlot.mercenaries[i].info1LineLife.text = String.Format("{0}/{1}", hp, teamSlot.mercenaries[i].info1LineLifeSlider.maxValue);
                            teamSlot.mercenaries[i].UpdateColor();
                            // The wounded pictogram also shows for dead members, since 0 is below
                            // initialHP.
                            if (merced["initialHP"] > hp)
                            {
                                teamSlot.mercenaries[i].zonePictoTeam.SetActive(true);
                                isWounded = true;
                            }
                            else
                            {
                                teamSlot.mercenaries[i].zonePictoTeam.SetActive(false);
                            }
                        }
                    }
                }

                // An empty team array leaves the fight button enabled; otherwise at least one
                // slotted member must be alive.
                if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["team"].AsArray().Count > 0)
                {
                    fightButton.interactable = !isTeamDead;
                }
                else
                {
                    fightButton.interactable = true;
                }

                if (layerHurt != null)
                {
                    layerHurt.SetActive(isWounded);
                    hurtHalo.SetActive(isWounded);
                }

                // In state 0 the player is offered the entry cost: the gold amount of the
                // "score_attack" expense replaces "XX" in the body. YES (the left button)
                // navigates to the score-attack screen with true, closing goes home, and the right
                // button is hidden.
                if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 0)
                {
                    LitJson.JsonData item = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "score_attack");
                    int qty = (int)item["Gold"];

                    PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Title"), LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Cost_Body").Replace("XX", qty.ToString("N00", Utility.GetCurrentCultureInfo())), "YES", "NO");
                    popup.buttonLeft.gameObject.SetActive(true);

                    popup.SetCallbackLeft(() =>
                    {
                        Singleton<NavigationManager>.Instance.NaviguateToScoreAttackScreen(true);
                    });

                    popup.SetCallbackClose(() =>
                    {
                        GotoHomeScreen();
                    });

                    popup.buttonRight.gameObject.SetActive(false);

                    Singleton<MenuManager>.Instance.ShowPopup(popup);
                }

                // Repeats Enter's reward count. If the scroller sits behind it, the scroller is
                // placed one step back and animated forward; for example, location 2 with
                // scoreCount 3 sets 2 and then moves to 3. Otherwise it snaps to scoreCount.
                int scoreCount = 0;

                foreach (bool reward in Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["rewardsTaken"].AsArray())
                {
                    if (reward)
                        scoreCount++;
                }

                if (mapScrollerObject.getCurrentLocation < scoreCount)
                {
                    mapScrollerObject.SetToLocation(scoreCount - 1, false);
                    mapScrollerObject.ToNextLocation(1.0f, 0.5f);
                }
                else
                    mapScrollerObject.SetToLocation(scoreCount, false);
            }
            else
            {
                GotoHomeScreen();
            }
        }

        /// <summary>
        /// Refreshes the countdown and the home notification every 0.9 s while isReady is true. The
        /// single WaitForSeconds instance is reused on every pass.
        /// </summary>
        public IEnumerator UpdateTimer()
        {
            bool oui = true;
            float timeStep = 0.9f;
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

            while (isReady)
            {
                if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
                {
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 2)
                    {
                        // Both times are in milliseconds, hence the division by 1000. For example,
                        // 125000 ms gives 125 s and 2.0833 min, so minutes 2 and seconds
                        // (int)(0.0833 * 60) = 5, shown as "02:05".
                        long time = (long)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["endTime"].AsLong(0) - (long)Singleton<GameManager>.Instance.mServerTime;
                        float timeS = time / 1000f;

                        float timeM = timeS / 60;
                        int minutesInt = Mathf.FloorToInt(timeM);
                        int secondsInt = (int)((timeM - minutesInt) * 60);

                        // Once endTime has passed, the text gets a leading "+" built from
                        // -minutesInt and 60 - secondsInt, switches to timerNOk, and the
                        // remaining-time object is hidden.
                        if (time < 0)
                        {
                            timers.text = string.Format("+{0:00}:{1:00}", -minutesInt, 60 - secondsInt);
                            timers.color = timerNOk;
                            if (timeRemaining.activeSelf)
                                timeRemaining.SetActive(false);
                        }
                        else
                        {
                            timers.text = string.Format("{0:00}:{1:00}", minutesInt, secondsInt);
                            timers.color = timerOk;
                            if (!timeRemaining.activeSelf)
                                timeRemaining.SetActive(true);
                        }
                    }
                }

                yield return waitForSecs;

                // The notification is refreshed after each wait and toggled only when its state
                // differs from what EventManager reports.
                bool mustShowNotifHome = (Singleton<EventManager>.Instance.mustShowHomeNotification() == oui);
                if (mustShowNotifHome != notificationHome.activeSelf)
                    notificationHome.SetActive(mustShowNotifHome);
            }
        }

        /// <summary>
        /// Redraws the battle number and circles from rewardsTaken, using the same clamp to 9 as
        /// Enter. It runs when a scroller move ends and when the page regains focus, and it expects
        /// mScoreAttackConfig to be set.
        /// </summary>
        void CbkMovementFiniched()
        {
            int scoreCount = 0;

            foreach (bool reward in Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["rewardsTaken"].AsArray())
            {
                if (reward)
                    scoreCount++;
            }

            if (scoreCount > 9)
                scoreCount = 9;

            currentBattleNumber.text = (scoreCount + 1) + "";
            Color nowColor = currentBattleCircleState[0].color;
            nowColor.a = 1;

            for (int i = 0; i < 10; i++)
            {
                currentBattleCircleState[i].enabled = scoreCount >= i;

                if (i == scoreCount)
                {
                    currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
                }
                else
                {
                    currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
                    currentBattleCircleState[i].color = nowColor;
                }

            }
        }

        /// <summary>
        /// Regaining focus redraws the circles, since the reward count may have changed while
        /// another menu was in front.
        /// </summary>
        public override void Focus(bool _focus)
        {
            base.Focus(_focus);

            if (_focus)
                CbkMovementFiniched();
        }

        /// <summary>
        /// Closing the zone with a potion selected calls SelectPotion with that same ID. Because
        /// the IDs match, the call toggles the selection back to -1 and hides every slot button.
        /// </summary>
        public void SwitchActivePotions()
        {
            zonePotion.SetActive(!zonePotion.activeSelf);
            if (!zonePotion.activeSelf && potionSelected != -1)
                SelectPotion(potionSelected);
        }

        /// <summary>
        /// Called by a slot potion button with its slot index. It looks up that slot's mercenaryID
        /// in the config team, then forwards the heal to ScoreAttackManager only when it fits the
        /// potion: small (0) and big (1) require HP above 0 and below initialHP, and revive (2)
        /// requires HP at or below 0.
        /// </summary>
        public void Heal(int slotID)
        {
            if (potionSelected == -1)
                return;

            PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.ID == Singleton<ScoreAttackManager>.Instance.teamID);

            int currentMercsInTeam = team.slots[slotID];

            List<Bundle> scoreAttackTeam = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["team"].AsArray();

            Bundle currentMercenary = null;
            for (int i = 0; i < scoreAttackTeam.Count; i++)
            {
                currentMercenary = scoreAttackTeam[i];
                if (currentMercenary["mercenaryID"] == currentMercsInTeam)
                    break;
            }

            int hp = Mathf.FloorToInt((float)currentMercenary["initialHP"] * (float)currentMercenary["leftHP"]);
            if (potionSelected == 0)
            {
                if (hp > 0 && hp < (int)currentMercenary["initialHP"])
                {
                    Singleton<ScoreAttackManager>.Instance.Heal(currentMercsInTeam, potionSelected);
                }
            }
            else if (potionSelected == 1)
            {
                if (hp > 0 && hp < (int)currentMercenary["initialHP"])
                {
                    Singleton<ScoreAttackManager>.Instance.Heal(currentMercsInTeam, potionSelected);
                }
            }
            else if (potionSelected == 2)
            {
                if (hp <= 0)
                {
                    Singleton<ScoreAttackManager>.Instance.Heal(currentMercsInTeam, potionSelected);
                }
            }

        }

        /// <summary>
        /// Redraws the potion counts and team HP after a heal attempt. Unlike UpdateContent, the
        /// fight button here depends only on isTeamDead.
        /// </summary>
        public void UpdateAfterHeal(bool isSuccess)
        {
            int number = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
            if (number <= 99)
                potionsNumbers[0].text = number.ToString();
            else
                potionsNumbers[0].text = "99+";

            number = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
            if (number <= 99)
                potionsNumbers[1].text = number.ToString();
            else
                potionsNumbers[1].text = "99+";

            number = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
            if (number <= 99)
                potionsNumbers[2].text = number.ToString();
            else
                potionsNumbers[2].text = "99+";

            bool isWounded = false;
            bool isTeamDead = true;
            if (Singleton<ScoreAttackManager>.Instance.teamID != -1)
            {
                PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.ID == Singleton<ScoreAttackManager>.Instance.teamID);

                foreach (Bundle merced in Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["team"].AsArray())
                {
                    int hp = Mathf.FloorToInt((float)merced["initialHP"] * (float)merced["leftHP"]);
                    int i = team.slots.IndexOf((int)merced["mercenaryID"]);
                    if (i != -1 && i < 5)
                    {
                        if (hp <= 0)
                        {
                            hp = 0;
                        }
                        else
                        {
                            isTeamDead = false;
                        }
                        teamSlot.mercenaries[i].info1LineLifeSlider.maxValue = merced["initialHP"];
                        teamSlot.mercenaries[i].SetLife(hp);
                        teamSlot.mercenaries[i].state = 17; //etat pour afficher la vie
                        teamSlot.mercenaries[i].zoneInfo1Line.SetActive(true);
                        teamSlot.mercenaries[i].slotinfo1LineLife.SetActive(true);
                        teamSlot.mercenaries[i].info1LineLife.text = String.Format("{0}/{1}", hp, teamSlot.mercenaries[i].info1LineLifeSlider.maxValue);
                        teamSlot.mercenaries[i].UpdateColor();
                        if (merced["initialHP"] > hp)
                        {
                            teamSlot.mercenaries[i].zonePictoTeam.SetActive(true);
                            isWounded = true;
                        }
                        else
                        {
                            teamSlot.mercenaries[i].zonePictoTeam.SetActive(false);
                        }
                    }
                }
            }

            fightButton.interactable = !isTeamDead;

            if (layerHurt != null)
            {
                layerHurt.SetActive(isWounded);
                hurtHalo.SetActive(isWounded);
            }

            //unselect potion
            int select = potionSelected;
            _potionSelected = -1;
            if (select == 0 &&
                Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion != 0)
            {
                SelectPotion(select);
            }
            else if (select == 1 &&
                Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion != 0)
            {
                SelectPotion(select);
            }
            else if (select == 2 &&
               Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion != 0)
            {
                SelectPotion(select);
            }
            else
                SelectPotion(-1);

            // The heal effect plays only when the heal succeeded; the counts and HP are redrawn
            // either way.
            if (isSuccess)
            {
                fxHeal.gameObject.SetActive(true);
                StartCoroutine(fxHeal.StartAnim());
            }
        }

        private void OnApplicationPause(bool isPaused)
        {
        }

        /// <summary>
        /// Passing the already selected ID toggles the selection off: isActivate becomes false and
        /// _potionSelected becomes -1. Each slotted member's button and its three sprites are
        /// hidden first, and then reshown only for members the potion can act on. Any ID other than
        /// -1, 0 or 1 takes the revive branch.
        /// </summary>
        public void SelectPotion(int potionID)
        {
            if (teamSlot == null)
                return;

            bool isActivate = true;
            if (_potionSelected == potionID)
            {
                isActivate = false;
                _potionSelected = -1;
            }
            else
                _potionSelected = potionID;

            PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.ID == Singleton<ScoreAttackManager>.Instance.teamID);

            List<Bundle> scoreAttackTeam = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["team"].AsArray();

            for (int i = 0; i < scoreAttackTeam.Count; i++)
            {
                Bundle currentMercenary = scoreAttackTeam[i];

                int hp = Mathf.FloorToInt((float)currentMercenary["initialHP"] * (float)currentMercenary["leftHP"]);
                int slotID = team.slots.IndexOf((int)currentMercenary["mercenaryID"]);

                if (slotID != -1 && slotID < 5)
                {
                    teamSlot.buttonPotion[slotID].gameObject.SetActive(false);
                    for (int j = 0; j < 3; j++)
                    {
                        teamSlot.buttonPotion[slotID].potionSprite[j].SetActive(false);
                    }

                    if (potionID == -1)
                        continue;

                    if (potionID == 0)
                    {
                        if (hp > 0 && hp < (int)currentMercenary["initialHP"])
                        {
                            teamSlot.buttonPotion[slotID].gameObject.SetActive(isActivate);
                            teamSlot.buttonPotion[slotID].potionSprite[0].SetActive(isActivate);
                        }
                    }
                    else if (potionID == 1)
                    {
                        if (hp > 0 && hp < (int)currentMercenary["initialHP"])
                        {
                            teamSlot.buttonPotion[slotID].gameObject.SetActive(isActivate);
                            teamSlot.buttonPotion[slotID].potionSprite[1].SetActive(isActivate);
                        }
                    }
                    else
                    {
                        if (hp <= 0)
                        {
                            teamSlot.buttonPotion[slotID].gameObject.SetActive(isActivate);
                            teamSlot.buttonPotion[slotID].potionSprite[2].SetActive(isActivate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On a successful fetch, TransitionIndex is set to 1 and the header hidden. The fight
        /// scene is then loaded, and FightMenu2 is asked to show the score-attack fight. Enter
        /// picks transition 1 when the player comes back from FightMenu2.
        /// </summary>
        public void ShowFight(int fightID)
        {
            Singleton<ScoreAttackManager>.Instance.ShowFight(fightID, (bool isSuccess) =>
            {
                if (isSuccess)
                {
                    animator.SetInteger("TransitionIndex", 1);

                    Singleton<MenuManager>.Instance.HideHeader();
                    StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", () =>
                    {
                        FightMenu2 menu = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
                        menu.ShowScoreAttackFight();
                    }));
                }
            });
        }

        public void Fight()
        {
            Singleton<ScoreAttackManager>.Instance.StartFight();
        }

        /// <summary>
        /// The return to HomeMenu runs only through the callback passed to WarningQuitScoreAttack.
        /// </summary>
        public void Abort()
        {
            Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(
            () =>
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
            });
        }

        public void OpenHelp()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(HelpMenu).Name);
        }

        /// <summary>
        /// While state is 2, leaving goes through WarningQuitScoreAttack first. Both branches set
        /// the static eventID and eventType of CastleBattleRewardsList before showing it.
        /// </summary>
        public void OpenRewardList()
        {
            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 2)
            {
                Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(
                () =>
                {
                    CastleBattleRewardsList.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"];
                    CastleBattleRewardsList.eventType = "score_attack";
                    Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
                });
            }
            else
            {
                CastleBattleRewardsList.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"];
                CastleBattleRewardsList.eventType = "score_attack";
                Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
            }
        }

        /// <summary>
        /// boardName joins the prefix and the event ID; for example, ID 42 gives "score_attack_42".
        /// As in OpenRewardList, state 2 routes through the quit warning first.
        /// </summary>
        public void OpenLeaderboard()
        {
            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 2)
            {
                Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(
                () =>
                {
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
                    {
                        LeaderboardMenu.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"];
                        LeaderboardMenu.eventType = "score_attack";

                        LeaderboardMenu.boardName = "score_attack_" + LeaderboardMenu.eventID;
                    }

                    Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
                });
            }
            else
            {
                LeaderboardMenu.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"];
                LeaderboardMenu.eventType = "score_attack";

                LeaderboardMenu.boardName = "score_attack_" + LeaderboardMenu.eventID;
                Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
            }

        }

        /// <summary>
        /// While state is 2, the home screen is reached only through the WarningQuitScoreAttack
        /// callback; in any other state the player goes straight home.
        /// </summary>
        public void GotoHomeScreen()
        {
            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 2)
            {
                Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(
                () =>
                {
                    Singleton<NavigationManager>.Instance.GotoHomeScreen();
                });
            }
            else
            {
                Singleton<NavigationManager>.Instance.GotoHomeScreen();
            }
        }


        public void OpenRules()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupScoreAttackRules).Name);
        }

        /// <summary>
        /// The back key is ignored before Enter has finished and while the page is locked.
        /// </summary>
        override public void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            GotoHomeScreen();
        }

        /// <summary>
        /// Destroys the prefab that Enter instantiated when the contextual tutorial was shown.
        /// </summary>
        public void HideContextualTuto()
        {
            if (contextualTuto.gameObject.activeSelf)
            {

                contextualTuto.DestroyPrefab();
                contextualTuto.gameObject.SetActive(false);
            }
        }
    }
}
