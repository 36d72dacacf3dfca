/*
 * Fills a detail page for one mercenary character and sends the player on to weapon, evolution and
 * pairing screens from it. A Show method picks a mode by setting user_mercenary_id,
 * mGlobalCharacterID and the two mode flags, then asks MenuManager to show the page. Enter records
 * where the player came from, sets up pack paging and tutorial state, and calls UpdateContent.
 * UpdateContent reads the mode flags to fill stats, the XP gauge, skills, weapon and edge bonus
 * from the character, inventory, weapon and event singletons. BackTrigger uses lastMenuNotWeapon
 * so that trips into the weapon screens are skipped when going back.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;
using CotcSdk;

using I2.Loc;
using TMPro;

namespace BraneBex
{
	/// <summary>
	/// Three display modes share these fields: an owned mercenary (both mode flags false), a
	/// catalog character (mIsShowingGlobalCharacter true) and a castle battle opponent or custom
	/// mercenary (both flags true). UpdateContent tests the opponent flag first, so opponent mode
	/// wins whenever both flags are set.
	/// </summary>
	public class CharacterDetailsMenu : Page
	{
		/// <summary>
		/// Both triggers have the same name; they fire the ATK and HP bonus animators when the
		/// equipped weapon has extra points.
		/// </summary>
		const string oneMoreATKTrigger = "Active";
		const string oneMoreHPTrigger = "Active";
		/// <summary>
		/// ID of the owned mercenary shown, or -1 in catalog and opponent modes;
		/// LockUnlockMercenary and GotoEvo check it before acting.
		/// </summary>
		public int user_mercenary_id = 0;
		public Text ATK;
		public Text HP;
		public Text weaponATK;
		public Text weaponHP;
		public TMP_Text oneMoreATK;
		public TMP_Text oneMoreHP;
		public Animator oneMoreATKAnimator;
		public Animator oneMoreHPAnimator;
		public Text SPD;
		public Slider JaugeXp;
		public Text Xp;
		public Text nextXp;
		public Image iconProfession;
		public Text textProfession;
		public Text Level;
		public GameObject levelTextContainer;
		public GameObject levelMaxText;
		public TMP_Text Name;
		public Text evo;
		public Text evoMax;
		public Text competenceTitle1;
		public Text competenceDesc1;
		public Text competenceTitle2;
		public Text competenceDesc2;
		public Text proc;
		public Text proc2;
		public GameObject containerProc1;
		public GameObject containerProc2;
		/// <summary>
		/// Index 0 belongs to the first skill and index 1 to the second; these labels show the proc
		/// rate with the matching weapon bonus added.
		/// </summary>
		public GameObject[] textProcCumul;
		public Text[] textProcCumulPercent;
		public Text skillLevel;
		public Text textFaction;
		public Image iconFactions;
		public TMP_Text rarityText;
		public Text mercBio;
		public TMP_Text specSkill1;
		public TMP_Text specSkill2;
		public Image icon;
		public Image fullscreen;
		public Transform powerStars;
		public GameObject maskTapToAssign;
		public Toggle locked;
		public GameObject lockedImg;
		/// <summary>
		/// Maps a character's merc_evo key to the evolution number displayed; it is filled in
		/// Awake, and a key outside its four entries makes the indexer throw.
		/// </summary>
		Dictionary<string, string> mMappingEvo = new Dictionary<string, string>();
		private CharacterManager.Character character;
		public ButtonWeaponList weapon;
		public GameObject buttonNext;
		public GameObject buttonPrevious;
		/// <summary>
		/// Position in BuyPackMenu.characterIDWin of the character shown while paging through a
		/// bought pack.
		/// </summary>
		private int mCurrentIndexMercInPack = 0;
		/// <summary>
		/// Catalog character ID used for lookups and pairing; UpdateContent overwrites it from the
		/// opponent or the owned mercenary.
		/// </summary>
		private int mGlobalCharacterID = -1;
		/// <summary>
		/// Caller recorded before any weapon screen was opened; BackTrigger returns there.
		/// </summary>
		public string lastMenuNotWeapon {get; set;}

		/// <summary>
		/// Set by the caller before showing the page for a character won from a pack: it enables
		/// pack paging, blocks weapon changes and keeps the tap-to-assign mask hidden. Leave resets
		/// it.
		/// </summary>
		public bool comeFromBuyPack {get; set;}

		/// <summary>
		/// When true in catalog mode, ATK and HP come from CharacterManager.GetMaxStats and the
		/// level gauge is replaced by the max level label.
		/// </summary>
		private bool maxStats = false;

		public Text doublons;

		public Button secondTutoTextTouch;

		public ContextualTutorial contextualTuto;

		public GameObject edgeBonusContainer;

		public Text mercCost;

		public GameObject evoButton;
		bool mIsShowingGlobalCharacter = false;
		/// <summary>
		/// Catalog mode only: when true, UpdateContent looks for a weapon paired with this
		/// character in the specials shop and displays it.
		/// </summary>
		bool showFromSpecial = false;
		bool mIsShowingCastleBattleOpponent = false;

		/// <summary>
		/// Opponent data for castle battle mode; stats and weapon are read from it instead of from
		/// the user's inventory.
		/// </summary>
		CastleBattleManager.CastleBattleOpponent mCBOpponent = null;

		/// <summary>
		/// Clears every sprite and sets both bonus animators to Off, so the page shows nothing from
		/// its prefab until UpdateContent fills it.
		/// </summary>
		public override void Awake ()
		{
			nameID = MenuManager.CHARACTER_DETAILS_MENU;
			
			base.Awake ();

			mMappingEvo.Add ("base", "1");
			mMappingEvo.Add ("evo1", "2");
			mMappingEvo.Add ("evo2", "3");
			mMappingEvo.Add ("evo3", "4");
			comeFromBuyPack = false;
			lastMenuNotWeapon = string.Empty;
			fullscreen.sprite = null;
			icon.sprite = null;
			iconFactions.sprite = null;
			iconProfession.sprite = null;
			weapon.icon.sprite = null;
			oneMoreATKAnimator.SetTrigger("Off");
			oneMoreHPAnimator.SetTrigger("Off");
		}
		
		/// <summary>
		/// Resets the per-visit flags so the next Show call starts from defaults, and clears
		/// sprites, which UpdateContent only reassigns when a character is found. Before the
		/// tutorial introduction is done, the buttons disabled in Enter are turned back on here.
		/// </summary>
		public override void Leave()
		{
			base.Leave();
			comeFromBuyPack = false;
			fullscreen.sprite = null;
			iconFactions.sprite = null;
			iconProfession.sprite = null;
			icon.sprite = null;
			weapon.icon.sprite = null;
			maxStats = false;
			showFromSpecial = false;
			if(TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.INTRODUCTION_DONE)
			{
				TutorialManager.ActiveAllButtons();
			}
			oneMoreATKAnimator.SetTrigger("Off");
			oneMoreHPAnimator.SetTrigger("Off");
		}

		public override void Enter()
		{
			base.Enter();
			Menu menu = Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
			// Record the caller only when it is neither weapon screen and the weapon details page
			// was not last opened from this page; otherwise lastMenuNotWeapon keeps the caller
			// from before the weapon detour.
			if(lastMenu != MenuManager.WEAPONS_LIST_MENU && lastMenu != MenuManager.WEAPONS_DETAILS_MENU && (menu.lastMenu == string.Empty || (menu.lastMenu != nameID)))
			{
				lastMenuNotWeapon = lastMenu;
			}
			Singleton<MenuManager>.Instance.HidePopup();
			// Paging arrows appear only for a bought pack with more than one character.
			if(!comeFromBuyPack)
			{
				buttonPrevious.SetActive(false);
				buttonNext.SetActive(false);
			}
			else
			{
				BuyPackMenu tmpBuyMenu = (BuyPackMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.BUY_MENU);
				// IndexOf gives -1 when the shown character is not in the pack, so the first
				// ShowNextMercenary call lands on index 0.
				mCurrentIndexMercInPack = tmpBuyMenu.characterIDWin.IndexOf(mGlobalCharacterID);
				if(tmpBuyMenu.characterIDWin.Count == 1)
				{
					buttonPrevious.SetActive(false);
					buttonNext.SetActive(false);
				}
				else
				{
					buttonNext.SetActive(true);
					buttonPrevious.SetActive(true);
				}
			}

			if(evoButton != null)
			{
				// The evolution button stays hidden unless UpdateContent finds an owned mercenary.
				evoButton.SetActive(false);
			}
			
			UpdateContent();
			if(secondTutoTextTouch != null)
			{
				secondTutoTextTouch.gameObject.SetActive(false);
			}
			contextualTuto.gameObject.SetActive(false);
			// At the SHOW_ANIM_TIRAGE tutorial step every button is disabled, and then only the
			// tutorial text button is made interactable again, so its touch is the one input left.
			if(TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_ANIM_TIRAGE)
			{
				if(secondTutoTextTouch != null)
				{
					secondTutoTextTouch.gameObject.SetActive(true);
				}
				TutorialManager.InactiveAllButtons();
				if(secondTutoTextTouch != null)
				{
					secondTutoTextTouch.interactable = true;
				}
			}
			else if(TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.INTRODUCTION_DONE && !Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID))
			{
				// After the introduction the contextual tutorial is shown once per page: it is
				// marked seen under nameID as soon as it appears.
				contextualTuto.gameObject.SetActive(true);
				contextualTuto.InstantiatePrefab();
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID);
			}
		}

		/// <summary>
		/// Catalog mode: shows a character by catalog ID with no owned mercenary. The fields are
		/// set before ShowMenu so that the refresh reads the new mode.
		/// </summary>
		public void ShowGlobalCharacter(int globalCharacterID, bool _maxStats = false, bool fromSpecial = false)
		{
			mIsShowingGlobalCharacter = true;
			mIsShowingCastleBattleOpponent = false;
			mCBOpponent = null;
			mGlobalCharacterID = globalCharacterID;
			user_mercenary_id = -1;
			maxStats = _maxStats;
			showFromSpecial = fromSpecial;
			Singleton<MenuManager>.Instance.ShowMenu(this);
		}

		/// <summary>
		/// Castle battle mode for a pool opponent: finds opponent cbOppoID in team teamOppoID of
		/// the castle battle config. mIsShowingGlobalCharacter is set as well, so the inventory
		/// weapon branch in UpdateContent is skipped.
		/// </summary>
		public void ShowCastleBattleOpponent(int cbOppoID, int teamOppoID)
		{
			mIsShowingCastleBattleOpponent = true;

			mIsShowingGlobalCharacter = true;
			mCBOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[teamOppoID].pool_opponents.Find(Item => Item.ID == cbOppoID);
			mGlobalCharacterID = mCBOpponent.characterID;
			user_mercenary_id = -1;
			Singleton<MenuManager>.Instance.ShowMenu(this);
		}

		/// <summary>
		/// Owned mode: clears catalog and opponent state so that UpdateContent resolves the
		/// character from the user's mercenary.
		/// </summary>
		public void ShowUserMercenary(int userMercenary)
		{
			user_mercenary_id = userMercenary;
			mIsShowingGlobalCharacter = false;
			mIsShowingCastleBattleOpponent = false;
			mCBOpponent = null;
			mGlobalCharacterID = -1;
			Singleton<MenuManager>.Instance.ShowMenu(this);
		}

		/// <summary>
		/// Same mode as ShowCastleBattleOpponent, but with an opponent object the caller has
		/// already built.
		/// </summary>
		public void ShowCustomMercenary(CastleBattleManager.CastleBattleOpponent customMerc)
		{
			mIsShowingCastleBattleOpponent = true;
			mIsShowingGlobalCharacter = true;
			mCBOpponent = customMerc;
			mGlobalCharacterID = mCBOpponent.characterID;
			user_mercenary_id = -1;
			Singleton<MenuManager>.Instance.ShowMenu(this);
		}

		/// <summary>
		/// Resets the per-refresh widgets, resolves character according to the mode, then fills
		/// stats, skills, weapon and edge bonus. isReady is set at the end so input handlers accept
		/// presses again.
		/// </summary>
		public override void UpdateContent()
		{
			base.UpdateContent();
			// Cumul labels and bonus texts start hidden on every refresh; only the branches below
			// that apply turn them back on.
			textProcCumul[0].SetActive(false);
			textProcCumul[1].SetActive(false);
			oneMoreATKAnimator.SetTrigger("Off");
			oneMoreHPAnimator.SetTrigger("Off");
			oneMoreATK.gameObject.SetActive(false);
			oneMoreHP.gameObject.SetActive(false);

			// Looked up in every mode; the owned-mercenary steps below run only when it is found.
			PersistentDatasManager.Mercenary mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == user_mercenary_id);
			// If no branch matches, character keeps the value from the previous refresh.
			if(mIsShowingCastleBattleOpponent)
			{
				character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mCBOpponent.characterID);
				mGlobalCharacterID = character.merc_id;

			}
			else if(mIsShowingGlobalCharacter)
			{
				character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mGlobalCharacterID);
			}
			else if(mercenary != null)
			{
				character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mercenary.characterID);
				mGlobalCharacterID = character.merc_id;
			}
			if(mercenary != null)
			{
				// The first view of a mercenary adds its ID to the not-new list and saves it;
				// later views skip the save.
				if(!Singleton<PersistentDatasManager>.Instance.mMercenariesNotNew.Contains(user_mercenary_id))
				{
					Singleton<PersistentDatasManager>.Instance.mMercenariesNotNew.Add(user_mercenary_id);
					Singleton<PersistentDatasManager>.Instance.saveMercenariesNotNew();
				}
				if(evoButton != null)
				{
					evoButton.SetActive(true);
				}
				mercenary.isNew = 0;
				ATK.text = mercenary.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
				HP.text = mercenary.HP.ToString("N00", Utility.GetCurrentCultureInfo());
				SPD.text = mercenary.SPD.ToString();
				// merc_rarity is 1-based, so rarity 1 reads rarityName[0]; the lowercase name
				// selects the rarity's XP multiplier key in the level-up config.
				string rarityName = Utility.rarityName[character.merc_rarity - 1].ToLower();
				float jaugeMult = (int)Singleton<PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryXpLevelBase"][0][rarityName + "_evo_xp"];
				// XP grows with the square of the level: level L spans (L-1)²·mult to L²·mult.
				// With mult 100 and level 3 the span is 400 to 900, so 650 XP shows 50% and nextXp
				// shows 250.
				float jaugeMin = (mercenary.level - 1) * (mercenary.level - 1) * jaugeMult;
				float jaugeMax = mercenary.level * mercenary.level * jaugeMult;
				float pourcentage = ((mercenary.XP - jaugeMin) / (jaugeMax - jaugeMin)) * 100;
				Xp.text = System.Math.Floor(pourcentage).ToString("N00", Utility.GetCurrentCultureInfo()) + "%";
				// Level 40 is treated as the cap: the gauge and level number are hidden and the
				// max label is shown, while the gauge values are still set below.
				if (mercenary.level == 40) {
					levelMaxText.SetActive (true);
					levelTextContainer.SetActive (false);
					JaugeXp.gameObject.SetActive (false);
				} else {
					levelMaxText.SetActive (false);
					levelTextContainer.SetActive (true);
					Level.text = mercenary.level.ToString();
					JaugeXp.gameObject.SetActive (true);
				}
				JaugeXp.maxValue = jaugeMax - jaugeMin;
				JaugeXp.value = mercenary.XP - jaugeMin;
				nextXp.text = (jaugeMax - mercenary.XP).ToString("N00", Utility.GetCurrentCultureInfo());
				locked.isOn = mercenary.isLocked;
				locked.gameObject.SetActive(true);
				// A locked mercenary also gets its toggle selected in the scene's EventSystem,
				// which is found by the GameObject name EventSystem.
				if (mercenary.isLocked) {
					EventSystem system = GameObject.Find ("EventSystem").GetComponent<EventSystem> ();
					system.SetSelectedGameObject (locked.gameObject, new BaseEventData (system));
				}
				lockedImg.SetActive(mercenary.isLocked);
			}
			
			// Stays 0 when no character is resolved.
			int proc_cumul = 0;
			if(character != null)
			{
				// Counts the user's activated mercenaries with this exact character ID; the count
				// is shown as the duplicates number.
				Predicate<PersistentDatasManager.Mercenary> isGlobalCharac = Item => 
				{
					bool activated = true;
					return Item.characterID == character.merc_id && Item.isActivated == activated;
				};
				int merc_density = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll(isGlobalCharac).Count;
				doublons.text = string.Empty + merc_density;
				mercCost.text = string.Empty + character.merc_cost;

				// D2 pads the ID for text keys (7 gives 07), and D5 below pads it for sprite names
				// (00007).
				string id = character.merc_id.ToString("D2");
				evo.text = mMappingEvo[character.merc_evo];
				// The max evolution comes from CharacterManager and goes through the same mapping.
				evoMax.text = "/" + mMappingEvo[Singleton<CharacterManager>.Instance.GetMaxEvo(character.merc_id)];
				Name.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + id);
				mercBio.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_" + id + "_bio");
				id = character.merc_id.ToString("D5");
				fullscreen.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + id);
				icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_icon_" + id);

				// Base proc chance in whole percent, shared by both skills; merc_base_proc_value
				// 0.15 gives 15, and any fraction of a percent is truncated.
				proc_cumul = (int)(character.merc_base_proc_value * 100);
				if(character.merc_skill_id1 != 0)
				{
					containerProc1.SetActive(true);
					competenceTitle1.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id1);
					// The raw description is a template: xX becomes the translated skill size
					// term, and YY becomes a faction name once the skill record is found.
					competenceDesc1.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id1.ToString("D3"));
					competenceDesc1.text = competenceDesc1.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
					proc.gameObject.SetActive(true);
					proc.text = proc_cumul + "%";
					// Linear scan of GameManager.mSkills for the record with this skill ID,
					// stopping at the first match; with no match, the speciality label and the YY
					// placeholder are left as they were.
					for(int i=0; i<Singleton<GameManager>.Instance.mSkills.Count; i++)
					{
						if(Singleton<GameManager>.Instance.mSkills[i]["skill_id"] == (CotcSdk.Bundle)character.merc_skill_id1)
						{
							// Two speciality values hide the speciality label; its text is set
							// either way.
							if(Singleton<GameManager>.Instance.mSkills[i]["speciality"] == (CotcSdk.Bundle)"SPECIALITY_38" || Singleton<GameManager>.Instance.mSkills[i]["speciality"] == (CotcSdk.Bundle)"SPECIALITY_39")
								specSkill1.gameObject.SetActive(false);
							else
								specSkill1.gameObject.SetActive(true);
							specSkill1.text = LocalizationManager.GetTermTranslation("Skills/" + (string)Singleton<GameManager>.Instance.mSkills[i]["speciality"]); 
							
							// skill_target decides which faction replaces YY: the character's own
							// for AllyFaction, the previous one for EnemyFaction, and fixed
							// factions 1, 2 or 3 for the Ordo, EnemyOrdo and Kaoss targets.
							if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFaction")  
							{
								competenceDesc1.text = competenceDesc1.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_" + character.faction));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFaction")
							{
								// Steps back one faction and wraps: faction 2 gives 1, 3 gives 2,
								// and 1 gives 0, which becomes 3.
								int faction = character.faction - 1;
								if(faction == 0)
								{
									faction = 3;
								}
								competenceDesc1.text = competenceDesc1.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_" + faction));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionOrdo" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionOrdo")
							{
								competenceDesc1.text = competenceDesc1.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_1"));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionEnemyOrdo" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionEnemyOrdo")
							{
								competenceDesc1.text = competenceDesc1.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_2"));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionKaoss" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionKaoss")
							{
								competenceDesc1.text = competenceDesc1.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_3"));
							}
							break;
						}
					}
					
				}
				else
				{
					// Without a first skill the section shows the None term and hides the proc and
					// speciality labels.
					competenceTitle1.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
					competenceDesc1.text = string.Empty;
					containerProc1.SetActive(false);
					proc.text = "0%";
					proc.gameObject.SetActive(false);
					specSkill1.text = string.Empty;
					specSkill1.gameObject.SetActive(false);
				}
				// The second skill is filled the same way as the first.
				if(character.merc_skill_id2 != 0)
				{
					containerProc2.SetActive(true);
					competenceTitle2.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id2);
					competenceDesc2.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id2.ToString("D3"));
					competenceDesc2.text = competenceDesc2.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
					proc2.text = proc_cumul + "%";
					proc2.gameObject.SetActive(true);
					for(int i=0; i<Singleton<GameManager>.Instance.mSkills.Count; i++)
					{
						if(Singleton<GameManager>.Instance.mSkills[i]["skill_id"] == (CotcSdk.Bundle)character.merc_skill_id2)
						{
							specSkill2.text = LocalizationManager.GetTermTranslation("Skills/" + (string)Singleton<GameManager>.Instance.mSkills[i]["speciality"]);
							if(Singleton<GameManager>.Instance.mSkills[i]["speciality"] == (CotcSdk.Bundle)"SPECIALITY_38" || Singleton<GameManager>.Instance.mSkills[i]["speciality"] == (CotcSdk.Bundle)"SPECIALITY_39")
								specSkill2.gameObject.SetActive(false);
							else
								specSkill2.gameObject.SetActive(true);
							if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFaction")  
							{
								competenceDesc2.text = competenceDesc2.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_" + character.faction));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFaction")
							{
								// Same wrap as for the first skill: faction 1 maps to 3.
								int faction = character.faction - 1;
								if(faction == 0)
								{
									faction = 3;
								}
								competenceDesc2.text = competenceDesc2.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_" + faction));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionOrdo" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionOrdo")
							{
								competenceDesc2.text = competenceDesc2.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_1"));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionEnemyOrdo" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionEnemyOrdo")
							{
								competenceDesc2.text = competenceDesc2.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_2"));
							}
							else if(Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"EnemyFactionKaoss" || Singleton<GameManager>.Instance.mSkills[i]["skill_target"] == (CotcSdk.Bundle)"AllyFactionKaoss")
							{
								competenceDesc2.text = competenceDesc2.text.Replace("YY", LocalizationManager.GetTermTranslation("faction_3"));
							}
							break;
						}
					}
				}
				else
				{
					competenceTitle2.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
					competenceDesc2.text = string.Empty;
					containerProc2.SetActive(false);
					proc2.text = "0%";
					proc2.gameObject.SetActive(false);
					specSkill2.text = string.Empty;
					specSkill2.gameObject.SetActive(false);
				}
				iconProfession.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + character.class_id);
				textProfession.text = LocalizationManager.GetTermTranslation("class_" + character.class_id);
				textFaction.text = LocalizationManager.GetTermTranslation("faction_" + character.faction);
				iconFactions.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + character.faction);
				
				rarityText.text = LocalizationManager.GetTermTranslation("rarity_0" + character.merc_rarity);
				// Stars are children of powerStars in order; child i-1 is on when merc_power is at
				// least i, so power 3 with five children lights the first three.
				int count = powerStars.childCount;
				for(int i=1; i<=count; i++)
				{
					if(character.merc_power >= i)
					{
						powerStars.GetChild(i-1).gameObject.SetActive(true);
					}
					else
					{
						powerStars.GetChild(i-1).gameObject.SetActive(false);
					}
				}

				// The Animator on the parent of the fullscreen image runs only for characters with
				// merc_levitation 1.
				if(character.merc_levitation == 1)
				{
					fullscreen.transform.parent.GetComponent<Animator>().enabled = true;
				}
				else
				{
					fullscreen.transform.parent.GetComponent<Animator>().enabled = false;
				}
			}
			// Owned mode only: the weapon comes from the user's inventory through
			// mercenary.userWeaponID.
			if(!mIsShowingGlobalCharacter)
			{
				PersistentDatasManager.Weapon tmpWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == mercenary.userWeaponID);
				if(tmpWeapon != null)
				{
					weapon.UpdateInfos(tmpWeapon, false, false, 10);
					weapon.gameObject.SetActive(true);
					weapon.canPress = true;
					maskTapToAssign.SetActive(false);

					WeaponsManager.Weapon baseWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == tmpWeapon.weaponID);

					weaponATK.gameObject.SetActive(true);
					weaponHP.gameObject.SetActive(true);

					int eqATK = 0;
					int eqHP = 0;

					// Extra points are capped before use: with oneMoreATK 7, a cap of 5 and a
					// coefficient of 10, the label reads the weapon ATK plus 50 followed by (+5).
					int actualOTK = Mathf.Min(tmpWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
					int actualOHP = Mathf.Min(tmpWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);
					eqATK = actualOTK * WeaponsManager.oneMoreATKCoeff;
					eqHP = actualOHP * WeaponsManager.oneMoreHPCoeff;

					weaponATK.text = "+" + (tmpWeapon.ATK + eqATK).ToString("N00", Utility.GetCurrentCultureInfo());
					if(tmpWeapon.oneMoreATK > 0)
						weaponATK.text += " (+" + actualOTK + ")";

					weaponHP.text = "+" + (tmpWeapon.HP + eqHP).ToString("N00", Utility.GetCurrentCultureInfo());
					if(tmpWeapon.oneMoreHP > 0)
						weaponHP.text += " (+" + actualOHP + ")";

					// The bonus labels are shown, and their animators fired, only when the extra
					// point count is positive.
					if (oneMoreATK != null) {
						if(tmpWeapon.oneMoreATK > 0)
						{
							oneMoreATK.gameObject.SetActive(true);
							oneMoreATK.text = string.Format("+{0} (+{1})", eqATK, actualOTK);
							oneMoreATKAnimator.SetTrigger(oneMoreATKTrigger);
						}
						else
						{
							oneMoreATK.gameObject.SetActive(false);
						}
					}

					if (oneMoreHP != null) 
					{
						if(tmpWeapon.oneMoreHP > 0)
						{
							oneMoreHP.gameObject.SetActive(true);
							oneMoreHP.text = string.Format("+{0} (+{1})", eqHP, actualOHP);
							oneMoreHPAnimator.SetTrigger(oneMoreHPTrigger);
						}
						else
						{
							oneMoreHP.gameObject.SetActive(false);
						}
					}

					// Skill proc labels show the base rate. The cumul labels show base plus the
					// weapon's procRate when the weapon family matches the character's for that
					// slot and is not 0.
					proc.text = proc_cumul + "%";
					proc2.text = proc_cumul + "%";
					if(baseWeapon.m_weapon_family1 == character.m_weapon_family1 && baseWeapon.m_weapon_family1 != 0)
					{
						proc_cumul += (int)tmpWeapon.procRate;
						textProcCumul[0].SetActive(true);
						textProcCumulPercent[0].text = proc_cumul + "%";
					}
					// proc_cumul is reset to the base value so the second slot does not inherit
					// the first slot's bonus; with base 15 and procRate 10, each matching slot
					// shows 25%.
					proc_cumul = (int)(character.merc_base_proc_value * 100);
					if(baseWeapon.m_weapon_family2 == character.m_weapon_family2 && baseWeapon.m_weapon_family2 != 0)
					{
						proc_cumul += (int)tmpWeapon.procRate;
						textProcCumul[1].SetActive(true);
						textProcCumulPercent[1].text = proc_cumul + "%";
					}
				}
				else
				{
					weapon.gameObject.SetActive(false);
					weaponATK.gameObject.SetActive(false);
					weaponHP.gameObject.SetActive(false);
					// With no weapon equipped, the tap-to-assign mask is shown unless the
					// character was just won from a pack.
					if(!comeFromBuyPack)
					{
						maskTapToAssign.SetActive(true);
					}
					else
					{
						maskTapToAssign.SetActive(false);
					}
				}
			}
			// Opponent stats overwrite whatever earlier steps wrote; the XP fields show zero and
			// the lock controls are hidden because the opponent is not owned.
			if(mIsShowingCastleBattleOpponent)
			{
				ATK.text = mCBOpponent.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
				HP.text = mCBOpponent.HP.ToString("N00", Utility.GetCurrentCultureInfo());
				SPD.text = mCBOpponent.SPD.ToString();
				Xp.text = "0";
				Level.text = mCBOpponent.level.ToString();
				JaugeXp.maxValue = 1;
				JaugeXp.value = 0;
				nextXp.text = "0";
				locked.gameObject.SetActive(false);
				lockedImg.SetActive(false);
				// weaponID -1 means the opponent has no weapon.
				if(mCBOpponent.weapon.weaponID != -1)
				{
					WeaponsManager.Weapon baseWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == mCBOpponent.weapon.weaponID);
					weapon.UpdateInfos(baseWeapon, false, false, 12);
					weapon.gameObject.SetActive(true);
					maskTapToAssign.SetActive(false);

					weaponATK.gameObject.SetActive(true);
					weaponHP.gameObject.SetActive(true);

					weaponATK.text = " + " + mCBOpponent.weapon.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
					weaponHP.text = " + " + mCBOpponent.weapon.HP.ToString("N00", Utility.GetCurrentCultureInfo());

					// Cumulated proc per slot starts from the base value each time, as in the
					// owned branch.
					proc.text = proc_cumul + "%";
					proc2.text = proc_cumul + "%";
					if(baseWeapon.m_weapon_family1 == character.m_weapon_family1)
					{
						proc_cumul += mCBOpponent.weapon.procRate;
						textProcCumul[0].SetActive(true);
						textProcCumulPercent[0].text = proc_cumul.ToString() + "%";
					}
					proc_cumul = (int)(character.merc_base_proc_value * 100);
					if(baseWeapon.m_weapon_family2 == character.m_weapon_family2)
					{
						proc_cumul += mCBOpponent.weapon.procRate;
						textProcCumul[1].SetActive(true);
						textProcCumulPercent[1].text = proc_cumul.ToString() + "%";
					}
				}
				else
				{
					weaponATK.gameObject.SetActive(false);
					weaponHP.gameObject.SetActive(false);
					weapon.gameObject.SetActive(false);
					maskTapToAssign.SetActive(false);
				}
			}
			else if(mIsShowingGlobalCharacter)
			{
				// maxStats shows the character's max ATK and HP, with AsInt(0) giving 0 for a
				// missing key, and swaps the gauge for the max level label.
				if(maxStats)
				{
					CotcSdk.Bundle tmpBundle = Singleton<CharacterManager>.Instance.GetMaxStats(character.merc_id);
					ATK.text = tmpBundle["ATK"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());
					HP.text = tmpBundle["HP"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());
					levelMaxText.SetActive (true);
					levelTextContainer.SetActive (false);
					JaugeXp.gameObject.SetActive (false);
				}
				else
				{
					ATK.text = character.merc_base_atk.ToString("N00", Utility.GetCurrentCultureInfo());
					HP.text = character.merc_base_hp.ToString("N00", Utility.GetCurrentCultureInfo());
					levelMaxText.SetActive (false);
					levelTextContainer.SetActive (true);
					JaugeXp.gameObject.SetActive (true);
				}
				SPD.text = character.merc_base_spd.ToString();
				weaponATK.gameObject.SetActive(false);
				weaponHP.gameObject.SetActive(false);
				weapon.gameObject.SetActive(false);
				maskTapToAssign.SetActive(false);
				// The catalog view is shown as a level 1 character with no XP. At level 1 the span
				// is 0 to mult, so the gauge maximum and the XP to next level both equal the
				// rarity multiplier.
				Xp.text = "0";
				Level.text = "1";
				string rarityName = Utility.rarityName[character.merc_rarity - 1].ToLower();
				JaugeXp.maxValue = (int)Singleton<PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryXpLevelBase"][0][rarityName + "_evo_xp"];
				JaugeXp.value = 0;
				nextXp.text = ((int)JaugeXp.maxValue).ToString("D");
				locked.gameObject.SetActive(false);
				lockedImg.SetActive(false);
				// There is no weapon in this mode, so the proc labels show only the base rate and
				// the cumul labels stay hidden.
				proc.text = ((int)(character.merc_base_proc_value * 100)) + "%";
				proc2.text = ((int)(character.merc_base_proc_value * 100)) + "%";
				textProcCumul[0].SetActive(false);
				textProcCumul[1].SetActive(false);

				if(showFromSpecial)
				{
					int special_id = 0;
					// Scans merc_id_1, merc_id_2 and onward until a key is missing, comparing each
					// with the base evolution of the shown character, so any evolution of a
					// featured character finds its weapon_id_i.
					for(int i=1; Singleton<EventManager>.Instance.mSpecialsShop.Has("merc_id_" + i); i++)
					{
						if((int)Singleton<EventManager>.Instance.mSpecialsShop["merc_id_" + i] == Singleton<CharacterManager>.Instance.GetBaseEvo(mGlobalCharacterID).merc_id)
						{
							special_id = Singleton<EventManager>.Instance.mSpecialsShop["weapon_id_" + i].AsInt(0);
							break;
						}
					}
					// special_id stays 0 when nothing matched, and then no weapon is shown.
					if(special_id != 0)
					{
						WeaponsManager.Weapon baseWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == special_id);
						weapon.UpdateInfos(baseWeapon, false, false, 13);
						weapon.gameObject.SetActive(true);
						maskTapToAssign.SetActive(false);
						weapon.canPress = true;
					}
					else
					{
						weapon.gameObject.SetActive(false);
					}
				}
			}

			// Edge event
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// The raid event's edge_config lists mercenary IDs that are compared with the base
				// evolution, so every evolution of a listed character shows the bonus. On a match,
				// the shown character's ID is stored in the static PopupEdgeDetails.characterID.
				CharacterManager.Character baseCharacter = Singleton<CharacterManager>.Instance.GetBaseEvo(character.merc_id);
				if(Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().FindIndex(Item => Item == baseCharacter.merc_id) != -1)
				{
					PopupEdgeDetails.characterID = character.merc_id;
					edgeBonusContainer.SetActive(true);
				}
				else
				{
					edgeBonusContainer.SetActive(false);
				}
			}
			else
			{
				edgeBonusContainer.SetActive(false);
			}

			// LockUnlockMercenary and the paging methods clear this flag, and BackTrigger and
			// LockUnlockMercenary ignore input until it is set here again.
			isReady = true;
		}

		/// <summary>
		/// Opens the weapon list to change the weapon, unless the character was just won from a
		/// pack or its team is in use for a quest. In both of those cases an OK-only general popup
		/// is shown, and its button only hides the popup.
		/// </summary>
		public void ShowWeaponsList()
		{
			if(comeFromBuyPack)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Mercenary_Not_Active_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Mercenary_Not_Active_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popupScript.SetCallbackLeft( delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				Singleton<MenuManager>.Instance.ShowPopup(popupScript);
				return;
			}

			// Find returns the first team whose slots contain this mercenary ID, or null when it
			// is in none, which lets the change through.
			PersistentDatasManager.Team tmpTeam = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.slots.Contains(user_mercenary_id));
			if (tmpTeam != null && tmpTeam.isUsedForQuest) {
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL); 
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popupScript.SetCallbackLeft(delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				Singleton<MenuManager>.Instance.ShowPopup(popupScript);

				return;
			}
				// Sets WeaponBoxMenu's static state before the list opens.
				WeaponBoxMenu.menuStateWeapons = 6;
				WeaponsListMenu weaponMenu = (WeaponsListMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_LIST_MENU);
				Singleton<MenuManager>.Instance.ShowMenu(weaponMenu);
		}

		public void ShowWeaponDetails()
		{
			PersistentDatasManager.Mercenary mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == user_mercenary_id);
			// userWeaponID -1 means no weapon is equipped, so nothing opens.
			if(mercenary.userWeaponID == -1) {
				return;
			}
			WeaponDetailsMenu weaponMenu = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
			weaponMenu.user_weapon_id = mercenary.userWeaponID;
			Singleton<MenuManager>.Instance.ShowMenu(weaponMenu);
		}

		public override void BackTrigger()
		{
			// Input is ignored while a refresh or lock request is pending, or while isLocked()
			// reports true.
			if(!isReady || isLocked())
				return;
			
			// Back from a pack draw or the buy menu returns to the buy menu, and back from an
			// evolution confirmation returns to the evolve list. Any other recorded caller is
			// shown again, and with nothing recorded the base behaviour applies.
			if(lastMenuNotWeapon != string.Empty && (lastMenuNotWeapon == typeof(PackDrawAnim).Name || lastMenuNotWeapon == MenuManager.BUY_MENU))
			{
				Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
			}
			else if(lastMenuNotWeapon != string.Empty && lastMenuNotWeapon == typeof(CharacterEvolveConfirm).Name)
			{
				Singleton<MenuManager>.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_EVOLVE);
			}
			else if(lastMenuNotWeapon != string.Empty)
			{
				Singleton<MenuManager>.Instance.ShowMenu(lastMenuNotWeapon);
			}
			else
			{
				base.BackTrigger();
			}
		}

		public void LockUnlockMercenary()
		{
			// Acts only for an owned mercenary when no request is pending; isReady stays false
			// until UpdateContent runs again.
			if(user_mercenary_id != -1 && isReady)
			{
				isReady = false;
				Singleton<CharacterManager>.Instance.LockUnlockMercenary(user_mercenary_id);
			}
		}

		public void ShowNextMercenary()
		{
			BuyPackMenu tmpBuyMenu = (BuyPackMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.BUY_MENU);
			// Steps forward through the pack's characters, wrapping from the last one to index 0.
			// FindLast picks the most recently added owned mercenary of that character; if none is
			// owned, the index still moves but the page is not refreshed.
			mCurrentIndexMercInPack++;
			if(mCurrentIndexMercInPack >= tmpBuyMenu.characterIDWin.Count)
			{
				mCurrentIndexMercInPack = 0;
			}
			int characterID = (int)tmpBuyMenu.characterIDWin[mCurrentIndexMercInPack];
			PersistentDatasManager.Mercenary mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindLast(Item => Item.characterID == characterID);
			mIsShowingGlobalCharacter = false;
			if(mercenary != null)
			{
				isReady = false;
				user_mercenary_id = mercenary.ID;
				UpdateContent();
			}
		}

		public void ShowPreviousMercenary()
		{
			BuyPackMenu tmpBuyMenu = (BuyPackMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.BUY_MENU);
			// Mirror of ShowNextMercenary, wrapping from index 0 to the last entry.
			mCurrentIndexMercInPack--;
			if(mCurrentIndexMercInPack < 0)
			{
				mCurrentIndexMercInPack = tmpBuyMenu.characterIDWin.Count - 1;
			}
			int characterID = (int)tmpBuyMenu.characterIDWin[mCurrentIndexMercInPack];
			PersistentDatasManager.Mercenary mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindLast(Item => Item.characterID == characterID);
			mIsShowingGlobalCharacter = false;
			if(mercenary != null)
			{
				isReady = false;
				user_mercenary_id = mercenary.ID;
				UpdateContent();
			}
		}

		public void HideContextualTuto()
		{
			// Removes the contextual tutorial prefab, hides its object and re-enables the buttons.
			contextualTuto.DestroyPrefab();
			contextualTuto.gameObject.SetActive(false);
			TutorialManager.ActiveAllButtons();
		}

		public void ShowPairingPassive()
		{
			// Pairing is looked up by the catalog ID resolved in UpdateContent.
			Page_PassiveDiscovery.ShowPairingFromMercenary(mGlobalCharacterID);
		}

		public void GotoEvo()
		{
			// Only positive user mercenary IDs are passed to the evolution confirm page, through
			// GameManager.userMercenaryIdToEvolve.
			if(user_mercenary_id > 0)
			{
				Singleton<GameManager>.Instance.userMercenaryIdToEvolve = user_mercenary_id;
				Singleton<MenuManager>.Instance.ShowMenu(typeof(CharacterEvolveConfirm).Name);
			}
			
		}
	}
}
