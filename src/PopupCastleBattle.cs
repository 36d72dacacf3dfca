/*
 * Shows the running castle battle event. Enter reads the event bundle from EventManager, saves
 * which event id was viewed, and fills in the countdown, the featured hero and weapon, and the
 * player's leaderboard rank and score. After the open animation, UpdateTimer runs a coroutine that
 * advances a local clock and sets isReady. Back input waits for isReady, then NextStep shows at
 * most one pending ended-event rewards popup, or reloads the user config and hides this popup.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using I2.Loc;
using System;

namespace BraneBex {
public class PopupCastleBattle : Popup {
	//TEXT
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
	
	public ScrollRect scrollRect;

	/// <summary>
	/// These hold the event end, the simulated current time and the gap between them. Enter sets
	/// them, and UpdateTimer advances them from those values.
	/// </summary>
	private DateTime cb_end_date;
	private DateTime current;
	private TimeSpan tDelta;

	public static string scene = "Popup_BATTLE_EVENT";

	public PopupCastleBattle() {
	}

	public  Animator  levitationAnimator;
	/// <summary>
	/// Clears both portrait sprites and stops the levitation animation until Enter fills them.
	/// </summary>
	public override void Awake ()
	{
		nameID = typeof(PopupCastleBattle).Name;
		base.Awake ();

		fullCharacterTop.sprite = null;
		fullWeaponTop.sprite = null;
		levitationAnimator.enabled = false;
	}//Awake

	public override void Leave ()
	{
		base.Leave ();
		fullCharacterTop.sprite = null;
		fullWeaponTop.sprite = null;
	}//Leave

	public override void Enter () {
		base.Enter ();
		scrollRect.content.localPosition = new Vector3(0, 0, 0);
		var eventCB = EventManager.Instance.mCastleBattle;
		// With no event or a zero id, nothing below runs and the widgets keep whatever they last
		// showed.
		if (eventCB == null || eventCB["cb_id"] == 0) {
			return;
		}

		// The first entry for a new event id stores that id, resets the participation reward value
		// to 0 and saves. Entering again for the same event leaves both untouched.
		if (PersistentDatasManager.Instance.userDatas["castle_battle_Viewed_ID"] != eventCB["cb_id"]) {
			PersistentDatasManager.Instance.userDatas["castle_battle_Viewed_ID"] = eventCB["cb_id"];
			PersistentDatasManager.Instance.userDatas["castle_battle_ParticipationReward"] = 0;
			PersistentDatasManager.Instance.SaveUserDatas();
		}
		
		// compute total time
		
		cb_end_date = Utility.FromUnixTime((long) eventCB["cb_end_date"]);
		
		current = DateTime.UtcNow;
		// Days, Hours, Minutes and Seconds are components of the gap, not totals: 90061 seconds
		// left shows as 1d, 1h, 1m, 1s.
		tDelta = cb_end_date - current;
		textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);

		// Each id keeps the first value, from tier 1 to tier 7, that is not -1. Hero and weapon
		// are picked independently, so they can come from different tiers.
		int cbMercId = -1;
		int weaponID = -1;
		for (int i = 1; i < 8; ++i) {
			if (cbMercId == -1) {
				cbMercId = eventCB["merc_id_tier" + i];
			}

			if (weaponID == -1) {
				weaponID = eventCB["weapon_id_tier" + i];
			}
		}

		

		var mercInfo = CharacterManager.Instance.GetCharacterMaxEvo(cbMercId);
		if (mercInfo != null) {
			fullCharacterTop.gameObject.SetActive(true);
			// Ids are zero-padded to build resource and term names, e.g. merc 42 gives
			// character_00042 and merc_name_42.
			fullCharacterTop.sprite = ResourceManager.Instance.GetSprite("character_" + mercInfo.merc_id.ToString("D5"));
			textCharacterName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + mercInfo.merc_id.ToString("D2"));
			
			var characterStat = CharacterManager.Instance.GetMaxStats(mercInfo.merc_id);
			textCharacterATK.text = characterStat["ATK"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
			textCharacterHP.text = characterStat["HP"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
			
			textCharacterSPD.text = mercInfo.merc_base_spd.ToString();
			
			faction1.sprite = ResourceManager.Instance.GetSprite("PICTO_FACTION_" + mercInfo.faction);
			job.sprite = ResourceManager.Instance.GetSprite("PICTO_JOB_" + mercInfo.class_id);
			// Skills
			if (mercInfo.merc_skill_id1 > 0) {
				textSkill1Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + mercInfo.merc_skill_id1);
				textSkill1Desc.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + mercInfo.merc_skill_id1.ToString("D3"));
				textSkill1Desc.text = textSkill1Desc.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + mercInfo.skill_size.ToString("D2")));							
				
			} else {
				textSkill1Desc.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
				textSkill1Title.text = "-";
			}
			
			if (mercInfo.merc_skill_id2 > 0) {
				textSkill2Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + mercInfo.merc_skill_id2);
				textSkill2Desc.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + mercInfo.merc_skill_id2.ToString("D3"));
				textSkill2Desc.text = textSkill2Desc.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + mercInfo.skill_size.ToString("D2")));
			} else {
				textSkill2Desc.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
				textSkill2Title.text = "-";
			}
			
			// Shows the first merc_power star children and hides the rest: with 5 children and
			// power 3, children 0 to 2 are active.
			int starsNumber = stars.childCount;
			for(int i = 0; i < starsNumber; ++i) {
				if (i < mercInfo.merc_power) {
					stars.GetChild(i).gameObject.SetActive(true);
				} else {
					stars.GetChild(i).gameObject.SetActive(false);
				}
			}

			if (mercInfo.merc_levitation == 1)
			{
				levitationAnimator.enabled = true;
			}else
			{
				levitationAnimator.enabled = false;
			}
		} else {
			// Only the image is hidden; a later event with a valid hero shows it again.
			fullCharacterTop.gameObject.SetActive(false);
		}

		var weapon = WeaponsManager.Instance.weapons.Find(Item => Item.weapon_id == weaponID); 
		// All four passive slots are hidden first, so slots from a previously shown weapon do not
		// stay visible when the new one lacks them or is not found.
		for(int i = 0; i < 4; ++i) {
			passiveSkills[i].SetActive(false);
			passiveSkillsText[i].gameObject.SetActive(false);
		}
		
		if (weapon != null) {
			fullWeaponTop.gameObject.SetActive(true);
			fullWeaponTop.sprite = ResourceManager.Instance.GetSprite("weapon_" + weaponID.ToString("D5"));
			textWeaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"));
			// Maximum ATK and HP are floored before formatting, so 1234.9 shows as 1,234 in a
			// culture using commas.
			textWeaponATK.text = Mathf.FloorToInt(weapon.w_max_atk).ToString("N00", Utility.GetCurrentCultureInfo());
			textWeaponHP.text = Mathf.FloorToInt(weapon.w_max_hp).ToString("N00", Utility.GetCurrentCultureInfo());

			
			
			CotcSdk.Bundle pSkill = CotcSdk.Bundle.Empty;
			// Non-zero passive ids are looked up in mPassiveSkills and sorted by family: 1 to slot
			// 0, 2 or 3 to slot 1, 4 to slot 2, 5 to 8 to slot 3. If two skills fall in the same
			// slot, the later one's text is kept.
			for(int i = 0; i < weapon.pskill_id.Count; ++i) {
				if (weapon.pskill_id[i] != 0) {
					pSkill = WeaponsManager.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == weapon.pskill_id[i]);
					
					if (pSkill["pskill_family"] == 1) {
						passiveSkills[0].SetActive(true);
						passiveSkillsText[0].gameObject.SetActive(true);
						passiveSkillsText[0].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
					}
					else if(pSkill["pskill_family"] == 2 || pSkill["pskill_family"] == 3 ) {
						passiveSkills[1].gameObject.SetActive(true);
						passiveSkillsText[1].gameObject.SetActive(true);
						passiveSkillsText[1].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
					}
					else if(pSkill["pskill_family"] == 4) {
						passiveSkills[2].gameObject.SetActive(true);
						passiveSkillsText[2].gameObject.SetActive(true);
						passiveSkillsText[2].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
					}
					else if(pSkill["pskill_family"] == 5 || pSkill["pskill_family"] == 6 || pSkill["pskill_family"] == 7 || pSkill["pskill_family"] == 8) {
						passiveSkills[3].gameObject.SetActive(true);
						passiveSkillsText[3].gameObject.SetActive(true);
						passiveSkillsText[3].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
					}
				}
			}
		} else {
			fullWeaponTop.gameObject.SetActive(false);
		}
		
		// Score
		LeaderboardMenu.GetLeaderboardInfos((int) eventCB["cb_id"], "castle_battle", delegate() {
			textRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
			textTotalPoints.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
			if (LeaderboardMenu.currentScore == 0) {
				textRank.text = "-";
			}
		});
	}//Enter

	public  GameObject[] passiveSkills;
	public  Text[]       passiveSkillsText;


	public override void AnimationOpenEnded ()
	{
		// The countdown starts only after the open animation. The coroutine sets isReady, which
		// BackTrigger waits for.
		StartCoroutine(UpdateTimer());
		base.AnimationOpenEnded();
	}
	
	public IEnumerator UpdateTimer() {
		// If the loop is already running, a second start exits at once, so only one loop updates
		// the text. The loop runs while isReady stays true.
		if (isReady) {
			yield break;
		}
		
		isReady = true;
		float timeStep = 0.4f;
		
		WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
		
		while (isReady) {
			yield return waitForSecs;
			if (EventManager.Instance.mCastleBattle != null && EventManager.Instance.mCastleBattle["cb_id"] != 0) {
				// Seems like it is necessary to simulate the passage of time!
				current = current.AddSeconds(timeStep);
				// Text is redrawn only when the whole-second component changes. From 10s left, the
				// 0.4s ticks give 9.6s then 9.2s, both showing 9, so only the first of those ticks
				// redraws.
				int oldSec = tDelta.Seconds;
				tDelta = cb_end_date - current;
				if (tDelta.Seconds != oldSec) {
					textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
				}
			}
		}
	}//UpdateTimer
	


	public void GotoHowToPlay() {
		MenuManager.Instance.HidePopup(null, false, null);
		MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name, true, null);
	}

	public void GotoRewardList() {
		MenuManager.Instance.HidePopup(null, false, null);
		CastleBattleRewardsList.eventID = (int) EventManager.Instance.mCastleBattle["cb_id"];
		CastleBattleRewardsList.eventType = "castle_battle";
		MenuManager.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name, null);
	}
	
	public void GotoCastleBattle() {
		NavigationManager.Instance.GotoCastleBattleScreen();
	}
	
	public void NextStep() {
		// Check for castle battle ended...
		int cbEndViewed  = PersistentDatasManager.Instance.userDatas["castle_battle_EndViewed_ID"].AsInt();
		if (cbEndViewed == 0) {
			cbEndViewed = PersistentDatasManager.Instance.userDatas["castleBattleEndViewed_ID"].AsInt();
		}
		int tgEndViewed  = PersistentDatasManager.Instance.userDatas["tower_gates_EndViewed_ID"].AsInt();
		int saEndViewed  = PersistentDatasManager.Instance.userDatas["score_attack_EndViewed_ID"].AsInt();
		if (saEndViewed == 0) {
			saEndViewed = PersistentDatasManager.Instance.userDatas["scoreAttackEndViewed_ID"].AsInt();
		}
		
		int rbBattleEndViewed = PersistentDatasManager.Instance.userDatas["raid_boss_EndViewed_ID"].AsInt();
		
		// Only the first manager with non-null ended rewards is checked, in the order castle
		// battle, tower gates, score attack, raid boss. An unviewed event id other than -1 opens
		// its popup and returns. The raid boss case has no return, so it also reaches the reload
		// and hide.
		if (CastleBattleManager.Instance.mCastleBattleEndedRewards != null) {
			int cbEventID = CastleBattleManager.Instance.mCastleBattleEndedRewards["event_id"];
			if (cbEventID != -1 && cbEndViewed != cbEventID) {
				// There are castle battle ended rewards not already viewed
				MenuManager.Instance.ShowPopup(typeof(PopupCastleBattleEndRewards).Name, true, null);
				return;
			}
			
		} else if (TowerGatesManager.Instance.mTowerGatesEndedRewards != null) {
			// Check for tower gates ended...
			
			int tgEventID = TowerGatesManager.Instance.mTowerGatesEndedRewards["event_id"];
			if (tgEventID != -1 && tgEndViewed != tgEventID) {
				// There are tower gates ended rewards not already viewed
				MenuManager.Instance.ShowPopup(typeof(PopupTowerGatesEnded).Name, true, null);
				return;
			}
		} else if (ScoreAttackManager.Instance.mScoreAttackEndedRewards != null) {
			// Check for score attack ended...
			int saEventID = ScoreAttackManager.Instance.mScoreAttackEndedRewards["event_id"];
			if (saEventID != -1 && saEndViewed != saEventID) {
				// There are score attack ended rewards not already viewed
				MenuManager.Instance.ShowPopup(typeof(PopupScoreAttackEnded).Name, true, null);
				return;
			}
		} else if (RaidBossManager.Instance.mRaidBossEndedRewards != null) {
			// Check for raid boss ended...
			int rbEventID = RaidBossManager.Instance.mRaidBossEndedRewards["event_id"];
			if (rbEventID != -1 && rbBattleEndViewed != rbEventID) {
				// There are raid boss ended rewards not already viewed
				PopupGenericEvent.eventType = "raid_boss";
				MenuManager.Instance.ShowPopup(typeof(PopupRaidBossEndRewards).Name, true, null);
			}
		}

		PersistentDatasManager.Instance.loadUserConfig(MenuManager.Instance.UpdateContentCbk);
		MenuManager.Instance.HidePopup(null, false, null);
	}//NextStep
	
	public override void BackTrigger () {
		// Back does nothing until UpdateTimer has set isReady, and nothing while the popup is
		// locked.
		if (! isReady || isLocked()) {
			return;
		}
		
		NextStep();
	}//BackTrigger
}
}
