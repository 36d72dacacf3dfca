/*
 * Shows the current score attack event and routes the player into it. Enter records that the event
 * was viewed and requests the player's rank, which a callback fills in later. It also computes the
 * countdown and finds the featured mercenary and weapon, then fills their portraits, stats,
 * skills, stars and passive skills. Once the open animation ends, UpdateTimer advances the
 * countdown from the end date and clock that Enter stored, so Enter must run first. Button
 * handlers open the leaderboard or reward list, or start or resume a run depending on player level
 * and the saved run state.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;

namespace BraneBex
{
	public class PopupScoreAttackEvent : Popup
	{
		public static string scene = "Popup_SCORE_ATTACK_EVENT";

		public Text textRemainingTime;
		public Text textTotalPoints;
		public Text textRank;

		public Image faction1;
		public Image job;

		public Image fullCharacterTop;
		public Image fullWeaponTop;

		public Text textCharacterName;
		public Text textWeaponName;

		public Text textCharacterATK;
		public Text textCharacterHP;
		public Text textCharacterSPD;

		public Text textWeaponATK;
		public Text textWeaponHP;

		public Transform stars;

		public Text textSkill1Title;
		public Text textSkill1Desc;
		public Text textSkill2Title;
		public Text textSkill2Desc;
		public Animator levitationAnimator;

		public GameObject[] passiveSkills;
		public Text[] passiveSkillsText;

		/// <summary>
		/// Countdown state shared by Enter and UpdateTimer: the event end, a locally advanced
		/// "now", and their difference.
		/// </summary>
		private DateTime cb_end_date;
		private DateTime current;
		private TimeSpan tDelta;

		public  GameObject mercWeaponContainer;
		/// <summary>
		/// Clears the portraits and shows "-" for rank and points, so nothing stale appears before
		/// Enter and the leaderboard callback fill them.
		/// </summary>
		public override void Awake()
		{
			nameID = this.GetType().Name;
			base.Awake();
			fullCharacterTop.sprite = null;
			fullWeaponTop.sprite = null;
			levitationAnimator.enabled = false;
			textRank.text ="-";
			textTotalPoints.text ="-";
		}

		/// <summary>
		/// Drops the portrait sprite references when the popup leaves, so the next Enter starts
		/// from empty images.
		/// </summary>
		public override void Leave()
		{
			base.Leave();
			fullCharacterTop.sprite = null;
			fullWeaponTop.sprite = null;
		}

		public override void Enter()
		{
			base.Enter();

			// When the event id differs from the last one viewed, the new id is stored and the
			// participation reward flag is reset to 0 before saving.
			if (Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_Viewed_ID"].AsInt() != Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"].AsInt())
			{
				Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_Viewed_ID"] = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"];
				Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_ParticipationReward"] = 0;
				Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
			}

			//Leaderboard
			LeaderboardMenu.GetLeaderboardInfos((int)Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"], "score_attack", delegate ()
			{
				 // Runs asynchronously after the leaderboard request, so rank and points keep
				 // Awake's "-" until it returns. A score of 0 replaces the rank with "-", because
				 // an unscored player's rank is not shown.
				 textRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
				 textTotalPoints.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());

				if (LeaderboardMenu.currentScore == 0 )
				{
					textRank.text = "-";
				}

			});
            // The end date is a Unix time converted to DateTime and compared with UtcNow. Days,
            // hours, minutes and seconds come from the TimeSpan components, not from its totals.
            cb_end_date = Utility.FromUnixTime((long)Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["sa_end_date"]);
            current = DateTime.UtcNow;
			tDelta = cb_end_date - current;
			textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);

			int mercID = -1;
			int weaponID = -1;

			// Scans tiers 1 to 7 in order. Each id keeps the first value that is not -1, so a
			// later tier never overrides an earlier one.
			for (int i = 1; i < 8; ++i)
			{
				if (mercID == -1)
				mercID =Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["merc_id_tier" + i];

				if (weaponID == -1)
				weaponID =Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["weapon_id_tier" + i];
			}

			// The whole mercenary and weapon block is hidden only when neither id was found. With
			// one of them found, the other's own panel is hidden below.
			if (mercID == -1 && weaponID == -1)
			{
				mercWeaponContainer.SetActive(false);
			}
			else
			{
				mercWeaponContainer.SetActive(true);
			}

			// With no character the portrait object is deactivated, and Enter reactivates it
			// when a character is found.
			CharacterManager.Character character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercID);
			if (character != null)
			{
				fullCharacterTop.gameObject.SetActive(true);
				// Sprite keys pad the id to five digits (merc 12 gives "character_00012"), while
				// localisation terms pad to two ("merc_name_12").
				fullCharacterTop.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + character.merc_id.ToString("D5"));

				textCharacterName.text = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));
				CotcSdk.Bundle fullStats = Singleton<CharacterManager>.Instance.GetMaxStats(character.merc_id);
				textCharacterATK.text = fullStats["ATK"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
				textCharacterHP.text = fullStats ["HP"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
				textCharacterSPD.text = character.merc_base_spd.ToString();
				faction1.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + character.faction);
				job.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + character.class_id);

				//skill
				if (character.merc_skill_id1 > 0)
				{
					textSkill1Title.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id1);
					textSkill1Desc.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id1.ToString("D3"));
					textSkill1Desc.text = textSkill1Desc.text.Replace("xX", I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
				}
				else
				{
					textSkill1Desc.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
					textSkill1Title.text = "-";
				}

				if (character.merc_skill_id2 > 0 )
				{
					textSkill2Title.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id2);
					textSkill2Desc.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id2.ToString("D3"));
					textSkill2Desc.text = textSkill2Desc.text.Replace("xX", I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
				}
				else
				{
					textSkill2Desc.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
					textSkill2Title.text = "-";
				}

				//Rarety
				int childs = stars.childCount;
				for (int i = 0; i < childs; ++i)
				{
					if (i < character.merc_power)
					{
						stars.GetChild(i).gameObject.SetActive(true);
					}
					else
					{
						stars.GetChild(i).gameObject.SetActive(false);
					}
				}
				//Levitation
				if (character.merc_levitation == 1)
				{
					levitationAnimator.enabled = true;
				}
				else
				{
					levitationAnimator.enabled = false;
				}
			}
			else
			{
				fullCharacterTop.gameObject.SetActive(false);
			}

			// The weapon is matched by id in the loaded weapon list. If no weapon has that id,
			// including -1, the weapon portrait is hidden.
			WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find((WeaponsManager.Weapon Item) => Item.weapon_id == weaponID);

			// All four passive slots are reset first, so slots shown for an earlier event do not
			// stay visible.
			for (int i = 0; i < 4; ++i)
			{
				passiveSkills[i].SetActive(false);
				passiveSkillsText[i].gameObject.SetActive(false);
			}

			if (weapon != null)
			{
				fullWeaponTop.gameObject.SetActive(true);
				fullWeaponTop.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + weaponID.ToString("D5"));
				textWeaponName.text = I2.Loc.LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"));
				textWeaponATK.text = Mathf.FloorToInt(weapon.w_max_atk).ToString("N00", Utility.GetCurrentCultureInfo());
				textWeaponHP.text = Mathf.FloorToInt(weapon.w_max_hp).ToString("N00", Utility.GetCurrentCultureInfo());

				CotcSdk.Bundle pSkill = CotcSdk.Bundle.Empty;

				// Each non-zero passive id is looked up in the passive skill table, and its family
				// picks a slot: 1 goes to slot 0, 2 or 3 to slot 1, 4 to slot 2, and 5 to 8 to
				// slot 3. Other families show nothing. A later skill of the same slot overwrites
				// the text of an earlier one.
				for (int i = 0; i < weapon.pskill_id.Count; ++i)
				{
					if (weapon.pskill_id[i] != 0)
					{
						pSkill = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find((CotcSdk.Bundle Item) => Item["pskill_id"] == weapon.pskill_id[i]);
						if (pSkill["pskill_family"] == 1)
						{
							passiveSkills[0].SetActive(true);
							passiveSkillsText[0].gameObject.SetActive(true);
							passiveSkillsText[0].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
						}
						else if (pSkill["pskill_family"] == 2 || pSkill["pskill_family"] == 3)
						{
							passiveSkills[1].gameObject.SetActive(true);
							passiveSkillsText[1].gameObject.SetActive(true);
							passiveSkillsText[1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
						}
						else if (pSkill["pskill_family"] == 4)
						{
							passiveSkills[2].gameObject.SetActive(true);
							passiveSkillsText[2].gameObject.SetActive(true);
							passiveSkillsText[2].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
						}
						else if (pSkill["pskill_family"] == 5 || pSkill["pskill_family"] == 6 || pSkill["pskill_family"] == 7 || pSkill["pskill_family"] == 8)
						{
							passiveSkills[3].gameObject.SetActive(true);
							passiveSkillsText[3].gameObject.SetActive(true);
							passiveSkillsText[3].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
						}
					}
				}
			}
			else
			{
				fullWeaponTop.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// The countdown coroutine starts before the base handler runs.
		/// </summary>
		public override void AnimationOpenEnded()
		{
			StartCoroutine(UpdateTimer());
			base.AnimationOpenEnded();
		}

		/// <summary>
		/// Returns at once if isReady is already set, so a second start does not run a second loop.
		/// The loop continues for as long as isReady stays true.
		/// </summary>
		public IEnumerator UpdateTimer()
		{
			if (isReady)
			{
				yield break;
			}
			isReady = true;
			float timeStep = 0.4f;
			WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
			while (isReady)
			{
				yield return waitForSecs;
                // Time is advanced by adding the step to the stored clock rather than rereading
                // it. The label is rewritten only when the seconds component changes, which
                // happens about every two or three 0.4 s ticks.
                current = current.AddSeconds(timeStep);
                int oldSecond = tDelta.Seconds;
				tDelta = cb_end_date - current;

				if (tDelta.Seconds != oldSecond)
				{
					textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
				}
			}
		}

		/// <summary>
		/// The static fields are set before ShowMenu so the leaderboard menu reads this event. For
		/// example, score_id 7 gives the board name "score_attack_7".
		/// </summary>
		public void GotoLeaderboard()
		{			
			Singleton<MenuManager>.Instance.HidePopup(null, false);
			LeaderboardMenu.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"];
			LeaderboardMenu.eventType = "score_attack";
			LeaderboardMenu.boardName = "score_attack_" + LeaderboardMenu.eventID;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);		
		}

		/// <summary>
		/// Hands the event id and type to the reward list through its static fields before opening
		/// it.
		/// </summary>
		public void GotoRewardList()
		{	
			Singleton<MenuManager>.Instance.HidePopup(null, false);
			CastleBattleRewardsList.eventID = (int)Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"];
			CastleBattleRewardsList.eventType = "score_attack";	
            Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
		}

		public void WantToStart()
		{
			// Players below the event's level get an information modal with both choice buttons
			// hidden and only the close button shown. "XX" in the body text is replaced by the
			// required level.
			if( Singleton<PersistentDatasManager>.Instance.mUserConfig.level < ( Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["level"].AsInt() ) )
			{
				PopupGeneral modale = ((BraneBex.PopupGeneral)Singleton<BraneBex.MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
				modale.SetInfos(I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Level_Title"), I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Min_Level_Body").Replace("XX", Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["level"]), "YES", "NO" );
				modale.buttonRight.gameObject.SetActive(false);
				modale.buttonLeft.gameObject.SetActive(false);
				modale.closeButton.gameObject.SetActive(true);
				Singleton<MenuManager>.Instance.ShowPopup(modale, true);
			}
			else
			{
				LitJson.JsonData _cost = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "score_attack");
				int cost = (int)_cost["Gold"];

                if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null)
                {
                    // A fixed margin of 600000 is added to the event end and compared with server
                    // time. Once that margin has passed, the saved run state is forced to 0, which
                    // leads to team selection below.
                    long warEnd = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["sa_end_date"].AsLong() + 600000;

                    if (warEnd <= Singleton<GameManager>.Instance.mServerTime)
                    {
                        Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] = 0;
                    }

                    // A saved run from a different event is treated as no run, and the player goes
                    // to team selection.
                    if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["ID"].AsInt() != Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"].AsInt())
                    {
                        Singleton<MenuManager>.Instance.HidePopup();
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
                    }
                    else if ( Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 0 || Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == 1 )
                    {
                        Singleton<MenuManager>.Instance.HidePopup();
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
                    }
                    else if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] != 0)
                    {
                        PopupGeneral modale = ((BraneBex.PopupGeneral)Singleton<BraneBex.MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
                        modale.SetInfos(I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Title"), I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Continue_Body"), I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CONTINUE"), I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_START_NEW_GAME"));
                        modale.buttonLeft.gameObject.SetActive(true);
                        modale.SetCallbackLeft(() =>
                        {
                            Singleton<MenuManager>.Instance.HidePopup();
                            Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
                        });
                        modale.buttonRight.gameObject.SetActive(true);
                        modale.SetCallbackRight(() =>
                        {
                            Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["haveQuit"] = 0;
                            Singleton<ScoreAttackManager>.Instance.AbortScoreAttack(() =>
                            {
                                Singleton<MenuManager>.Instance.HidePopup();
                                Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
                            });
                       });
                        Singleton<MenuManager>.Instance.ShowPopup(modale);
                    }
                    else if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] != 2)
                    {
                        Singleton<MenuManager>.Instance.HidePopup();
                        Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
                    }
                }

                else
                {
					Singleton<MenuManager>.Instance.HidePopup();
					Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
				}
			}
		}
    }
}
