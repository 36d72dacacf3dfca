/*
 * Runs the raid boss detail page. It finds the selected boss in the raid boss manager's boss list
 * using the static bossID and ownerID, then fills the page's labels, gauges and button containers
 * from that entry, the event's bonus config and the player's lives and currency. Enter calls
 * UpdateContent. Once the open animation ends, a coroutine ticks every 0.4 seconds to update the
 * flee countdown, the rising-break countdown and the life refill timer, and it reloads player data
 * and redraws the page when a life should have refilled. The attack buttons go through Fight,
 * which works out how many lives and mini diamonds an attack needs and either starts the fight at
 * once or shows a popup to confirm it. The other handlers open rewards, sharing, the battle log,
 * team selection, collecting and replay, and pass the same bossID and ownerID along.
 */
using System.Collections;
using CotcSdk;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// A Page driven by the static bossID and ownerID. bossObject keeps the boss entry found by the
    /// latest UpdateContent, and Enter, UpdateTimer and OpenGetHelp read that cached entry instead
    /// of searching the list again.
    /// </summary>
    internal class RaidBossDetails : Page
    {
        public Image    bossIcon;
        public Image    bossFull;
        public Animator levitationAnimator;

        public GameObject[] powerStars;
        public TMPro.TMP_Text minisText;

        public TMPro.TMP_Text bossName;

        public Image    mercFaction;
        public Image    mercFactionFX;
        public Animator mercStatsFactionAnim;

        public TMPro.TMP_Text HP;
        public Slider         gaugeHP;
        public TMPro.TMP_Text timer;
        public TMPro.TMP_Text lastDamage;
        public TMPro.TMP_Text points;
        public TMPro.TMP_Text numberPlayersFighting;

        public TMPro.TMP_Text comboTeam;

        public Slider           comboSlider;
        public TMPro.TMP_Text comboATKValue;

        public TMPro.TMP_Text     breakGaugeValue;
        public TMPro.TMP_Text     breakGaugeMaxValue;
        public Slider             breakGaugeSlider;
        public TMPro.TMP_Text     breakATKBonus;
        public GameObject risingBreakContainer;
        public TMPro.TMP_Text     risingBreakTimer;

        public TMPro.TMP_Text firstAttackerName;
        public TMPro.TMP_Text firstAttackerDamage;
        public TMPro.TMP_Text MVPName;
        public TMPro.TMP_Text MVPDamage;
        public TMPro.TMP_Text finisherName;
        public TMPro.TMP_Text finisherDamage;

        public GameObject attackButtonsContainer;
        public GameObject collectButtonContainer;
        public GameObject risingBreakStatus;
        public GameObject getHelpButton;
        public GameObject teamGroupContainer;

        public GameObject  comboButtonsContainer;
        public GameObject  comboValuesContainer;

        /// <summary>
        /// Three slots, one for each attack strength (basic, super, ultra). UpdateContent shows a
        /// slot, with the number of lives that attack lacks, only when the player has fewer lives
        /// than it costs.
        /// </summary>
        public GameObject[]      willUseMinis;
        public TMPro.TMP_Text[] willUseMinisText;
        /// <summary>
        /// Boss ID of the page's current boss, -1 until set. A boss_list entry is matched on both
        /// ID and firstGamerID, so this value is always used together with ownerID.
        /// </summary>
        public static int      bossID = -1;

        /// <summary>
        /// firstGamerID of the boss to show. It is also compared against the current gamer, the
        /// team owner and allies to decide whether the combo controls appear.
        /// </summary>
        public static string ownerID = string.Empty;

        public static string             scene       = "Page_RAID_BOSS_DETAILS";
        public        GameObject buttonReplay;
        public        GameObject textDefeated;

        public GameObject fullIn;
        public Text   refillLivesTime;
        /// <summary>
        /// UpdateContent walks five slots and skips null ones. Each slot needs at least two
        /// children: child 0 is shown for an empty life and child 1 for a filled one.
        /// </summary>
        public Transform[]  lifes;
        /// <summary>
        /// True while the life reload queue started by UpdateTimer is running. It stops the next
        /// 0.4 second tick from queueing the same reloads again before the callback clears it.
        /// </summary>
        private bool isUpdatingLife = false;

        public ContextualTutorial tuto;
        /// <summary>
        /// Boss entry from the last successful lookup in UpdateContent. It stays at its previous
        /// value when a lookup finds nothing.
        /// </summary>
        private  Bundle bossObject;

        public TMP_Text attackBasic;
        public TMP_Text attackSuper;
        public TMP_Text attackUltra;

        public TMP_Text comboBasic;
        public TMP_Text comboSuper;
        public TMP_Text comboUltra;

        public TMP_Text bossType;
        public GameObject tutoHand;


        /// <summary>
        /// Sets nameID to the runtime type name before base.Awake runs, then starts with levitation
        /// off and the tutorial hand hidden. Enter later turns levitation on for characters that
        /// have it.
        /// </summary>
        public override void Awake()
        {
            nameID = GetType().Name;
            base.Awake();

            levitationAnimator.enabled = false;

            if (tutoHand != null)
                tutoHand.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            // UpdateContent has to run first, because it looks up bossObject, which the levitation
            // check below reads.
            UpdateContent();

            if (bossObject == null)
                return;

            // The character is matched on merc_id against the boss entry's characterID. If no boss
            // or no character is found, the animator keeps its current state.
            CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == bossObject["characterID"].AsInt());

            if (character == null)
                return;

            // Only a merc_levitation value of exactly 1 enables the animation. Any other value
            // turns it off, so a page reused for a different boss does not keep floating.
            if (character.merc_levitation == 1)
            {
                levitationAnimator.enabled = true;
            }
            else
            {
                levitationAnimator.enabled = false;
            }
        }

        /// <summary>
        /// Redraws the whole page from the boss entry, the event bonus config and the player's user
        /// config. It is called again after a successful life reload and after a successful share,
        /// so every element it touches is set explicitly on each pass.
        /// </summary>
        public override void UpdateContent()
        {
            base.UpdateContent();
            // If the replay button is not assigned, nothing after base.UpdateContent is drawn.
            if (buttonReplay == null)
                return;
            buttonReplay.SetActive(false);
            // Both the ID and the firstGamerID must match, because the same boss ID can appear
            // once per owner in the list.
            bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().Find(Item => Item["ID"] == bossID && (Item["firstGamerID"].AsString() == ownerID));
            if (bossObject == null)
            {
                // When the boss is gone from the list, the page waits for a connection and then
                // leaves through BackTrigger. That exit is skipped if the page is not ready or is
                // locked at that moment.
                Singleton<GameManager>.Instance.WaitForConnection(() => { BackTrigger(); });
                return;
            }

            CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == bossObject["characterID"].AsInt());
            if (character == null)
            {
                Singleton<GameManager>.Instance.WaitForConnection(() => { BackTrigger(); });
                return;
            }
            // HP is a raw count, while initialHP is divided by one million. For example, an HP of
            // 2,500,000 out of an initial 5,000,000 puts the gauge at 2.5 on a maximum of 5.
            long bossHP     = bossObject["HP"].AsLong();
            double initialHP = bossObject["initialHP"].AsDouble() / 1000000d;

            // The hand is shown only the first time the page opens on a boss that is still alive.
            // The flag is written in the same step, so every later visit hides it.
            if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_5", 0) == 0 && bossHP > 0)
            {
                PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_5", 1);
                tutoHand.SetActive(true);
            }
            else
            {
                tutoHand.SetActive(false);
            }
            // D2 pads the character ID to two digits, so character 7 reads the term
            // "Mercenaries/merc_name_07". The sprite names below use D5, which gives
            // "character_icon_00007" and "character_00007".
            string bossIDTxt = bossObject["characterID"].AsInt().ToString("D2");
            bossName.text = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + bossIDTxt) + " [Lv." + bossObject["level"] + "]";

            HP.text          = bossHP.ToString("N00", Utility.GetCurrentCultureInfo()) + "/" + initialHP;
            gaugeHP.maxValue = (float) initialHP;
            gaugeHP.value    = (float) (bossHP / 1000000d);

            bossIcon.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_icon_" + bossObject["characterID"].AsInt().ToString("D5"));
            bossFull.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + bossObject["characterID"].AsInt().ToString("D5"));

            mercFaction.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_SQUARE_" + character.faction);
            // The effect image reuses the faction sprite just loaded, so the order of these two
            // lines matters.
            mercFactionFX.sprite = mercFaction.sprite;

            mercStatsFactionAnim.SetTrigger("PLAY");

            minisText.text =
                Singleton<PersistentDatasManager>.Instance.mUserConfig["mini_diamonds"].ToString();

            // The percentage is floored. A breakValue of 30 out of a breakValueMax of 120 shows
            // "25%", and the slider uses the raw values.
            breakGaugeValue.text =
                Mathf.FloorToInt(100 * (bossObject["breakValue"].AsFloat() / bossObject["breakValueMax"].AsFloat())) +
                "%";
            breakGaugeSlider.maxValue = bossObject["breakValueMax"].AsFloat();
            breakGaugeSlider.value    = bossObject["breakValue"].AsFloat();

            long risingBreakDate = bossObject["breakEndDate"].AsLong();

            // Times are in milliseconds, as the divisions by 1000 in UpdateTimer show. While the
            // rising break end is still in the future, the event's rib_atk_bonus is shown as the
            // multiplier; otherwise it is "x1".
            if (risingBreakDate > Singleton<GameManager>.Instance.mServerTime)
            {
                risingBreakStatus.SetActive(true);

                breakATKBonus.text = "x" +  Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["rib_atk_bonus"];
            }
            else
            {
                breakATKBonus.text = "x1";
            }

            // Combo is shown as a floored percentage of combo_max_value. With a maximum of 100 and
            // a combo of 60, the text reads "60%" and the slider value is 60.
            comboTeam.text       =
                Mathf.FloorToInt(100 * (bossObject["combo"].AsFloat() / Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"].AsFloat() )) + "%";
            comboSlider.maxValue = Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"];
            comboSlider.value    = bossObject["combo"].AsFloat();

            // The bonus tiers are read from the slider value. A full gauge gives
            // combo_100_atk_bonus and at least half gives combo_50_atk_bonus, so with a maximum of
            // 100, a combo of 60 shows the 50 tier and a combo of 49 shows "x1".
            if (comboSlider.value >= Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"].AsFloat())
            {
                comboATKValue.text = "x" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_100_atk_bonus"];
            }
            else if (comboSlider.value >= (Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"].AsFloat() * .5f ))
            {
                comboATKValue.text = "x" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_50_atk_bonus"];
            }
            else
            {
                comboATKValue.text = "x1";
            }

            // The last damage row is hidden while there is no positive last damage and once the
            // boss is dead.
            if (bossObject["lastDamage"].AsLong() <= 0 || bossHP <= 0)
                lastDamage.transform.parent.gameObject.SetActive(false);
            else
            {
                lastDamage.transform.parent.gameObject.SetActive(true);
                lastDamage.text = bossObject["lastDamage"].AsLong().ToString("N00",Utility.GetCurrentCultureInfo());
            }

            // The number of players fighting is simply the length of the leaderboard array.
            numberPlayersFighting.text = bossObject["leaderboard"].AsArray().Count.ToString("N00",Utility.GetCurrentCultureInfo());
            points.text                = bossObject["points"].AsLong().ToString("N00",Utility.GetCurrentCultureInfo());

            // UpdateTimer counts down to this value. It is refreshed on every redraw, so a
            // reloaded boss entry moves the countdown too.
            fleeTimeEnd = bossObject["fleeTimeEnd"];
            // Asking for help is offered only to the player who owns the boss, and only for a
            // private boss that is not a revenge boss and still has HP.
            if (bossObject["firstGamerID"].AsString() == Singleton<CotCManager>.Instance.Gamer.GamerId && bossObject["shareType"].AsString() == "private" && bossObject["bossType"].AsString() != "revenge" && bossHP > 0)
            {
                getHelpButton.SetActive(true);
            }
            else
            {
                getHelpButton.SetActive(false);
            }

            // The team group is hidden for revenge bosses and private bosses.
            if (bossObject["bossType"].AsString() == "revenge" || bossObject["shareType"].AsString() == "private")
            {
                 teamGroupContainer.SetActive(false);
            }
            else
            {
                teamGroupContainer.SetActive(true);
            }

            // This second check repeats the rising break test, adds the alive condition and also
            // covers the hide case. It therefore overrides the activation made a few lines above
            // for a defeated boss.
            if (bossHP > 0 && bossObject["breakEndDate"].AsLong() > Singleton<GameManager>.Instance.mServerTime)
            {
                risingBreakStatus.SetActive(true);
            }
            else
            {
                risingBreakStatus.SetActive(false);
            }

            // On a defeated boss, attacks and combos are removed, the replay button and defeated
            // text appear, and the collect button stays visible only until the entry's collected
            // flag is set.
            if (bossHP <= 0)
            {
                collectButtonContainer.SetActive(!bossObject["collected"].AsBool());
                attackButtonsContainer.SetActive(false);

                comboButtonsContainer.SetActive(false);
                comboValuesContainer.SetActive(false);

                buttonReplay.SetActive(true);
                textDefeated.SetActive(true);
                risingBreakContainer.SetActive(false);


            }
            else
            {
                textDefeated.SetActive(false);
                collectButtonContainer.SetActive(false);
                attackButtonsContainer.SetActive(true);
                risingBreakContainer.SetActive(true);

                // Combo controls appear for the boss owner's page when the viewer is that owner or
                // the team owner. Otherwise they appear only if ownerID matches an ally's
                // withGamerId, and the first match ends the loop.
                if (ownerID == Singleton<CotCManager>.Instance.Gamer.GamerId ||
                    ownerID == (Bundle) Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"])
                {
                    comboButtonsContainer.SetActive(true);
                    comboValuesContainer.SetActive(true);
                }
                else
                {
                    comboButtonsContainer.SetActive(false);
                    comboValuesContainer.SetActive(false);

                    for (int iAlly = 0; iAlly < Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().Count; ++iAlly)
                    {
                        if (ownerID == Singleton<RaidBossManager>.Instance.mRaidBossAllies[iAlly]["withGamerId"])
                        {
                            comboValuesContainer.SetActive(true);
                            comboButtonsContainer.SetActive(true);
                            break;
                        }
                    }
                }

                // Each strength costs 1, 3 or 5 lives, matching Fight. For example, with 2 lives
                // the basic slot stays hidden, the super slot shows "1" and the ultra slot shows
                // "3"; with 0 lives the basic slot shows "1".
                int life = 1;
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life < life)
                {
                    willUseMinis[0].SetActive(true);
                    willUseMinisText[0].text = "1";
                }
                else
                {
                    willUseMinis[0].SetActive(false);
                }

                life = 3;
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life < life)
                {
                    willUseMinis[1].SetActive(true);
                    willUseMinisText[1].text = "" + (life - Singleton<PersistentDatasManager>.Instance.mUserConfig.life);
                }
                else
                {
                    willUseMinis[1].SetActive(false);
                }

                life = 5;
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life < life)
                {
                    willUseMinis[2].SetActive(true);
                    willUseMinisText[2].text = "" + (life - Singleton<PersistentDatasManager>.Instance.mUserConfig.life);
                }
                else
                {
                    willUseMinis[2].SetActive(false);
                }
            }

            // The leaderboard fields start as "-" and keep it when no leaderboard row matches,
            // including when the leaderboard is empty.
            firstAttackerName.text = '-'.ToString();
            firstAttackerDamage.text = '-'.ToString();
            MVPName.text = '-'.ToString();
            MVPDamage.text = '-'.ToString();

            finisherName.text = '-'.ToString();
            finisherDamage.text = '-'.ToString();
            // One pass fills three rows. The first attacker's row is matched on firstGamerID, the
            // MVP is whoever sits at index 0, and the finisher's row is matched on
            // finisherGamerID.
            for (int i = 0; i < bossObject["leaderboard"].AsArray().Count; ++i)
            {
                if (bossObject["leaderboard"][i]["gamerID"].AsString() == bossObject["firstGamerID"].AsString())
                {
                    long damage = bossObject["firstDamage"].AsLong();
                    firstAttackerName.text = bossObject["leaderboard"][i]["displayName"].AsString();
                    // The name is still filled when firstDamage is zero or less; only the damage
                    // stays "-".
                    if(damage>0)
                        firstAttackerDamage.text = damage.ToString("N00", Utility.GetCurrentCultureInfo());
                    else
                        firstAttackerDamage.text = '-'.ToString();
                }

                // Index 0 is taken as the MVP, so the order in which the leaderboard is stored
                // decides who is shown here.
                if (i == 0)
                {
                    MVPName.text   = bossObject["leaderboard"][i]["displayName"].AsString();
                    MVPDamage.text = bossObject["leaderboard"][i]["damage"].AsLong().ToString("N00",Utility.GetCurrentCultureInfo());
                }

                if (bossObject["leaderboard"][i]["gamerID"].AsString() == bossObject["finisherGamerID"].AsString())
                {
                    finisherName.text   =  bossObject["leaderboard"][i]["displayName"];
                    // The finisher's damage comes from the boss entry's lastDamage, not from the
                    // leaderboard row.
                    finisherDamage.text = bossObject["lastDamage"].AsLong().ToString("N00",Utility.GetCurrentCultureInfo());
                }
            }

            // Combo gains are shown with "+" and attack multipliers with "x", each taken as-is
            // from the event's bonus_config for strengths 1 to 3.
            comboBasic.text = "+" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_strength_1"];
            comboSuper.text = "+" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_strength_2"];
            comboUltra.text = "+" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_strength_3"];

            attackBasic.text = "x" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["strength_atk_bonus_1"];
            attackSuper.text = "x" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["strength_atk_bonus_2"];
            attackUltra.text = "x" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["strength_atk_bonus_3"];

            // Boss types other than super, extreme and revenge, including a missing type, fall
            // back to the normal label.
            if (bossObject["bossType"] == "super")
            {
                bossType.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RB_BOSS_TYPE_S");
            }
            else if (bossObject["bossType"] == "extreme")
            {
                bossType.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RB_BOSS_TYPE_E");
            }
            else if (bossObject["bossType"] == "revenge")
            {
                bossType.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RB_BOSS_TYPE_R");
            }
            else
            {
                bossType.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RB_BOSS_TYPE_N");
            }

            // The number of slots shown follows max_life, and the number filled follows life. With
            // 3 lives out of 5, slots 0 to 2 show child 1 and slots 3 and 4 show child 0.
            for (int i = 0; i < 5; ++i)
            {
                if (lifes[i] == null)
                    continue;
                if (i < Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
                {
                    lifes[i].gameObject.SetActive(true);
                }
                else
                {
                    lifes[i].gameObject.SetActive(false);
                }

                if (i < Singleton<PersistentDatasManager>.Instance.mUserConfig.life)
                {
                    lifes[i].GetChild(0).gameObject.SetActive(false);
                    lifes[i].GetChild(1).gameObject.SetActive(true);
                }
                else
                {
                    lifes[i].GetChild(0).gameObject.SetActive(true);
                    lifes[i].GetChild(1).gameObject.SetActive(false);
                }
            }

            // At full lives the refill countdown and its label are hidden. UpdateTimer shows them
            // again as soon as life drops below max_life.
            if ((int) Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] ==
                (int) Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
            {
                refillLivesTime.gameObject.SetActive(false);
                fullIn.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The timer coroutine starts only after the open animation ends, not in Enter.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();

            StartCoroutine(UpdateTimer());
        }

        /// <summary>
        /// End of the flee time in milliseconds, copied from the boss entry by UpdateContent and
        /// read on each timer tick.
        /// </summary>
        private long fleeTimeEnd;
        /// <summary>
        /// Loops while the page is ready, waking every 0.4 seconds. The loop ends on its own when
        /// it sets isReady to false, either after the boss flees or after a failed life reload.
        /// </summary>
        public IEnumerator UpdateTimer()
        {
            if (!isReady)
                yield break;

            float         timeStep    = .4f;
            // A single WaitForSeconds object is created and reused for every tick.
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
            
            while (isReady)
            {
                // While the page is locked, the loop waits one extra frame and then still runs the
                // tick after the normal delay.
                if (isLocked())
                    yield return null;

                yield return waitForSecs;

                // For example, 150,400 ms left floors to 150 seconds, which is 2.5 minutes, so the
                // timer reads "02:30".
                long timeLeft = fleeTimeEnd - Singleton<GameManager>.Instance.mServerTime;
                if (timeLeft > 0)
                {
                    int         secTimeDiff        = Mathf.FloorToInt(timeLeft / 1000f);
                    float        minuteRealValue    = secTimeDiff / (float) 60;
                    int         minute             = (int) Mathf.Floor(minuteRealValue);
                    int         sec                = (int) ((minuteRealValue - minute) * 60);
                    timer.text = string.Format("{0:00}:{1:00}", minute, sec);
                    // The green channel doubles as a flag: red has a green value of 0 and white
                    // has 1. So the colour is assigned only when it crosses the five minute mark,
                    // not on every tick.
                    if (minute < 5)
                    {
                        if (timer.color.g != 0)
                        {
                            timer.color = new Color(1, 0, 0);
                        }
                    }

                    if (minute >= 5)
                    {
                        if (timer.color.g == 0)
                        {
                            timer.color = new Color(1, 1, 1);
                        }
                    }
                }
                else
                {
                    // Once the flee time has passed, the popup shows only a close button, and
                    // closing it hides the popup and opens the raid boss list.
                    PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popupScript.title.text                          = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Title");
                    popupScript.content.text                        = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Definitively_Fled");
                    popupScript.buttonRight.gameObject.SetActive(false);
                    popupScript.buttonLeft.gameObject.SetActive(false);
                    popupScript.closeButton.gameObject.SetActive(true);

                    popupScript.SetCallbackClose(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
                    popupScript.AddCallbackClose(() =>
                                                 {
                                                     Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
                                                 });

                    Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                    // Clearing isReady stops this loop and makes BackTrigger ignore later presses.
                    isReady = false;
                    yield break;

                }

                // This mirrors the rising break test in UpdateContent. It toggles the status only
                // when its state changes and counts down to breakEndDate in the same mm:ss form.
                if (bossObject != null && bossObject["breakEndDate"].AsLong() > Singleton<GameManager>.Instance.mServerTime)
                {
                    if (!risingBreakStatus.activeSelf)
                    {
                        risingBreakStatus.SetActive(true);
                    }
                    int secTimeDiff        = Mathf.FloorToInt((bossObject["breakEndDate"].AsLong() - Singleton<GameManager>.Instance.mServerTime) / 1000f);
                    float        minuteRealValue    = secTimeDiff / (float) 60;
                    int         minute             = (int) Mathf.Floor(minuteRealValue);
                    int         sec                = (int) ((minuteRealValue - minute) * 60);
                    risingBreakTimer.text = string.Format("{0:00}:{1:00}", minute, sec);
                }
                else if(risingBreakStatus.activeSelf)
                    risingBreakStatus.SetActive(false);

                // The refill countdown runs only while life is below max_life.
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig != null && (int) Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] !=
                    (int) Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
                {
                    if (!refillLivesTime.gameObject.activeSelf)
                    {
                        refillLivesTime.gameObject.SetActive(true);
                        fullIn.SetActive(true);
                    }

                    // Time left equals the missing lives times mTimeForBattlePoint minutes, minus
                    // the seconds since the last life was lost. For example, with 3 of 5 lives, 10
                    // minutes per point and 300 seconds elapsed, 1200 - 300 = 900 seconds gives
                    // "15:00".
                    long  startTime          = Singleton<GameManager>.Instance.mServerTime;
                    long  lastLifeLostTime   = Singleton<CastleBattleManager>.Instance.mLostLifeTimer;
                    long  diffLifeLostTime   = startTime - lastLifeLostTime;
                    var nbLifeLost         = (int) Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"] - (int) Singleton<PersistentDatasManager>.Instance.mUserConfig["life"];
                    int  secOfDeduction      = nbLifeLost * Singleton<GameManager>.Instance.mTimeForBattlePoint * 60;

                    int  secTimeDiff         = Mathf.FloorToInt(diffLifeLostTime / 1000f);
                    secOfDeduction -= secTimeDiff;


                    float hourRealValue = secOfDeduction / (float) 60 / 60;
                    int   hour          = Mathf.FloorToInt(hourRealValue);
                    float minuteValue   = (hourRealValue - hour) * 60;
                    int   minutes       = (int) Mathf.Floor(minuteValue);
                    secOfDeduction = (int) ((minuteValue - minutes) * 60);

                    refillLivesTime.text =
                        minutes.ToString("D2") + ":" + secOfDeduction.ToString("D2");


                    // Once a full refill period has passed since the last lost life, three loaders
                    // are queued in order: check the life, reload the user config, then reload the
                    // life timer. The loaders are not queued while a reload is already running,
                    // while the page is locked or while it is not ready.
                    if (diffLifeLostTime >= Singleton<GameManager>.Instance.mTimeForBattlePoint * 60 *
                        1000 && isUpdatingLife == false && !isLocked() && isReady)
                    {
                        isUpdatingLife = true;
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(
                            Singleton<CastleBattleManager>.Instance.CheckPlayerLife);

                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(
                            Singleton<PersistentDatasManager>.Instance.loadUserConfig);

                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(
                            Singleton<CastleBattleManager>.Instance.LoadCastleBattleLifeTimer);


                        Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(
                            success =>
                            {
                                // The flag is cleared before redrawing or leaving, so later ticks
                                // can queue a reload again.
                                isUpdatingLife = false;
                                if (success == true)
                                {
                                    UpdateContent();
                                }
                                else
                                {
                                    // BackTrigger runs before isReady is cleared, because it does
                                    // nothing once the page is not ready.
                                    BackTrigger();
                                    isReady = false;
                                }
                            });
                    }
                }
            }
        }

        private void AfterRefreshBossList(bool isSuccess)
        {
        }

        /// <summary>
        /// The three attack buttons pass strengths 0, 1 and 2, which Fight turns into costs of 1, 3
        /// and 5 lives.
        /// </summary>
        public void AttackBasic()
        {
            Fight(0);
        }

        public void AttackSuper()
        {
            Fight(1);
        }

        public void AttackUltra()
        {
            Fight(2);
        }

        /// <summary>
        /// Checks that the boss is still listed and has not fled, then turns the strength into a
        /// life cost. The part the player's lives cannot cover becomes a mini diamond cost. A zero
        /// shortfall starts the fight directly; otherwise a popup offers diamonds, buying diamonds,
        /// or spending minis.
        /// </summary>
        private void Fight(int attackStrength)
        {
            // The boss is looked up again by ID and owner rather than through bossObject, so a
            // list reloaded after the page opened is used.
            int bossIndex =
                Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().FindIndex(Item =>
                    Item["ID"] == bossID &&
                    Item["firstGamerID"].AsString() == ownerID);
            // If the boss has left the list, the raid boss event is reloaded and the list menu is
            // shown, whatever the result.
            if (bossIndex < 0)
            {
                Singleton<RaidBossManager>.Instance.LoadRaidBossEvent(true, isSuccess =>
                                                                            {
                                                                                Singleton<MenuManager>.Instance
                                                                                                      .ShowMenu(typeof(RaidBossList)
                                                                                                              .Name);
                                                                            });
                return;
            }

            Bundle bossData = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex];
            if (bossData == null)
            {
                Singleton<RaidBossManager>.Instance.LoadRaidBossEvent(true,
                                                                      isSuccess => { Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name); });
            }

            // Fleeing is checked against the fresh entry's fleeTimeEnd before any cost popup.
            long fleeTimeDiff = bossData["fleeTimeEnd"] - Singleton<GameManager>.Instance.mServerTime;
            if (fleeTimeDiff <= 0)
            {
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text                          = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Title");
                popupScript.content.text                        = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Definitively_Fled");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(false);
                popupScript.SetCallbackClose(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
                popupScript.AddCallbackClose(() =>
                {
                    Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
                });

                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return;
            }

            // Strengths 0, 1 and 2 map to 1, 3 and 5 lives. Any other strength keeps strength + 1.
            int attackCost = attackStrength + 1;
            int life       = attackCost;

            if (attackStrength == 0)
            {
                life = 1;
            }
            else if (attackStrength == 1)
            {
                life = 3;
            }
            else if (attackStrength == 2)
            {
                life = 5;
            }

            attackCost = life;
            int diamonds = 0;

            // Lives the player lacks are covered by minis. For example, with 2 lives an ultra
            // attack needs 5, so all 2 lives are used and attackCost becomes 3. With 5 or more
            // lives, attackCost is 0.
            if(Singleton<PersistentDatasManager>.Instance.mUserConfig.life < life)
            {
                life = Singleton<PersistentDatasManager>.Instance.mUserConfig.life;
                attackCost -= life;
            }
            else
            {
                attackCost = 0;
            }

            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds < attackCost && Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds > 0)
            {
                diamonds = 1;
            }

            // A positive attackCost means the attack cannot be paid with lives alone, so every
            // path in this branch goes through a popup first.
            if (attackCost > 0)
            {
                // When minis do not cover the cost but diamonds are available, 5 is taken off the
                // cost and its negation fills XX. A cost of 3 becomes -2, so the text shows "2".
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds < attackCost && Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds > 0)
                {
                    diamonds = 1;
                    attackCost -= 5;
                    
                    PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popupScript.title.text = "";
                    popupScript.content.text = I2.Loc.LocalizationManager
                                                         .GetTermTranslation("PopUps/RaidBoss_Need_Diamonds")
                                                         .Replace("XX", "" + (-1 * attackCost));
                    // Earlier listeners are cleared from the right button, so one click starts
                    // only this fight.
                    popupScript.buttonRight.onClick.RemoveAllListeners();
                    popupScript.buttonRight.onClick.AddListener(() =>
                                                             {
                                                                 Singleton<RaidBossManager>.Instance.StartFight(bossID,
                                                                     ownerID, attackStrength);
                                                             });
                    popupScript.SetCallbackLeft(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));

                    popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
                    popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");
                    popupScript.buttonRight.gameObject.SetActive(true);
                    popupScript.buttonLeft.gameObject.SetActive(true);
                    Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                }
                else if (Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds < attackCost && Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds == 0)
                {
                    // With too few minis and no diamonds, the right button opens the diamond shop
                    // instead of starting a fight.
                    PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popupScript.title.text = I2.Loc.LocalizationManager
                                                 .GetTermTranslation("PopUps/Diamond_Not_Enough_Title");
                    popupScript.content.text =
                        I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Body");

                    popupScript.buttonRight.onClick.RemoveAllListeners();
                    popupScript.buttonRight.onClick.AddListener(() =>
                                                                {
                                                                    Singleton<MenuManager>.Instance
                                                                                          .ShowPopup(typeof(BuyDiamonds)
                                                                                                  .Name);
                                                                });
                    popupScript.SetCallbackLeft(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));


                    popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
                    popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");
                    popupScript.buttonRight.gameObject.SetActive(true);
                    popupScript.buttonLeft.gameObject.SetActive(true);

                    Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                }
                else
                {
                    // Minis cover the cost, so the popup shows the mini cost and the right button
                    // starts the fight.
                    PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popupScript.title.text = "";
                    popupScript.content.text = I2.Loc.LocalizationManager
                                                         .GetTermTranslation("PopUps/RaidBoss_Need_Minis")
                                               .Replace("XX", "" + attackCost);

                    popupScript.buttonRight.onClick.RemoveAllListeners();
                    popupScript.buttonRight.onClick.AddListener(() => { Singleton<RaidBossManager>.Instance.StartFight(bossID, ownerID, attackStrength); });

                    // Refilling lives is offered only when lives are not full. At full lives the
                    // left button is disabled and no left callback is set here.
                    if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life ==
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
                    {
                        popupScript.buttonLeft.interactable = false;
                    }
                    else
                    {
                        popupScript.buttonLeft.interactable = true;
                        popupScript.SetCallbackLeft(() =>
                                                    {
                                                        Singleton<MenuManager>.Instance
                                                                              .HidePopup(popupScript, false,() => { Singleton<CastleBattleManager>.Instance.BuyLife(true, null); });
                                                        Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "BUY", "LIFE", 1);
                                                    });
                    }

                    popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_REFILL_BP");
                    popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");
                    popupScript.buttonRight.gameObject.SetActive(true);
                    popupScript.buttonLeft.gameObject.SetActive(true);

                    Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                }
            }
            else
            {
                Singleton<RaidBossManager>.Instance.StartFight(bossID, ownerID, attackStrength);
            }
        }

        /// <summary>
        /// Hands bossID and ownerID to the loot popup through its static fields before showing it.
        /// Without a loaded raid boss event, it goes to the home screen instead.
        /// </summary>
        public void OpenRewards()
        {
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
            {
                PopupRaidBossLoot.bossID   = bossID;
                PopupRaidBossLoot.ownerID = ownerID;
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupRaidBossLoot).Name);
            }
            else
            {
                Singleton<NavigationManager>.Instance.GotoHomeScreen();
            }
        }

        /// <summary>
        /// Sharing is refused with an error popup if the viewer does not own the boss or the boss
        /// has no fights yet. Otherwise the left button shares to everyone ("all") and the right
        /// button shares to the team, and each first hides the popup.
        /// </summary>
        public void OpenGetHelp()
        {
            PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
            // This check reads the cached bossObject, so UpdateContent must have found a boss
            // before this handler runs.
            if (bossObject["firstGamerID"].AsString() != Singleton<CotCManager>.Instance.Gamer.GamerId)
            {
                popupScript.title.text   = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Title");
                popupScript.content.text =
                    I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_ErrorOwner");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(false);
                popupScript.SetCallbackClose(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return;
            }

            if (bossObject["nbFights"] == 0)
            {
                popupScript.title.text   = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Title");
                popupScript.content.text =
                    I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_ErrorFightOnce");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(false);
                popupScript.SetCallbackClose(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return;
            }

            popupScript.title.text   = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Title");
            popupScript.content.text =
                I2.Loc.LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Share_Body");

            // A boss already shared with the team loses the team button, leaving only the share to
            // everyone.
            if (bossObject["shareType"] == "team")
            {
                popupScript.buttonRight.gameObject.SetActive(false);
            }
            else
            {
                popupScript.buttonRight.gameObject.SetActive(true);
            }

            popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_TO_TEAM");

            popupScript.buttonLeft.gameObject.SetActive(true);
            popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_TO_WORLD");

            // SetCallback replaces the handler and AddCallback appends one, so each button first
            // hides the popup and then asks the manager to share.
            popupScript.SetCallbackLeft(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
            popupScript.AddCallbackLeft(() =>
                                        {
                                            Singleton<RaidBossManager>.Instance.ShareBoss(bossID,
                                                                                          ownerID, "all",
                                                                                          OnShareBoss);
                                        });
            
            
            
            popupScript.SetCallbackRight(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
            popupScript.AddCallbackRight(() =>
                                         {
                                             Singleton<RaidBossManager>.Instance.ShareBoss(bossID,
                                                                                           ownerID,
                                                                                           "team",
                                                                                           OnShareBoss);
                                         });
            
            
            
            popupScript.SetCallbackClose(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));

            Singleton<MenuManager>.Instance.ShowPopup(popupScript);
        }

        /// <summary>
        /// A successful share redraws the page so the help button and team group reflect the new
        /// shareType. A failure leaves the page as it is.
        /// </summary>
        private void OnShareBoss(bool isSuccess)
        {
            if (isSuccess)
            {
                UpdateContent();
            }
        }

        /// <summary>
        /// Asks the manager to refresh the stored boss entry. This method does not redraw the page
        /// itself.
        /// </summary>
        public void RefreshHelpStatus()
        {
            Singleton<RaidBossManager>.Instance.UpdateBossObject(bossID, ownerID);
        }

        /// <summary>
        /// Passes the same boss identity to the battle log page through its static fields before
        /// opening it.
        /// </summary>
        public void OpenBattleLog()
        {
            RaidBossBattleLog.bossID = bossID;
            RaidBossBattleLog.ownerID   = ownerID;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossBattleLog).Name);
        }

        public void SelectTeam()
        {
            Singleton<MenuManager>.Instance.ShowMenu(typeof(CharactersListRaidBossSelect).Name);
        }

        /// <summary>
        /// Collects the bonus for this boss and owner. OnCollect hides the collect button whether
        /// or not the call succeeded.
        /// </summary>
        public void Collect()
        {
            Singleton<RaidBossManager>.Instance.CollectBonus(bossID, ownerID, OnCollect);
        }

        private void OnCollect(bool isSucess)
        {
            collectButtonContainer.SetActive(false);
        }

        /// <summary>
        /// Loads the fight scene and, once it has loaded, fetches the fight menu and asks it to
        /// show the raid boss fight.
        /// </summary>
        public void Replay()
        {
            StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(RaidBossFight.scene, () =>
            {
                RaidBossFight script = (RaidBossFight)Singleton<MenuManager>.Instance.GetMenu(typeof(RaidBossFight).Name);
                script.ShowRaidBossFight();
            }));
            
        }

        /// <summary>
        /// Back presses are ignored while the page is not ready or is locked; otherwise they return
        /// to the raid boss list.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
            {
                return;
            }

            Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
        }
    }
}
