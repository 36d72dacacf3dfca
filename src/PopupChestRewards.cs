/*
 * Shows the featured-weapon chest popup. UpdateContent reads the current weapon event and the
 * saved chest open times, then shows prices, countdowns, the featured weapon with its skills and
 * up to three matching mercenaries. After the open animation, UpdateTimer advances a local clock
 * every 0.4 s and refreshes the countdowns, swapping cost panels for ready buttons when a chest
 * unlocks. The open methods treat a hidden cost container as "chest ready". ConfirmOpenChest sends
 * the request to the server, applies the returned cost, gains and timestamp, and passes the
 * rewards to PopupFullChestReward through its static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CotcSdk;
using I2.Loc;
using LitJson;
using TMPro;

namespace BraneBex{

public class PopupChestRewards : Popup
{
	public Text textRemainingTime = null;
	public TMP_Text timerWoodChest = null;
	public TMP_Text timerGoldChest = null;
	public TMP_Text costWoodChest = null;
	public TMP_Text costGoldChest = null;
	public GameObject openNowWoodChest = null;
	public GameObject openNowGoldChest = null;
	public GameObject costWoodContainer = null;
	public GameObject costGoldContainer = null;
	public GameObject buttonAdsWood = null;
	public ScrollRect scrollRect = null;

	public Image weaponProfession = null;
	public Text weaponName = null;
	public Text weaponMaxATK = null;
	public Text weaponMaxHP = null;
	public Image fullWeaponSprite = null;
	public TMP_Text weaponRarity = null;
	public GameObject weaponSkill1 = null;
	public Text weaponSkill1Title = null;
	public Text weaponSkill1Desc = null;
	public GameObject weaponSkill2 = null;
	public Text weaponSkill2Title = null;
	public Text weaponSkill2Desc = null;

	/// <summary>
	/// End of the event, the local clock that UpdateTimer advances, and the remaining event time
	/// shown in textRemainingTime.
	/// </summary>
	private DateTime cb_end_date;
	private DateTime current;
	private TimeSpan tDelta;

	/// <summary>
	/// Unlock moments and remaining times for each chest. UpdateContent sets the unlock moments,
	/// and UpdateTimer counts down toward them without recomputing them.
	/// </summary>
	private DateTime woodChestOpen;
	private TimeSpan tDeltaWood;
	private DateTime goldChestOpen;
	private TimeSpan tDeltaGold;

	// Passive skills stuff
	public GameObject[] passiveSkills = null;
	/// <summary>
	/// Indexed in step with passiveSkills by skill family minus one, so it needs at least as many
	/// entries.
	/// </summary>
	public Text[] passiveSkillsText = null;

	/// <summary>
	/// Three best-match mercenary slots; these four arrays are indexed together by slot 0 to 2.
	/// </summary>
	public GameObject[] charsBestMatchObject = null;
    public ButtonCharacterList[] iconMercBestMatch;
	public Transform[] charsPowerBestMatch = null;
    public TMP_Text[] charsNameBestMatch;
	
	public static string scene = "Popup_CHEST_REWARDS";

	public override void Awake()
	{
		nameID = GetType().Name;
		base.Awake();
		// Starts with no weapon image until UpdateContent assigns the featured one.
		fullWeaponSprite.sprite = null;
	}

	public override void Enter()
	{
		base.Enter();

		scrollRect.content.localPosition = Vector3.zero;

		// Hiding the ready buttons first makes UpdateContent take its "switch on" branch, which is
		// the only place the ready text is written.
		openNowWoodChest.SetActive(false);
		openNowGoldChest.SetActive(false);
		UpdateContent();
	}

    public override void Focus(bool _focus)
    {
        base.Focus(_focus);

        // Refreshes timers and header currencies on regaining focus, for example after a reward
        // popup closes.
        if(_focus)
        {
            UpdateContent();
            FindObjectOfType<HeaderCurrency>().UpdateCurrencies();
        }
    }

	public override void UpdateContent()
	{
		base.UpdateContent();

		Bundle eventInfos = Singleton<EventManager>.Instance.mWeaponFeatured;

		// Hides every passive-skill row so only the featured weapon's families are turned back on
		// below.
		for(int i = 0; i < passiveSkills.Length; i++)
		{
			passiveSkills[i].SetActive(false);
			passiveSkillsText[i].gameObject.SetActive(false);
		}

		// With no event bundle or an event_id of 0, the popup keeps whatever it last showed.
		if(eventInfos != null && eventInfos["event_id"] != 0)
		{
			// Check if new weapon event has been seen
			if(Singleton<PersistentDatasManager>.Instance.userDatas["weapon_featured_Viewed_ID"].AsInt(0) != eventInfos["event_id"].AsInt(0))
			{
				// Saves only when the stored ID differs, so repeated refreshes of the same event
				// do not rewrite user data.
				Singleton<PersistentDatasManager>.Instance.userDatas["weapon_featured_Viewed_ID"] = (Bundle)eventInfos["event_id"].AsInt(0);
				Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
			}

			// The gold chest is priced in the Diamond column and the wood chest in the Gold column
			// of the matching ExpensesPrice row.
			JsonData _array = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "gold_chest");
			int costDiamond = (int)_array["Diamond"];
			costGoldChest.text = "" + costDiamond;

			_array = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "wood_chest");
			int costGold = (int)_array["Gold"];
			// Values above 999 are shown in thousands, e.g. 1500 becomes 1500 / 1000f = 1.5,
			// giving "1.5k"; 999 stays "999".
			if(costGold > 999)
				costWoodChest.text = costGold / 1000f + "k";
			else costWoodChest.text = "" + costGold;

			cb_end_date = Utility.FromUnixTime(eventInfos["end_date"]);
			current = DateTime.UtcNow;
			tDelta = cb_end_date - current;

			if(textRemainingTime != null)
				textRemainingTime.text = tDelta.Days + "d, " 
										+ tDelta.Hours + "h, "
										+ tDelta.Minutes + "m, "
										+ tDelta.Seconds + "s";

			// The event timer is multiplied by 60 * 1000, so it is read as minutes and added in
			// milliseconds to the saved last-open value; e.g. a timer of 30 adds 1,800,000.
			woodChestOpen = Utility.FromUnixTime(Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_wood_chest"].AsLong(0) + eventInfos["timer_wood_chest"].AsLong(0) * 60 * 1000);
			goldChestOpen = Utility.FromUnixTime(Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_gold_chest"].AsLong(0) + eventInfos["timer_gold_chest"].AsLong(0) * 60 * 1000);

			// The ad unlock uses the same wood timer with its own last-open key. Because both
			// sides add the same timer, the later comparison woodChestOpen > woodChestAdsOpen
			// means the last paid open is newer than the last ad open; only then is the ad button
			// offered, and only if a video is available.
			DateTime woodChestAdsOpen = Utility.FromUnixTime(Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_wood_ads_chest"].AsLong(0) + eventInfos["timer_wood_chest"].AsLong(0) * 60 * 1000);

			// The chest is still locked: show its cost and a countdown instead of the open button.
			if(woodChestOpen > current)
			{
				if(!costWoodContainer.activeSelf)
					costWoodContainer.SetActive(true);

				if(openNowWoodChest.activeSelf)
					openNowWoodChest.SetActive(false);

				tDeltaWood = woodChestOpen - current;
				// Coarsest non-zero unit wins, e.g. 2 days 5 h shows "2 day(s)", 3 h 7 min shows
				// "03h 07 min", and 7 min 5 s shows "7m, 5s".
				if(tDeltaWood.Days > 0)
				{
					timerWoodChest.text = tDeltaWood.Days + " day(s)";
				}
				else if(tDeltaWood.Hours > 0)
				{
					timerWoodChest.text = tDeltaWood.Hours.ToString("D2") + "h " + tDeltaWood.Minutes.ToString("D2") + " min";
				}
				else
				{
					timerWoodChest.text = tDeltaWood.Minutes + "m, "
											+ tDeltaWood.Seconds + "s";
				}

				// Check Ads wood availability
				if(woodChestOpen > woodChestAdsOpen)
					buttonAdsWood.SetActive(Singleton<AdsManager>.Instance.IsVideoAvailable(AdsManager.eZoneName.ChestPlacement));
				else buttonAdsWood.SetActive(false);
			}
			else
			{
				// Unlocked: the ready text is set once, when the open button switches on, and the
				// ad button is hidden along with the cost.
				if(!openNowWoodChest.activeSelf)
				{
					openNowWoodChest.SetActive(true);
					timerWoodChest.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
				}

				if(costWoodContainer.activeSelf)
				{
					costWoodContainer.SetActive(false);
					buttonAdsWood.SetActive(false);
				}
			}

			// The gold chest follows the same steps as the wood chest but has no ad option.
			if(goldChestOpen > current)
			{
				if(openNowGoldChest.activeSelf)
					openNowGoldChest.SetActive(false);

				if(!costGoldContainer.activeSelf)
					costGoldContainer.SetActive(true);

				tDeltaGold = goldChestOpen - current;
				if(tDeltaGold.Days > 0)
				{
					timerGoldChest.text = tDeltaGold.Days + " day(s)";
				}
				else if(tDeltaGold.Hours > 0)
				{
					timerGoldChest.text = tDeltaGold.Hours.ToString("D2") + "h " + tDeltaGold.Minutes.ToString("D2") + " min";
				}
				else
				{
					timerGoldChest.text = tDeltaGold.Minutes + "m, "
											+ tDeltaGold.Seconds + "s";
				}
			}
			else
			{
				if(!openNowGoldChest.activeSelf)
				{
					openNowGoldChest.SetActive(true);
					timerGoldChest.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
				}

				if(costGoldContainer.activeSelf)
				{
					costGoldContainer.SetActive(false);
				}
			}
		
			// Looks up the featured weapon by ID; if none matches, only the weapon image is hidden
			// and the other weapon fields keep their old values.
			int weaponID = eventInfos["weapon_featured"];
			WeaponsManager.Weapon _weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponID);
			if(_weapon != null)
			{
				fullWeaponSprite.gameObject.SetActive(true);
				// The sprite name pads the ID to five digits (42 gives "weapon_00042"), while the
				// name term pads it to two (7 gives "weapon_name_07").
				fullWeaponSprite.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + weaponID.ToString("D5"));
				weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"));
				// "N00" prints the floored stat with group separators and no decimals, in the
				// culture Utility returns.
				weaponMaxATK.text = Mathf.FloorToInt(_weapon.w_max_atk).ToString("N00", Utility.GetCurrentCultureInfo());
				weaponMaxHP.text = Mathf.FloorToInt(_weapon.w_max_hp).ToString("N00", Utility.GetCurrentCultureInfo());
				if(weaponRarity != null) weaponRarity.text = LocalizationManager.GetTermTranslation(_weapon.weapon_rarity).ToString();
				weaponProfession.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + _weapon.class_id);

				// Family/Skills
				if(_weapon.m_weapon_family1 != 0)
				{
					// A family of 0 means the weapon has no skill in this slot, so the row is
					// hidden.
					weaponSkill1.SetActive(true);
					weaponSkill1Title.text = LocalizationManager.GetTermTranslation("Skills/SKILL_FAMILY_" + _weapon.m_weapon_family1);
					weaponSkill1Desc.text = LocalizationManager.GetTermTranslation("Skills/SKILL_FAMILY_DESC_" + _weapon.m_weapon_family1);
				}
				else weaponSkill1.SetActive(false);

				if(_weapon.m_weapon_family2 != 0)
				{
					weaponSkill2.SetActive(true);
					weaponSkill2Title.text = LocalizationManager.GetTermTranslation("Skills/SKILL_FAMILY_" + _weapon.m_weapon_family2);
					weaponSkill2Desc.text = LocalizationManager.GetTermTranslation("Skills/SKILL_FAMILY_DESC_" + _weapon.m_weapon_family2);
				}
				else weaponSkill2.SetActive(false);

				Bundle skillInfo = Bundle.Empty;
				
				// Passive skill IDs of 0 are skipped. Every other ID must exist in mPassiveSkills,
				// because its pskill_family picks the row to show.
				for (int i = 0; i < _weapon.pskill_id.Count; i++)
                {
					if(_weapon.pskill_id[i] != 0)
					{
						skillInfo = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == _weapon.pskill_id[i]);
						
						// Family 1 maps to row 0, family 2 to row 1, and so on.
						passiveSkills[(int)skillInfo["pskill_family"] - 1].SetActive(true);
						passiveSkillsText[(int)skillInfo["pskill_family"] - 1].gameObject.SetActive(true);
						// The term ID is offset by 1000, e.g. skill 7 reads
						// "Skills/PSKILL_DESC_1007", and "xX" in the text is replaced by the
						// weapon's proc value.
						passiveSkillsText[(int)skillInfo["pskill_family"] - 1].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + (1000 + _weapon.pskill_id[i]))
						.Replace("xX", _weapon.pskill_proc.ToString());
					}
				}


				// First pass: mercenaries of the weapon's class whose two families both match
				// exactly.
				List<CharacterManager.Character> bestMatchesChar = Singleton<CharacterManager>.Instance.characters.FindAll(Item => Item.m_weapon_family1 == _weapon.m_weapon_family1
																																&& Item.m_weapon_family2 == _weapon.m_weapon_family2
																																&& Item.class_id == _weapon.class_id);
				// Shuffling makes the choice among more than three matches vary on each refresh.
				Utility.Shuffle(bestMatchesChar, new System.Random());

				int _index = 0;
				foreach (CharacterManager.Character character in bestMatchesChar)
				{
					// Only the first three fill slots; the rest of the loop does nothing.
					if(_index < 3)
					{
						charsBestMatchObject[_index].SetActive(true);

						charsNameBestMatch[_index].text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));

						// Power is shown as lit children, e.g. power 3 with five children turns on
						// the first three and hides the other two.
						int count = charsPowerBestMatch[_index].childCount;
						for(int i = 0; i < count; i++)
						{
							if(i < character.merc_power)
								charsPowerBestMatch[_index].GetChild(i).gameObject.SetActive(true);
							else charsPowerBestMatch[_index].GetChild(i).gameObject.SetActive(false);
						}
                        iconMercBestMatch[_index].UpdateInfos(character, false, false, true, true,false,11);
                        iconMercBestMatch[_index].zoneLevelCentered.SetActive(false);

						_index++;
					}				
				}

				// Second pass, run only while slots remain: same class with either family
				// matching.
				if(_index < 3)
				{
					// The right-hand side runs before the assignment, so Contains still sees the
					// first-pass list and excludes the mercenaries already shown.
					bestMatchesChar = Singleton<CharacterManager>.Instance.characters.FindAll(Item => (Item.m_weapon_family1 == _weapon.m_weapon_family1
																										|| Item.m_weapon_family2 == _weapon.m_weapon_family2)
																										&& Item.class_id == _weapon.class_id
																										&& !bestMatchesChar.Contains(Item));

					Utility.Shuffle(bestMatchesChar, new System.Random());

					foreach (CharacterManager.Character character in bestMatchesChar)
					{
						if(_index < 3)
						{
							charsBestMatchObject[_index].SetActive(true);

							charsNameBestMatch[_index].text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));

							int count = charsPowerBestMatch[_index].childCount;
							for(int i = 0; i < count; i++)
							{
								if(i < character.merc_power)
									charsPowerBestMatch[_index].GetChild(i).gameObject.SetActive(true);
								else charsPowerBestMatch[_index].GetChild(i).gameObject.SetActive(false);
							}
                            iconMercBestMatch[_index].UpdateInfos(character, false, false, true, true,false,11);
                            iconMercBestMatch[_index].zoneLevelCentered.SetActive(false);

							_index++;
						}				
					}
				}

				// Slots left without a mercenary are hidden so entries from an earlier refresh do
				// not stay visible.
				if(_index < 3)
				{
					for(int i = _index; i < 3; i++)
						charsBestMatchObject[i].SetActive(false);
				}
			}
			else
			{
				fullWeaponSprite.gameObject.SetActive(false);
			}
		}
	}

	public override void AnimationOpenEnded()
	{
		// Live countdowns start only after the open animation ends.
		StartCoroutine(UpdateTimer());
		base.AnimationOpenEnded();
	}

	public IEnumerator UpdateTimer()
	{
		// isReady doubles as a running flag, so a second call while the loop is active ends at
		// once instead of starting a duplicate loop.
		if(isReady)
			yield break;
		isReady = true;
		float timeStep = 0.4f;
		var waitForSecs = new WaitForSeconds(timeStep);
		while(isReady)
		{
			yield return waitForSecs;
			// The event is read again on each tick, so the countdowns pause if the event is
			// cleared or its ID becomes 0.
			Bundle eventInfos = Singleton<EventManager>.Instance.mWeaponFeatured;
			long lastTimeOpenWoodChest = Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_wood_chest"].AsLong(0);
			long lastTimeOpenGoldChest = Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_gold_chest"].AsLong(0);

			if(eventInfos != null && eventInfos["event_id"] != 0)
			{
				// The clock moves by the step size instead of being read again from the system
				// clock.
				current = current.AddSeconds(timeStep);

				// Event Timer
				if(textRemainingTime != null)
				{
					// Text is rewritten only when the seconds component changes, so the strings
					// are not rebuilt on every 0.4 s tick.
					int oldTime = tDelta.Seconds;
					tDelta = cb_end_date - current;
					if(tDelta.Seconds != oldTime)
						textRemainingTime.text = tDelta.Days + "d, " 
												+ tDelta.Hours + "h, "
												+ tDelta.Minutes + "m, "
												+ tDelta.Seconds + "s";
				}

				// WOOD CHEST
				// Recalculate content wood chest
				if(woodChestOpen > current)
				{
					if(!costWoodContainer.activeSelf)
						costWoodContainer.SetActive(true);

					if(openNowWoodChest.activeSelf)
						openNowWoodChest.SetActive(false);

					// The wood timer uses the same seconds-change check and the same format rules
					// as UpdateContent.
					int oldTime = tDeltaWood.Seconds;
					tDeltaWood = woodChestOpen - current;
					if(tDeltaWood.Seconds != oldTime)
					{
						if(tDeltaWood.Days > 0)
						{
							timerWoodChest.text = tDeltaWood.Days + " day(s)";
						}
						else if(tDeltaWood.Hours > 0)
						{
							timerWoodChest.text = tDeltaWood.Hours.ToString("D2") + "h " + tDeltaWood.Minutes.ToString("D2") + " min";
						}
						else
						{
							timerWoodChest.text = tDeltaWood.Minutes + "m, "
													+ tDeltaWood.Seconds + "s";
						}
					}
				}
				else
				{
					// When the countdown passes its unlock moment, the cost panel and ad button
					// are swapped for the open button once.
					if(!openNowWoodChest.activeSelf)
					{
						openNowWoodChest.SetActive(true);
						timerWoodChest.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
					}

					if(costWoodContainer.activeSelf)
					{
						costWoodContainer.SetActive(false);
						buttonAdsWood.SetActive(false);
					}
				}

				// GOLD CHEST
				// Recalculate content gold chest
				if(goldChestOpen > current)
				{
					if(openNowGoldChest.activeSelf)
						openNowGoldChest.SetActive(false);

					if(!costGoldContainer.activeSelf)
						costGoldContainer.SetActive(true);

					int oldTime = tDeltaGold.Seconds;
					tDeltaGold = goldChestOpen - current;
					if(tDeltaGold.Seconds != oldTime)
					{
						if(tDeltaGold.Days > 0)
						{
							timerGoldChest.text = tDeltaGold.Days + " day(s)";
						}
						else if(tDeltaGold.Hours > 0)
						{
							timerGoldChest.text = tDeltaGold.Hours.ToString("D2") + "h " + tDeltaGold.Minutes.ToString("D2") + " min";
						}
						else
						{
							timerGoldChest.text = tDeltaGold.Minutes + "m, "
													+ tDeltaGold.Seconds + "s";
						}
					}
				}
				else
				{
					if(!openNowGoldChest.activeSelf)
					{
						openNowGoldChest.SetActive(true);
						timerGoldChest.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
					}

					if(costGoldContainer.activeSelf)
					{
						costGoldContainer.SetActive(false);
					}
				}
			}
		}
	}

	/************************ EXTERNAL SERVICES *************************/

	public void OpenChestWithAds(string type)
	{
		// A chest that is already unlocked opens directly, without an ad.
		if((type == "wood" && !costWoodContainer.activeSelf) || (type == "gold" && !costGoldContainer.activeSelf))
		{
			ConfirmOpenChest(type);
		}
		else
		{
			buttonAdsWood.SetActive(false);
			// The button is hidden before playback so it cannot be pressed again while the video
			// plays.
			Singleton<AdsManager>.Instance.PlayAVideo(AdsManager.eZoneName.ChestPlacement, OnVideoFinished);
		}
	}
	
	void OnVideoFinished(bool ad_was_shown)
	{
        // Runs after any video outcome. The music is restarted, and the wood chest opens with the
        // ad flag only if the ad was actually shown.
        Singleton<GameManager>.Instance.mustDoSynchWhenPossible = false;
		 // restore the music
		Singleton<SoundManager>.Instance.PlayMusic();

		if(ad_was_shown)
		{
			ConfirmOpenChest("wood", true);
		}
	}

	/********************************************************************/

	public void OpenChest(string type)
	{
		// An unlocked chest skips confirmation; a locked one asks the player to confirm spending
		// its price.
		if((type == "wood" && !costWoodContainer.activeSelf) || (type == "gold" && !costGoldContainer.activeSelf))
		{
			ConfirmOpenChest(type);
		}
		else
		{
			PopupGeneral popupScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.buttonRight.gameObject.SetActive(true);
			// OK sends the open request; Cancel only hides the confirmation popup.
			popupScript.SetCallbackLeft(() => ConfirmOpenChest(type));
			popupScript.SetCallbackRight(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
			popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
			
			popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/WEAP_FEAT_OPEN_CHEST_TITLE");
			// XX takes the displayed price text, including any "k" suffix, and YY the currency
			// name for that chest.
			if(type == "gold")
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/WEAP_FEAT_OPEN_CHEST_BODY").Replace("XX", costGoldChest.text).Replace("YY", LocalizationManager.GetTermTranslation("diamonds"));
			else popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/WEAP_FEAT_OPEN_CHEST_BODY").Replace("XX", costWoodChest.text).Replace("YY", LocalizationManager.GetTermTranslation("gold"));
			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}
	}
	
	void ConfirmOpenChest(string type, bool withAds = false)
	{
		// The server receives the chest type, whether it was opened through an ad, and the
		// anti-cheat token.
		Bundle chestRequest = Bundle.CreateObject();
		chestRequest["chestType"] = type;
		chestRequest["withAds"] = withAds;
		chestRequest["token"] = Singleton<AntiCheatManager>.Instance.token;

		// The menu is locked before the asynchronous batch call.
		Singleton<MenuManager>.Instance.LockMenu();
		Singleton<CotCManager>.Instance.Gamer.Batches.Run("openChest", chestRequest)
			.Catch(ex => 
			{
				// On failure, the error is logged and the current popup is hidden. Once a
				// connection is available, the Support popup opens. The error is also recorded in
				// Crashlytics, labelled with the active environment name.
				var exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<MenuManager>.Instance.HidePopup();
				Singleton<GameManager>.Instance.WaitForConnection(()=>{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Open Chest",
															"" + exception.ErrorCode + " " + exception.Message,
															exception.StackTrace);
			})
			.Done(result => 
			{
				// Game state is checked for every response code, but the maintenance branch runs
				// only for codes other than 200, 507 and 501.
				bool isInMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

				// On success, the server timestamp is stored under the ads key or under
				// lastTimeOpen_<type>_chest, which are the same keys UpdateContent reads to
				// compute unlock times.
				if((int)result["code"] == 200)
				{
					// Success
					// Save datas
					if(withAds)
						Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_wood_ads_chest"] = result["timestamp"];
					else Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_" + type + "_chest"] = result["timestamp"];

					// The static rewards are reset first, because SetReward writes only the types
					// present in the gain, and weaponID stays -1 if none is returned.
					PopupFullChestReward.gold = 0;
					PopupFullChestReward.emerald = 0;
					PopupFullChestReward.weaponID = -1;
					PopupFullChestReward.minis = 0;
					PopupFullChestReward.chestType = type;

					// The cost unit defaults to "gold"; e.g. a balance of 5000 and a cost of 1500
					// leaves 3500.
					int _currentValue = (int)Singleton<PersistentDatasManager>.Instance.mUserConfig[result["cost"]["unit"].AsString("gold")];
					_currentValue -= result["cost"]["cost"].AsInt(0);
					Singleton<PersistentDatasManager>.Instance.mUserConfig[result["cost"]["unit"].AsString("gold")] = _currentValue;
					FindObjectOfType<HeaderCurrency>().UpdateCurrencies();

					// Each gain is added to the stored balance of the same name and passed to the
					// reward popup. The weaponID entry is stored as the reward weapon instead.
					foreach(KeyValuePair<string,Bundle> it in result["gain"].AsDictionary())
					{
						if(it.Key != "weaponID")
						{
							int count = (int) Singleton<PersistentDatasManager>.Instance.mUserConfig[it.Key];
							count += it.Value.AsInt(0);
							Singleton<PersistentDatasManager>.Instance.mUserConfig[it.Key] = count;
							PopupFullChestReward.SetReward(it.Key, it.Value.AsInt(0));
						}
						else PopupFullChestReward.weaponID = it.Value.AsInt(-1);
					}

					Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupFullChestReward).Name, true);
				}
				else if((int)result["code"] == 507)
				{
					// Not enough emeralds
					Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
				}
				else if((int)result["code"] == 501)
				{
					// Not enough gold
					Singleton<NavigationManager>.Instance.ShowPopupGold();
				}
				else if(isInMaintenance)
				{
					Singleton<GameManager>.Instance.WaitForConnection();
				}
			});		
	}
}
}
