/*
 * Builds the quest result page shown after a quest fight. On Enter it reads QuestManager's current
 * quest and loot data to fill the crown, the team slots with XP gains, MVP halos, loot counters,
 * the quest-drop icon, triggered achievements and weapon chests. Once the open animation sets
 * IsReady, Update runs a small state machine: it waits, animates the XP bars through the
 * DisplayXPProgress coroutine, marks the MVPs, reveals the weapon chests one at a time through
 * ShowWeapon, and then lets ShowWaitLeave pick the buttons from the tutorial step and the
 * raid-boss state. Done, Restart and GotoRaid all go through takeRewards, whose server callback
 * ConfirmQuit either moves the tutorial on or calls WaitCreateQuest to choose the next quest and
 * navigate.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;
using TMPro;
using System;
using UnityEngine.UI;

namespace BraneBex
{
//Page RewardQuest result
public class QuestResultPageDrop : Page
{
    /// <summary>
    /// Gates Update. Only AnimationOpenEnded, and ShowWeapon when no popup follows, set it to true.
    /// EnterInit, Done, ShowWaitLeave and the chest reveal clear it, and the state machine pauses
    /// while it is false.
    /// </summary>
    protected bool IsReady;

//#### Accessible from Unity Editor ####
    public TMP_Text defeatOrVictoryTitle;
    public Image crown;
    
    /// <summary>
    /// Five slot buttons taken in Awake from the first five children of mercSlots. Here and in
    /// every array below, the index is the team slot index.
    /// </summary>
    private ButtonCharacterList[] mercenaries;
    /// <summary>
    /// Its first five entries are replaced in Awake by the PICTO_CHAR animators found under
    /// GROUP_LEVELUP, so the array assigned in the inspector must already have at least five
    /// elements.
    /// </summary>
    public Animator[] levelUpMercs;
    private GameObject[] fxLevelUpMercs;
    
    /// <summary>
    /// One MVP halo per slot. Its TMP_Text child is tinted with colorMVPAttack or colorMVPDamage,
    /// depending on which title the slot won.
    /// </summary>
    private GameObject[] pictoMVPMercs;
    public Color colorMVPAttack;
    public Color colorMVPDamage;
    
    public GameObject mercSlots;
    
    public GameObject SlotLoots;
    protected Text[][] linesTextLoot;
    protected Image[] linesIconsLoot;
    
    public GameObject SlotAchievements;
    /// <summary>
    /// One Text array per achievement row. Child 0 of SlotAchievements is treated as the title, so
    /// entry i belongs to child i+1.
    /// </summary>
    private Text[][] linesTextAchievement;
    public GameObject achievementTitle;
    
    public GameObject weaponsLootGroup;
    /// <summary>
    /// Chest FX per weapon slot. It is created only when weaponsLootGroup is assigned, so every use
    /// of it sits behind that same check.
    /// </summary>
    protected GameObject[] weaponsLootFX;
    /// <summary>
    /// Four weapon reward buttons. Slot i shows the weapon of questDescription[i]; ShowWeapon
    /// relies on this when it reveals slot currentWeaponDropped.
    /// </summary>
    public ButtonWeaponList[] weaponsLoot;
    /// <summary>
    /// Closed chest drawn over a weapon slot until ShowWeapon reveals it. It is shown at once only
    /// when no replay has been viewed.
    /// </summary>
    public GameObject[] chestRewards;
    public Image[] chestImage;
    
    public GameObject chestsLostLoot;
    /// <summary>
    /// Three defeat counters in the order wood, silver and gold, matching the nbChests indexes
    /// built in DisplayWeaponsLoot.
    /// </summary>
    public GameObject[] chestLostType;
    public Text[] chestLostTypeNumber;
    public Text[] chestLostTypeText;
    
    public Animator transitionWhite;
    public GameObject retryButton;
    public GameObject doneButton;
    public GameObject replayButton;
    public GameObject restartButton;

    /// <summary>
    /// Replay sets it and OnRetry and a successful ConfirmQuit clear it. While it is true, the page
    /// shows level-ups, MVPs and weapon icons straight away, and AnimationOpenEnded jumps directly
    /// to WaitLeave.
    /// </summary>
    public bool haveViewReplay;

    /// <summary>
    /// Index into questDescription and into the weapon slot arrays of the next chest to handle in
    /// the DisplayChests state.
    /// </summary>
    protected int currentWeaponDropped;
#region INTERNAL_VARIABLES
//#### Internal Variables ####
    private enum States
    {
		/// <summary>
		/// States run from top to bottom. Update does nothing in DisplayMercLevelUp; the XP
		/// coroutine moves the page on to DisplayMVP when it finishes.
		/// </summary>
		WaitEnter,
    	DisplayMercLevelUp,
		DisplayMVP,
    	DisplayChests,
		WaitLeave
	};
    
    //states current page
    private States mStates;
    
    //displayProgressionTimer
    private float displayLevelUp = 2f;
    /// <summary>
    /// Countdown before each chest check. EnterInit sets it to waitTimeBetweenChest and WaitEnter
    /// sets it to waitTimeShowChest. Once it reaches zero nothing resets it, so chests after the
    /// first are paced only by the wait inside ShowWeapon.
    /// </summary>
    private float timerShowChest = 0.5f;
    public float waitTimeShowChest = 0.5f;
    public float waitTimeBetweenChest = 0.2f;
    public float waitTimeBetweenMercLevelUp = 0.5f;
    /// <summary>
    /// Seconds needed to fill one whole bar. Fill speed is the slider's maxValue divided by this
    /// value: a bar of 400 XP with 2 s fills at 200 XP per second.
    /// </summary>
    [RangedTooltip("Temps en secondes pour afficher la progression des XP de 0 à maxValue", 0.1f, 2f)]
    public float displayXpSpeed = 2f;
    /// <summary>
    /// ID of the quest team found in DisplayMercenaries. OnRestart hands it back to QuestManager so
    /// the restarted quest uses the same team.
    /// </summary>
    private int teamId;
#endregion
    
    //Which drop result was rewarded at the current time
    public ButtonCharacterList iconQuestDropMerc;
    public ButtonWeaponList iconQuestDropWeapon;
    
    /// <summary>
    /// First-fight tutorial overlay. EnterInit and HideTuto both hide it.
    /// </summary>
    public GameObject firstTuto;
    
    public GameObject firstTutoTextTouchContinue;
    public GameObject firstTutoTeacherMerc;
    
    /// <summary>
    /// Tutorial panel shown by ShowWaitLeave at the SHOW_FAST_FORWARD_QUEST_2 step.
    /// HideSecondTutoDiagram hides it and leaves only the replay stroke visible.
    /// </summary>
    public ContextualTutorial secondtuto;
    public GameObject secondTutoBlackMask;
    public GameObject secondTutoStrokeReplay;

    /// <summary>
    /// Each one is shown once per player. They are keyed by nameID and by nameID + "2" through
    /// TutorialManager's seen flags.
    /// </summary>
    public ContextualTutorial contextualTuto;
    public ContextualTutorial contextualTuto2;

    public GameObject buttonOkReplay;
    public GameObject buttonBossList;

#region INIT_FUNCTIONS    
    public override void Awake()
    {
        // A page still carrying the default name takes the mission-rewards popup id. This happens
        // before base.Awake runs.
        if(this.nameID == "MENU_DEFAULT")
        {
            this.nameID = MenuManager.POPUP_MISSION_REWARDS;
        }
        base.Awake();
        
        showHideLoading = false;

        //Init Characters
        mercenaries = new ButtonCharacterList[5];
        fxLevelUpMercs = new GameObject[5];
        pictoMVPMercs = new GameObject[5];
        if (weaponsLootGroup != null)
		{
        	weaponsLootFX = new GameObject[4];
		}
		
		
		Transform levelUpParent = transform.Find("GROUP_LEVELUP");
		Transform fxChestParent = transform.Find("GROUP_FX_CHEST");
        
		Transform slotLevel = null;
		
        for(int i=0; i<5; i++)
        {
            //Mercenaries
            slotLevel = mercSlots.transform.GetChild(i);
            mercenaries[i] = slotLevel.GetComponentInChildren<ButtonCharacterList>();
            mercenaries[i].icon.sprite = null;
			
            //fxLevelUp
            fxLevelUpMercs[i] = levelUpParent.Find("SLOT_0"+(i+1)+"/FX_LVLUP_CHAR_"+(i+1)).gameObject;
            fxLevelUpMercs[i].SetActive(false);
            
            //halo MVP
            pictoMVPMercs[i] = levelUpParent.Find("SLOT_0"+(i+1)+"/HALO_"+(i+1)).gameObject;
            pictoMVPMercs[i].SetActive(false);
            
            //Level up image
            levelUpMercs[i] = levelUpParent.Find("SLOT_0"+(i+1)+"/PICTO_CHAR_"+(i+1)).GetComponent<Animator>();
			levelUpMercs[i].gameObject.SetActive(false);
        }
        
		// Four weapon slots are hard-coded. The FX lookup needs weaponsLootGroup, because
		// weaponsLootFX exists only when that group is set.
		if(weaponsLoot != null)
		{
			if (weaponsLootGroup != null)
			{
				for(int i=0; i<4; i++)
				{
					//Weapons
					weaponsLoot[i].icon.sprite = null;

		            //chestFX
		            weaponsLootFX[i] = weaponsLootGroup.transform.Find("GameObject/GROUP_ITEMS/SLOT_0"+(i+1)+"/FX_CHEST").gameObject;
		            weaponsLootFX[i].SetActive(false);
				}
			}
		}

		if (SlotAchievements != null)
		{
			int childCount2 = SlotAchievements.transform.childCount;
			// Child 0 is skipped as the title row, and the array has one entry per remaining
			// child, so child j fills entry j-1. An entry stays null if achievementTitle sits at a
			// later position.
			linesTextAchievement = new Text[childCount2-1][];
			Transform achievement;
			for (int j = 1; j < childCount2; j ++)
			{
				achievement = SlotAchievements.transform.GetChild(j);
				if(achievement.gameObject != achievementTitle)
				{
					linesTextAchievement[j-1] = achievement.GetComponentsInChildren<Text>();
				}
			}
		}
        // The tutorial overlays and every action button start hidden. AnimationOpenEnded,
        // ShowWaitLeave and the tutorial callbacks later decide which ones appear.
        contextualTuto.gameObject.SetActive(false);
        contextualTuto2.gameObject.SetActive(false);

        doneButton.SetActive(false);
        
        if(replayButton != null)replayButton.SetActive(false);
        if(retryButton != null)retryButton.SetActive(false);
        if(restartButton != null)restartButton.SetActive(false);
        if(buttonBossList!=null)buttonBossList.SetActive(false);
        IsReady = false;
        
    }
    
    
    public override void Start()
    {
        base.Start();
        
        // Clears IsReady again after the base Start, so Update stays idle until the open animation
        // ends.
        IsReady = false;
    }
    
#endregion
#region ENTER_LEAVE
    //Page is shown
    public override void Enter()
    {
        base.Enter();

		// Everything after base.Enter runs inside this try. Any exception leaves the page partly
		// filled, queues the Support popup for when a connection is available, and records a
		// custom Crashlytics exception tagged with the selected environment's name.
		try {
	        EnterInit();

	        if(QuestManager.Instance.mActualQuest != null)
	        {
	        	// The result sections are filled only when the current quest is not running and
	        	// its isInvalid flag is set. In every other case only the resets in EnterInit
	        	// apply.
	        	if(QuestManager.Instance.mActualQuest.isRunning == false && QuestManager.Instance.mActualQuest.isInvalid)
		        {
					DisplayCrownResult();
		    
					DisplayMercenaries();
					
					if (SlotLoots != null)
					{
		                // Passes the child count minus two. DisplayLoots computes the same limit
		                // itself from the container it is given.
		                DisplayLoots(SlotLoots, SlotLoots.transform.childCount-2);
					}
					else
					{
						DisplayLoots(null, 0);
					}

					DisplayQuestDrop();
					
					// DisplayAchievements runs before DisplayWeaponsLoot. On a defeat the weapons
					// step then hides SlotAchievements, so achievements appear only after a win.
					DisplayAchievements(SlotAchievements);
					
					DisplayWeaponsLoot();
				}
		    	// The white transition animator is disabled here, and ShowWeapon enables it again
		    	// only for a weapon popup.
		    	transitionWhite.enabled = false;
	    	}
	    }
		catch (Exception e) 
			{
			GameManager.Instance.WaitForConnection(delegate {
				MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
			});
			
			string card = CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Quest Drop Page";
			string msg = ""+e.Message;
			Fabric.Crashlytics.Crashlytics.RecordCustomException(card, msg, "");
		}
		
    }

    protected virtual void EnterInit()
    {
        if(buttonBossList != null)buttonBossList.SetActive(false);
        // Resets the per-visit flags, so reopening the page replays the full sequence and does not
        // keep a restart or raid choice from an earlier visit.
        willGotoRaidBoss = false;
        IsReady = false;
        
        // Selects the page transition: index 1 when the page was reached from the quest fight
        // menu, 0 otherwise.
        if(MenuManager.Instance.LastMenu == typeof(FightMenu2).Name)//quest fight
        {
            animator.SetInteger("TransitionIndex", 1);    
        }
        else
        {
            animator.SetInteger("TransitionIndex", 0);   
        }

        mStates = States.WaitEnter;
        
        // This value is overwritten with 1 by AnimationOpenEnded. Because Update is idle until
        // then, the WaitEnter countdown normally starts from 1 second.
        displayLevelUp = 3f;
        timerShowChest = waitTimeBetweenChest;

        currentWeaponDropped = 0;
        wantToRestart = false;
        //Reset animation white
        transitionWhite.gameObject.SetActive(false);
        
        firstTuto.SetActive(false);
    }
    
    protected virtual void DisplayCrownResult()
    {
	    // The title and crown sprite depend only on haveWin.
	    if(QuestManager.Instance.mActualQuest.haveWin)
	    {
		    defeatOrVictoryTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_CROWN_VIC", false);
		    crown.sprite = ResourceManager.Instance.GetSprite("PICTO_RESULT_VICTORY_Small");
	    }
	    else
	    {
		    defeatOrVictoryTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_CROWN_DEFEAT", false);
		    crown.sprite = ResourceManager.Instance.GetSprite("PICTO_RESULT_DEFEAT_Small");
		}
    }
    
    protected virtual void DisplayMercenaries()
    {
        // Hides all five slots and their FX, halos and level-up pictos first, so slots with no
        // fighter in them stay hidden.
        for(int i=0; i<5; i++)
        {
            mercSlots.transform.GetChild(i).gameObject.SetActive(false);
			fxLevelUpMercs[i].SetActive(false);
			pictoMVPMercs[i].SetActive(false);
			if(levelUpMercs[i] != null)
			{
				levelUpMercs[i].gameObject.SetActive(false);
				levelUpMercs[i].transform.parent.gameObject.SetActive(false);
			}
        }
        
        // The team used is the first saved team that is flagged isUsedForQuest and whose chapter
        // and quest ids match the current quest. With no such team, every slot stays hidden and no
        // MVP is marked.
        PersistentDatasManager.Team team = PersistentDatasManager.Instance.mUserTeams.Find(delegate(PersistentDatasManager.Team Item)
        {
            return Item.isUsedForQuest && Item.chapterId == QuestManager.Instance.chapterId
                && Item.questId == QuestManager.Instance.questId;
        });
        
        if(team != null)
        {
            //find used team and fill slots
            int iMerc = 0;
            teamId = team.ID;
            foreach(QuestManager.ActualSubQuestCharacters mercenary in QuestManager.Instance.mActualQuest.resultCharacters)
            {
            	// Only the player's side passes this test: own mercenaries that are not
            	// mind-controlled, or non-mercenaries whose isMindControlled is above zero. iMerc
            	// counts only fighters that pass this test and also sit in the first five team
            	// slots, and it indexes mercenaryRewards, so the k-th such fighter gets the k-th
            	// reward.
            	if ((mercenary.isMercenary && mercenary.isMindControlled==0) || (!mercenary.isMercenary && mercenary.isMindControlled>0))
            	{
					int iMercSlot = team.slots.IndexOf(mercenary.ID);
					if(iMercSlot != -1 && iMercSlot < 5)
					{
						mercenaries[iMercSlot].UpdateInfos(mercenary, false, true, true, true, true, 0);
						// At level 40 or above, the XP line, slider and info zone are hidden.
						if(mercenaries[iMercSlot].mercenary.level >= 40)
						{
							mercenaries[iMercSlot].slotInfo1LineXP.SetActive(false);
							mercenaries[iMercSlot].info1LineLifeSlider.gameObject.SetActive(false);
							mercenaries[iMercSlot].zoneInfo1Line.SetActive(false);
						}
						mercSlots.transform.GetChild(iMercSlot).gameObject.SetActive(true);
						mercenaries[iMercSlot].canPress = false;
	                    // The XP gain is rounded down for display, so 12.7 shows as +12.
	                    mercenaries[iMercSlot].info1LineXP.text = "+"+System.Math.Floor(QuestManager.Instance.mActualQuestLoots.mercenaryRewards[iMerc].XP);
	                    mercenaries[iMercSlot].levelUp.SetActive(false);
	                    levelUpMercs[iMercSlot].transform.parent.gameObject.SetActive(true);

	                    //Weapon one More
						if(mercenaries[iMercSlot].mercenary.userWeaponID != -1)
						{
							PersistentDatasManager.Weapon weapon = PersistentDatasManager.Instance.mUserWeapons.Find(delegate(PersistentDatasManager.Weapon Item)
							{
							    return Item.ID == mercenaries[iMercSlot].mercenary.userWeaponID;
							});
							if (weapon != null)
							{
			                    // Each weapon bonus is capped at the WeaponsManager maximum and
			                    // then the two are added. With ATK 7 against a cap of 5 and HP 3,
			                    // the label reads "+8".
			                    int atk = Mathf.Min(weapon.oneMoreATK,WeaponsManager.oneMoreATKMax);
			                    int hp = Mathf.Min(weapon.oneMoreHP,WeaponsManager.oneMoreHPMax);
			                    if( atk > 0  || hp > 0) 
			                    {
			                        mercenaries[iMercSlot].oneMoreFeatureText.gameObject.SetActive(true);
			                        mercenaries[iMercSlot].oneMoreFeatureText.text = "+"+(atk+hp);
			                    }
			                    else
			                    {
			                        mercenaries[iMercSlot].oneMoreFeatureText.gameObject.SetActive(false);
			                    }
			                }
			            }
			            else
			            {
			                mercenaries[iMercSlot].oneMoreFeatureText.gameObject.SetActive(false);
			            }

	                    //Merc Lvl up
	                    if(haveViewReplay && iMerc < QuestManager.Instance.mActualQuestLoots.mercenaryRewards.Count && 
	                    	QuestManager.Instance.mActualQuestLoots.mercenaryRewards[iMerc].levelUp != 0)
	                    {
	                        fxLevelUpMercs[iMercSlot].SetActive(false);
							if(levelUpMercs[iMercSlot] != null)
							{
		                        levelUpMercs[iMercSlot].gameObject.SetActive(true);
		                        levelUpMercs[iMercSlot].enabled = false;
							}
		                    PersistentDatasManager.Mercenary m = PersistentDatasManager.Instance.mUserMercenaries.Find(delegate(PersistentDatasManager.Mercenary Item)
							{
							    return Item.ID == mercenary.ID;
							});
		                    if(m != null)
		                    {
		                    	mercenaries[iMercSlot].levelUp.SetActive(true);
		                    	mercenaries[iMercSlot].levelUp.transform.Find("VALUE_1").GetComponent<Text>().text = ""+m.level;
		                    	mercenaries[iMercSlot].levelUp.transform.Find("VALUE_2").GetComponent<Text>().text = ""+(m.level + QuestManager.Instance.mActualQuestLoots.mercenaryRewards[iMerc].levelUp);
							}
	                    }
	                    iMerc ++;
	                }
				}
            }
            
            //Find MVP
            if(haveViewReplay)
            {
	            // The first pass picks the highest positive totalAttack. The second pass picks the
	            // highest positive totalDamage, skipping the attack MVP so that one fighter cannot
	            // hold both titles. Ties keep the earlier index because the comparison is strict.
	            // For example, attacks [50, 80] and damages [0, 30] give index 1 for attack and no
	            // damage MVP. The search covers every result character, so a winner who is not in
	            // the first five team slots gets no halo.
	            int MVPAttackIndex = -1;
	            int MVPDamageIndex = -1;
	            double MVPAttack = -1;
	            double MVPDamage = -1;
	            for(int i=0; i <QuestManager.Instance.mActualQuest.resultCharacters.Count; i++)
	            {
	                if(QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack > 0 &&
	                    QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack > MVPAttack && i!=MVPDamageIndex)
	                {
	                    MVPAttackIndex = i;
	                    MVPAttack = QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack;
	                }
	            }
	            
	            for(int i=0; i <QuestManager.Instance.mActualQuest.resultCharacters.Count; i++)
	            {
	                if(QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage > 0 &&
	                    QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage > MVPDamage && i!=MVPAttackIndex)
	                {
	                    MVPDamageIndex = i;
	                    MVPDamage = QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage;
	                }
	            }

            	if(MVPAttackIndex != -1)
				{
					int iMercSlot = team.slots.IndexOf(QuestManager.Instance.mActualQuest.resultCharacters[MVPAttackIndex].ID);
					if(iMercSlot != -1 && iMercSlot < 5)
					{
			            pictoMVPMercs[iMercSlot].SetActive(true);
			            pictoMVPMercs[iMercSlot].transform.GetComponentInChildren<TMP_Text>().color = colorMVPAttack;
			        }
	            }
	            
	            if(MVPDamageIndex != -1)
				{
					int iMercSlot = team.slots.IndexOf(QuestManager.Instance.mActualQuest.resultCharacters[MVPDamageIndex].ID);
					if(iMercSlot != -1 && iMercSlot < 5)
					{
			            pictoMVPMercs[iMercSlot].SetActive(true);
			            pictoMVPMercs[iMercSlot].transform.GetComponentInChildren<TMP_Text>().color = colorMVPDamage;
			        }
	            }

	            // The raid-boss list button appears only when a raid event and its config exist,
	            // the config state is 1, the loot names a positive raid boss, and the quest was
	            // won.
	            if(RaidBossManager.Instance.mRaidBossEvent != null && RaidBossManager.Instance.mRaidBossConfig != null && 
					RaidBossManager.Instance.mRaidBossConfig["state"].AsInt(0) == 1 && 
					QuestManager.Instance.mActualQuestLoots.lootRaidBossID > 0 && QuestManager.Instance.mActualQuest.haveWin  && buttonBossList!=null)
				{
					buttonBossList.SetActive(true);
				}
			}
        }
    }

    protected virtual void DisplayWeaponsLoot()
    {
        // On a win the four weapon slots are reset and filled. On a defeat the lost chests are
        // counted by rarity instead.
        if(QuestManager.Instance.mActualQuest.haveWin)
        {
            if (weaponsLootGroup != null)
			{
		        weaponsLootGroup.SetActive(true);
		        chestsLostLoot.SetActive(false);

		        for(int i=0; i<4; i++)
		        {
					weaponsLoot[i].transform.parent.gameObject.SetActive(false);
					weaponsLoot[i].gameObject.SetActive(false);
					chestRewards[i].gameObject.SetActive(false);
					weaponsLootFX[i].SetActive(false);
		        }
		        
		        int iLoot = 0;
		        // iLoot advances for every sub-quest, including those without a weapon, so slot i
		        // always matches questDescription[i]. ShowWeapon relies on this match.
		        foreach(QuestManager.ActualSubQuest subquest in QuestManager.Instance.mActualQuest.questDescription)
		        {
		            if(subquest.lootWeaponID != -1)
		            {
			            WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
			            {
			                return Item.weapon_id == subquest.lootWeaponID;
			            });
			            
			            //Fill weapon button
			            if(weapon != null)
			            {
						    weaponsLoot[iLoot].UpdateInfos(weapon, false, false, 9);
							weaponsLoot[iLoot].transform.parent.gameObject.SetActive(true);
							weaponsLoot[iLoot].gameObject.SetActive(true);
			                // The weapon icon is visible at once only after a replay. Otherwise
			                // the closed chest covers it until ShowWeapon reveals it.
			                weaponsLoot[iLoot].icon.gameObject.SetActive(haveViewReplay);
			                
			            	weaponsLoot[iLoot].user_weapon_id = -2;
			                weaponsLoot[iLoot].oneMoreFeatureText.gameObject.SetActive(false);
			                
			                weaponsLootFX[iLoot].SetActive(false);
							chestRewards[iLoot].SetActive(!haveViewReplay);
							// rarity_02 and rarity_03 share the iron chest sprite. A rarity not
							// listed here keeps whatever sprite the chest image already had.
							switch(weapon.weapon_rarity)
			                {
			                    case "rarity_01":
			                        chestImage[iLoot].sprite = ResourceManager.Instance.GetSprite("PICTO_CHEST_1_WOOD");
			                        break;
			                    case "rarity_02":
			                        chestImage[iLoot].sprite = ResourceManager.Instance.GetSprite("PICTO_CHEST_2_IRON");
			                        break;
			                    case "rarity_03":
			                        chestImage[iLoot].sprite = ResourceManager.Instance.GetSprite("PICTO_CHEST_2_IRON");
			                        break;
			                    case "rarity_04":
			                        chestImage[iLoot].sprite = ResourceManager.Instance.GetSprite("PICTO_CHEST_3_GOLD");
			                        break;
			                };
			            }
			            else
			            {
				        	// An unknown weapon id is recorded to Crashlytics, and its slot stays
				        	// hidden.
				        	Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " QuestResultDrop Display Weapon Icon", "Weapon not found " + subquest.lootWeaponID, "");
				        }
				    }
			        iLoot++;
		        }
			}
        }
        else
        {
            if (weaponsLootGroup != null)
			{
		        weaponsLootGroup.SetActive(false);
		        chestsLostLoot.SetActive(true);
		    	// Hiding SlotAchievements here overrides what DisplayAchievements showed just
		    	// before, so a defeat never shows achievements.
		    	SlotAchievements.SetActive(false);
		        
		        bool dropChest = false;
		        // Index 0 counts rarity_01 as wood, index 1 counts rarity_02 and rarity_03 as
		        // silver, and index 2 counts rarity_04 as gold. The label key is built from these
		        // names, for example "Gold_Chest".
		        int[] nbChests = new int[3];
		        foreach(QuestManager.ActualSubQuest subquest in QuestManager.Instance.mActualQuest.questDescription)
		        {
		            if(subquest.lootWeaponID != -1)
		            {
			            WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
			            {
			                return Item.weapon_id == subquest.lootWeaponID;
			            });
			            
			            if(weapon != null)
			            {
			                switch(weapon.weapon_rarity)
							{
								case "rarity_01":
									nbChests[0] ++;
									break;
								case "rarity_02":
									nbChests[1] ++;
									break;
								case "rarity_03":
									nbChests[1] ++;
									break;
								case "rarity_04":
									nbChests[2] ++;
									break;
							}
					    }
					}
				}
				string[] rarities = {"Wood", "Silver", "Gold"};
				string quest = "Chest";
				for(int i = 0; i < 3; i++)
				{
					if(nbChests[i] != 0)
					{
						dropChest = true;
						chestLostType[i].SetActive(true);
						chestLostTypeNumber[i].text = nbChests[i].ToString();
						chestLostTypeText[i].text = LocalizationManager.GetTermTranslation(rarities[i]+"_"+quest, false);
					}
					else
					{
						chestLostType[i].SetActive(false);
					}
				}
				
				// With no weapon in any sub-quest, the whole lost-chest box is hidden.
				if(!dropChest)
				{
					chestsLostLoot.SetActive(false);
				}
			}
        }
    }
    
	//Display loots of the mission
	protected virtual void DisplayLoots(GameObject _slotLoots, int max)
	{
		// A null container means there are no loot slots; this is the branch Enter uses when
		// SlotLoots is unset.
		if(_slotLoots == null)
		{
			return;
		}

		//hide all loots in UI
		foreach(Transform child in _slotLoots.transform)
		{
			child.gameObject.SetActive(false);
		}
		
		int iLoot = 0;
        // Walks every public property of ActualQuestLoots by reflection. Names in the list below
        // are skipped. "Item" is the name C# gives an indexer property, so skipping it keeps the
        // loot object's own name indexer, used at the next step, out of the loop.
        foreach(System.Reflection.PropertyInfo loot in typeof(QuestManager.ActualQuestLoots).GetProperties())
        {
        	if(loot.Name == "mercenaryRewards" || 
        		loot.Name == "totalMercenaryXP" || 
        		loot.Name == "weaponIDs" || 
        		loot.Name == "player_xp" ||
        		loot.Name == "level" ||
        		loot.Name == "Item" || 
        		loot.Name == "stars" ||
        		loot.Name == "oneMoreATKs" ||
        		loot.Name == "oneMoreHPs" ||
        		loot.Name == "lootRaidBossID" ||
        		loot.Name == "lootRaidBossCharacterID" ||
        		loot.Name == "lootRaidBossLevel" ||
        		loot.Name == "raidBossID" ||
        		loot.Name == "questDropID" ||
        		loot.Name == "dropMercID" ||
        		loot.Name == "dropWeaponID" ||
        		loot.Name == "lootRaidBossHP")
        	{
        		continue;
        	}
        	
        	// Each remaining value is read by name through the loot object's indexer and cast to
        	// int. Only non-zero rewards take a slot.
        	if((int)QuestManager.Instance.mActualQuestLoots[loot.Name]!=0)
        	{
        		// The last two children of the container are never used as reward slots. With 8
        		// children at most 6 rewards appear, and the next non-zero reward logs an error
        		// and ends the loop.
        		if(iLoot >= _slotLoots.transform.childCount-2)
        		{
        			Utility.LogError("More rewards than UI Icon");
        			break;
        		}
        		//activate it
        		_slotLoots.transform.GetChild(iLoot).gameObject.SetActive(true);
        		
        		//update
	        	_slotLoots.transform.GetChild(iLoot).GetComponent<ItemQuestReward>().UpdateContent(loot.Name,
	        		(long)((int)QuestManager.Instance.mActualQuestLoots[loot.Name]));
	        	iLoot ++;
	        }
        }
	}
	
	//Display QuestDrop Result
	protected virtual void DisplayQuestDrop()
    {
		// Both drop icons start hidden, so nothing shows unless the event check below passes.
		iconQuestDropMerc.transform.parent.gameObject.SetActive(false);
		iconQuestDropWeapon.transform.parent.gameObject.SetActive(false);
		// A drop is shown only on a win while a quest-drop event is active and the loot's
		// questDropID equals the event's event_id; both sides are compared as Bundles. A merc drop
		// takes priority over a weapon drop, and only the first id of each list is shown.
		if(EventManager.Instance.mQuestDropEvent != null && QuestManager.Instance.mActualQuest.haveWin && (Bundle)QuestManager.Instance.mActualQuestLoots.questDropID == (Bundle)EventManager.Instance.mQuestDropEvent["event_id"])
		{
		    if(QuestManager.Instance.mActualQuestLoots.dropMercID.Count > 0)
		    {
		        CharacterManager.Character character = CharacterManager.Instance.characters.Find(delegate(CharacterManager.Character Item)
		        {
		            return Item.merc_id == QuestManager.Instance.mActualQuestLoots.dropMercID[0];
		        });
			    iconQuestDropMerc.UpdateInfos(character, false, false, true, true, false, 0);
			    iconQuestDropMerc.canPress = false;
			    iconQuestDropMerc.transform.parent.gameObject.SetActive(true);
			}
			else if(QuestManager.Instance.mActualQuestLoots.dropWeaponID.Count > 0)
			{
			    WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
		        {
		            return Item.weapon_id == QuestManager.Instance.mActualQuestLoots.dropWeaponID[0];
		        });
			    iconQuestDropWeapon.UpdateInfos(weapon, false, false, 1);
			    iconQuestDropWeapon.canPress = false;
			    iconQuestDropWeapon.levelCentered.SetActive(false);
			    iconQuestDropWeapon.transform.parent.gameObject.SetActive(true);
			}
		}
    }
	
	//Display achievements triggered
    protected virtual void DisplayAchievements(GameObject _slotAchievements)
	{
		// Hides every row except the title before filling.
		foreach(Transform child in _slotAchievements.transform)
		{
			if(child.gameObject != achievementTitle)
			{
				child.gameObject.SetActive(false);
			}
		}
		
		// When no achievement data exists, the rows stay hidden, but the visibility of the
		// container and the title is left unchanged.
		if(QuestManager.Instance.mAchievementsTriggered != null)
		{
			int nbAchievements = QuestManager.Instance.mAchievementsTriggered.AsArray().Count;
			if(nbAchievements == 0)
			{
				achievementTitle.SetActive(false);
				_slotAchievements.SetActive(false);
				return;
			}
			_slotAchievements.SetActive(true);
			achievementTitle.SetActive(true);
			
			//init the linesTextAchievement
			if(linesTextAchievement == null)
			{
				int childCount = _slotAchievements.transform.childCount;
				linesTextAchievement = new Text[childCount-1][];
				Transform achievement;
				for (int j = 1; j < childCount; j ++)
				{
					achievement = _slotAchievements.transform.GetChild(j);
					if(achievement.gameObject != achievementTitle)
					{
						linesTextAchievement[j - 1] = achievement.GetComponentsInChildren<Text>();
					}
				}
			}
			
			for(int i=0;i<nbAchievements;i++)
			{
				// Achievements beyond the number of rows are silently dropped.
				if(i >= linesTextAchievement.Length)
				{
					break;
				}
				//update infos
				foreach(KeyValuePair<string, Bundle> bundle in QuestManager.Instance.mAchievementsTriggered[i].AsDictionary())
				{
					// Each triggered achievement is a dictionary. Its keys are translated under
					// "Achievements/" into the row's first Text, so when there are several keys
					// the last one wins.
					linesTextAchievement[i][0].text = ""+LocalizationManager.GetTermTranslation("Achievements/"+bundle.Key, false);
				}

				//activate
				_slotAchievements.transform.GetChild(i+1).gameObject.SetActive(true);//+1 for the title
			}
		}
	}
	
	public override void Leave()
	{
		// Clears the sprites of five slot icons and four weapon icons. The loop uses weaponsLoot
		// without checking weaponsLootGroup, so weaponsLoot needs four entries on every variant of
		// this page.
		base.Leave();
		
	    for(int i=0; i<5; i++)
	    {
			mercenaries[i].icon.sprite = null;
		}
		
		for(int i=0; i<4; i++)
		{
			weaponsLoot[i].icon.sprite = null;
		}
	}
#endregion
#region ANIMATION_STATE
	//xp progression
	public IEnumerator DisplayXPProgress()
	{
    	// Coroutine started by WaitEnter. For each slot it collects the earned XP and a fill
    	// speed. Then, each frame, it adds deltaTime times the speed to both startXP and the
    	// slider until every slot has added its earned XP. It ends by moving the page to
    	// DisplayMVP.
    	int[] mercSlotsOrder = new int[5];
    	float[] xpEarned = new float[5];
		float[] startXP = new float[5];
		float[] speedProgress = new float[5];
    	
		//initialise value from current xp / xp to level up
		int iMerc = 0;
		
		PersistentDatasManager.Team team = PersistentDatasManager.Instance.mUserTeams.Find(delegate(PersistentDatasManager.Team Item)
        {
            return Item.isUsedForQuest && Item.chapterId == QuestManager.Instance.chapterId
                && Item.questId == QuestManager.Instance.questId;
        });
		
		// With no matching team there is nothing to animate, so the page goes straight to the MVP
		// step.
		if(team == null)
		{
			mStates = States.DisplayMVP;
			yield break;
		}
		
		foreach(QuestManager.ActualSubQuestCharacters merc in QuestManager.Instance.mActualQuest.resultCharacters)
		{
			if ((merc.isMercenary && merc.isMindControlled == 0) || (!merc.isMercenary && merc.isMindControlled>0))
			{
				int iMercSlot = team.slots.IndexOf(merc.ID);
				if(iMercSlot != -1 && iMercSlot < 5)
				{
					// Here iMerc counts only the fighters shown in a slot, the same as
					// DisplayMercenaries, so the two indexes line up.
					mercSlotsOrder[iMercSlot] = iMerc;
					// Slots with no fighter or no reward keep 0 earned XP, so the loop below never
					// touches them.
					startXP[iMercSlot] = 0;
					//first get xp then get levelup
					if(iMerc < QuestManager.Instance.mActualQuestLoots.mercenaryRewards.Count)
					{
						xpEarned[iMercSlot] = QuestManager.Instance.mActualQuestLoots.mercenaryRewards[iMerc].XP;
					}
					
					// The speed comes from the bar's current maxValue, which UpdateInfos set in
					// DisplayMercenaries.
					speedProgress[iMercSlot] = mercenaries[iMercSlot].info1LineLifeSlider.maxValue / displayXpSpeed;
					iMerc ++;
				}
			}
		}
		
		//display progression
		bool continueUpdate = true;
		int iTime = 0;
		//fill xp by xp
		while(continueUpdate)
		{
			continueUpdate = false;

			//merc xp
			for(iMerc = 0; iMerc < 5; iMerc++)
			{
				// startXP counts XP added so far. The outer loop continues while any slot is still
				// below its earned amount.
				if(startXP[iMerc] < xpEarned[iMerc])
				{
					continueUpdate = true;
					
					startXP[iMerc] += Time.deltaTime * speedProgress[iMerc];
					
					mercenaries[iMerc].info1LineLifeSlider.value += Time.deltaTime * speedProgress[iMerc];
					
					//if xp = xp to lvl up
					if(mercenaries[iMerc].info1LineLifeSlider.value >= mercenaries[iMerc].info1LineLifeSlider.maxValue)
					{
						//display level up
						int merclvlup = 0;
						if(mercSlotsOrder[iMerc] < QuestManager.Instance.mActualQuestLoots.mercenaryRewards.Count)
						{
							merclvlup = QuestManager.Instance.mActualQuestLoots.mercenaryRewards[mercSlotsOrder[iMerc]].levelUp;
						}
						if(merclvlup != 0)
						{
							//show level up animation
							
							string _rarity = Utility.rarityName[mercenaries[iMerc].globalCharacter.merc_rarity-1].ToLower();
							// Cumulative XP for level L is L × L × coeff, where coeff is read from
							// the config entry for the rarity name plus "_evo_xp". With coeff 10,
							// going from level 4 to 5 spans 160 to 250, so the bar is re-based to
							// a maximum of 90.
							float coeffLvl = (int)PersistentDatasManager.Instance.mMercenaryXpLevelUpConfig["MercenaryXpLevelBase"][0][_rarity+"_evo_xp"];
							float startLevelUp = mercenaries[iMerc].mercenary.level * mercenaries[iMerc].mercenary.level * coeffLvl;
							
							int level = mercenaries[iMerc].mercenary.level+1;
							float endLevelUp = level * level * coeffLvl;

							//init xp to level up
							mercenaries[iMerc].info1LineLifeSlider.maxValue = endLevelUp - startLevelUp;
							mercenaries[iMerc].info1LineLifeSlider.value = 0;
							
							// Several level-ups in the same frame are staggered by iTime ×
							// waitTimeBetweenMercLevelUp, so their delays are 0, 0.5 and 1.0 s.
							// The loop then waits iTime times that step, which is longer than the
							// largest delay handed out in this frame.
							StartCoroutine(DisplayMercLevelUp(iMerc, mercenaries[iMerc].mercenary.level, 1, iTime*waitTimeBetweenMercLevelUp));
							iTime ++;

							// The speed is recomputed for the new bar, so each level still takes
							// displayXpSpeed seconds to fill whatever its size.
							speedProgress[iMerc] = mercenaries[iMerc].info1LineLifeSlider.maxValue / displayXpSpeed;

							//decrease
							QuestManager.Instance.mActualQuestLoots.mercenaryRewards[mercSlotsOrder[iMerc]].levelUp--;
						}
					}
				}
			}

			if(iTime > 0)
			{
				yield return new WaitForSeconds(iTime*waitTimeBetweenMercLevelUp);
			}
			else
			{
				yield return null;
			}
			// Reset after the wait, so delays count from zero again in the next frame.
			iTime = 0;
		}
		mStates = States.DisplayMVP;
	}
	
	public IEnumerator DisplayMercLevelUp(int iMercSlot, int level, int levelUp, float timer)
	{
		// Waits the given delay, then shows the slot's level-up FX and enables the picto animator
		// with the labels level and level + levelUp. It raises the slot's mercenary level by one;
		// later threshold calculations in DisplayXPProgress read that new level.
		yield return new WaitForSeconds(timer);
		//show level up animation
		levelUpMercs[iMercSlot].transform.parent.gameObject.SetActive(true);
		fxLevelUpMercs[iMercSlot].SetActive(true);
		if(levelUpMercs[iMercSlot] != null)
		{
			levelUpMercs[iMercSlot].gameObject.SetActive(true);
			levelUpMercs[iMercSlot].enabled = true;
			mercenaries[iMercSlot].levelUp.SetActive(true);
			mercenaries[iMercSlot].levelUp.transform.Find("VALUE_1").GetComponent<Text>().text = ""+level;
			mercenaries[iMercSlot].levelUp.transform.Find("VALUE_2").GetComponent<Text>().text = ""+(level+levelUp);
		}

		mercenaries[iMercSlot].mercenary.level++;
	}
#endregion
#region UPDATE_FUNCTIONS
    public override void Update()
    {
        // Nothing runs until the open animation has ended, and nothing runs again after a step
        // hands control to a coroutine, a popup or a final button layout.
        if(!IsReady)
        {
            return;
        }
        
        switch(mStates)
        {
            case States.WaitEnter:
                //wait before display progression until anim end
                displayLevelUp -= Time.deltaTime;
                // When the countdown ends, the XP coroutine starts and the chest timer is primed
                // for the later DisplayChests state.
                if(displayLevelUp <= 0)
                {
                    StartCoroutine(DisplayXPProgress());
                    mStates = States.DisplayMercLevelUp;
                    
                    timerShowChest = waitTimeShowChest;
                }
            break;
            // Idle while DisplayXPProgress runs; that coroutine moves the page on to DisplayMVP.
            case States.DisplayMercLevelUp:
            break;
            
            // Runs for a single frame. It recomputes the same MVP pair as DisplayMercenaries,
            // lights the halos, then goes to the chest reveal on a win when weapon slots exist,
            // and to WaitLeave otherwise.
            case States.DisplayMVP:
            {
	            //display MVP
	            int MVPAttackIndex = -1;
	            int MVPDamageIndex = -1;
	            double MVPAttack = -1;
	            double MVPDamage = -1;
	            for(int i=0; i <QuestManager.Instance.mActualQuest.resultCharacters.Count; i++)
	            {
	                if(QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack > 0 &&
	                    QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack > MVPAttack && i!=MVPDamageIndex)
	                {
	                    MVPAttackIndex = i;
	                    MVPAttack = QuestManager.Instance.mActualQuest.resultCharacters[i].totalAttack;
	                }
	            }
	            
	            for(int i=0; i <QuestManager.Instance.mActualQuest.resultCharacters.Count; i++)
	            {
	                if(QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage > 0 &&
	                    QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage > MVPDamage && i!=MVPAttackIndex)
	                {
	                    MVPDamageIndex = i;
	                    MVPDamage = QuestManager.Instance.mActualQuest.resultCharacters[i].totalDamage;
	                }
	            }

	            PersistentDatasManager.Team _team = PersistentDatasManager.Instance.mUserTeams.Find(delegate(PersistentDatasManager.Team Item)
		        {
		            return Item.isUsedForQuest && Item.chapterId == QuestManager.Instance.chapterId
		                && Item.questId == QuestManager.Instance.questId;
		        });
		        if(_team != null)
		        {
	            	if(MVPAttackIndex != -1)
					{
						int iMercSlot = _team.slots.IndexOf(QuestManager.Instance.mActualQuest.resultCharacters[MVPAttackIndex].ID);
						if(iMercSlot != -1 && iMercSlot < 5)
						{
				            pictoMVPMercs[iMercSlot].SetActive(true);
				            pictoMVPMercs[iMercSlot].transform.GetComponentInChildren<TMP_Text>().color = colorMVPAttack;
				        }
		            }
		            
		            if(MVPDamageIndex != -1)
					{
						int iMercSlot = _team.slots.IndexOf(QuestManager.Instance.mActualQuest.resultCharacters[MVPDamageIndex].ID);
						if(iMercSlot != -1 && iMercSlot < 5)
						{
				            pictoMVPMercs[iMercSlot].SetActive(true);
				            pictoMVPMercs[iMercSlot].transform.GetComponentInChildren<TMP_Text>().color = colorMVPDamage;
				        }
		            }
		        }

	            if(QuestManager.Instance.mActualQuest != null && QuestManager.Instance.mActualQuest.haveWin && weaponsLootGroup != null)
	            {
	                mStates = States.DisplayChests;
	                currentWeaponDropped = 0;
	            }
	            else
	            {
	                mStates = States.WaitLeave;
	            }
	        }
	        break;
            
            
            case States.DisplayChests:
                
                // Each time the timer has run out, the current sub-quest is checked. A weapon
                // pauses Update through IsReady while ShowWeapon reveals it; a sub-quest without a
                // weapon is skipped on the next frame.
                timerShowChest -= Time.deltaTime;
                if(timerShowChest <= 0)
                {
                    if(QuestManager.Instance.mActualQuest != null &&
                        QuestManager.Instance.mActualQuest.questDescription.Count > currentWeaponDropped)
                    {
                        int lootWeaponID = QuestManager.Instance.mActualQuest.questDescription[currentWeaponDropped].lootWeaponID;
                        
                        if(lootWeaponID != -1)
                        {
                            IsReady = false;
                            StartCoroutine(ShowWeapon());
                        }
                        else
                        {
                            currentWeaponDropped ++;
                        }
                    }
                    else
                    {
                        mStates = States.WaitLeave;
                        // After the last chest, and only while the tutorial is before LAST_STEP,
                        // only the done button is shown.
                        if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.LAST_STEP)
						{
	                        doneButton.SetActive(true);
	                        retryButton.SetActive(false);
	                        replayButton.SetActive(false);
	                        restartButton.SetActive(false);
                        }
                    }
                }
                break;
            case States.WaitLeave:
                // Runs once in practice, because ShowWaitLeave clears IsReady at its end.
                ShowWaitLeave();
            break;
        }
    }
    
    public virtual void ShowWaitLeave()
    {
        // The checks run in order: the first-fight tutorial step, the fast-forward tutorial step,
        // the back-from-replay step, raid-boss discovery, the two once-only contextual tutorials,
        // and then the default. The default shows done, replay and restart, and adds retry only on
        // a defeat.
        TutorialManager.eTUTO_STEP step = TutorialManager.GetStep();
        if (step == TutorialManager.eTUTO_STEP.SHOW_FIRST_FIGHT_RESULT)
		{
            doneButton.SetActive(true);
            retryButton.SetActive(false);
            replayButton.SetActive(false);
            restartButton.SetActive(false);
		}
		else if (step == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
		{
            //Tuto EXP BAR
            secondtuto.gameObject.SetActive(true);
            buttonOkReplay.SetActive(true);
            secondtuto.InstantiatePrefab();
            secondTutoBlackMask.SetActive(true);
            doneButton.SetActive(false);
            retryButton.SetActive(false);
            replayButton.SetActive(true);
            restartButton.SetActive(false);
		}
		else if (step == TutorialManager.eTUTO_STEP.BACK_FROM_REPLAY)
		{
            doneButton.SetActive(true);
            replayButton.SetActive(true);
            secondTutoStrokeReplay.SetActive(false);
            retryButton.SetActive(false);
            restartButton.SetActive(false);
            secondtuto.gameObject.SetActive(false);
		}
        else if((int)TutorialManager.GetStep() >= (int)TutorialManager.eTUTO_STEP.LAST_STEP && 
				QuestManager.Instance.mActualQuestLoots.lootRaidBossID > 0 && 
				QuestManager.Instance.mActualQuest.nbQuestWin > 0 && 
				RaidBossManager.Instance.mRaidBossEvent != null && RaidBossManager.Instance.mRaidBossConfig != null && 
				RaidBossManager.Instance.mRaidBossConfig["state"].AsInt(0) == 1 &&
				(Bundle)QuestManager.Instance.mActualQuestLoots.raidBossID == (Bundle)RaidBossManager.Instance.mRaidBossEvent["raid_id"] &&
				(double)RaidBossManager.Instance.mRaidBossEvent["rb_end_date"] > Utility.ToUnixTime(DateTime.UtcNow))
		{
			// The discovery popup opens after the tutorial, when the loot names a raid boss, the
			// quest has at least one win, the raid is live with config state 1, the raid ids
			// match, and rb_end_date in Unix time is still in the future. The buttons are not set
			// here; ComeFromRaidBossDiscovered applies the default set.
			MenuManager.Instance.LockMenu();
			MenuManager.Instance.ShowPopup(typeof(PopupRaidBossDiscoveredBoss).Name, true);
		}
        else if(TutorialManager.Instance.HaveSeenContextualTuto(nameID) == false)
        {
            contextualTuto.gameObject.SetActive(true);
            contextualTuto.InstantiatePrefab();
            // Marking the tutorial as seen right away means the next visit falls through to the
            // second tutorial or to the default.
            TutorialManager.Instance.SetContextualTutoSeen(nameID);
            
            doneButton.SetActive(true);
            replayButton.SetActive(true);

            if (QuestManager.Instance.mActualQuest.haveWin == false)
			{
	            retryButton.SetActive(true);
	            restartButton.SetActive(true);
			}
			else
			{
		        retryButton.SetActive(false);
		        restartButton.SetActive(true);
			}
		}
    
        else if(TutorialManager.Instance.HaveSeenContextualTuto(nameID + "2") == false)
        {
            contextualTuto2.gameObject.SetActive(true);
            contextualTuto2.InstantiatePrefab();
            TutorialManager.Instance.SetContextualTutoSeen(nameID + "2");
            
            doneButton.SetActive(true);
            replayButton.SetActive(true);

            if (QuestManager.Instance.mActualQuest.haveWin == false)
			{
	            retryButton.SetActive(true);
	            restartButton.SetActive(true);
			}
			else
			{
		        retryButton.SetActive(false);
		        restartButton.SetActive(true);
			}
		}
        else
        {
        	contextualTuto.gameObject.SetActive(false);
        	contextualTuto2.gameObject.SetActive(false);
        	
            doneButton.SetActive(true);
            replayButton.SetActive(true);

            if (QuestManager.Instance.mActualQuest.haveWin == false)
			{
	            retryButton.SetActive(true);
	            restartButton.SetActive(true);
			}
			else
			{
		        retryButton.SetActive(false);
		        restartButton.SetActive(true);
			}
		}
		// Stops Update, so the button layout chosen above is not applied again every frame.
		IsReady = false;
    }
    
    public virtual IEnumerator ShowWeapon()
    {
        // Reveals the icon and FX of the current slot and removes its closed chest.
        weaponsLoot[currentWeaponDropped].icon.gameObject.SetActive(true);
        weaponsLootFX[currentWeaponDropped].SetActive(true);
        chestRewards[currentWeaponDropped].SetActive(false);
        
        // Rarity defaults to 1 when the slot has no weapon data. A rarity of 4 after the tutorial,
        // for a player at level 10 or above, sets the evaluation popup flag.
        int rarity = 1;
		if (weaponsLoot[currentWeaponDropped].globalWeapon != null)
		{
			rarity = Utility.rarityMapping[weaponsLoot[currentWeaponDropped].globalWeapon.weapon_rarity];
		}
		if (rarity == 4 && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.LAST_STEP)
		{
			if(PersistentDatasManager.Instance.mUserConfig.level >= 10)
				GameManager.Instance.willShowPopupEval = true;
		}
        
        IsReady = false;
        yield return new WaitForSeconds(waitTimeBetweenChest);
        
        int lootWeaponID = -1;
        int oneMoreATK = 0;
        int oneMoreHP = 0;
        // The bonus label uses the sub-quest's own ATK and HP bonus sum, without the caps used for
        // team weapons.
        if(currentWeaponDropped < QuestManager.Instance.mActualQuest.questDescription.Count)
        {
            lootWeaponID = QuestManager.Instance.mActualQuest.questDescription[currentWeaponDropped].lootWeaponID;
            
            oneMoreATK = QuestManager.Instance.mActualQuest.questDescription[currentWeaponDropped].oneMoreATK;
            oneMoreHP = QuestManager.Instance.mActualQuest.questDescription[currentWeaponDropped].oneMoreHP;
            
            if(weaponsLoot[currentWeaponDropped].oneMoreFeatureText != null)
            {
                int sum = oneMoreATK+oneMoreHP;
                if(sum > 0)
                {
	                weaponsLoot[currentWeaponDropped].oneMoreFeatureText.gameObject.SetActive(true);
	                weaponsLoot[currentWeaponDropped].oneMoreFeatureText.text = "+"+sum;
	            }
	            else
	            {
                	weaponsLoot[currentWeaponDropped].oneMoreFeatureText.gameObject.SetActive(false);
	            }
	        }
        }
		
        // Advanced before the popup decision, so the next DisplayChests check takes the next
        // sub-quest.
        currentWeaponDropped ++;
        
        //if there is a piece of equipment we shows the pop up
		if (QuestManager.Instance.mWeaponsSeen != null && QuestManager.Instance.mWeaponsSeen.Contains(lootWeaponID) == false && lootWeaponID != -1)
		{
			QuestManager.Instance.mWeaponsSeen.Add(lootWeaponID);
		}
		else
		{
			IsReady = true;
			yield break;
		}
		
        transitionWhite.gameObject.SetActive(true);
        transitionWhite.enabled = true;
        transitionWhite.SetTrigger("FadeIn");
        // Waits half a second for the fade-in before switching to the popup.
        yield return new WaitForSeconds(0.5f);//Wait End fade in ;)
        
        //display popup full_weapon
        PopupFullWeapon popup = (PopupFullWeapon)MenuManager.Instance.GetMenu(MenuManager.POPUP_FULL_WEAPON);
        popup.weaponID = lootWeaponID;
        MenuManager.Instance.ShowPopup(MenuManager.POPUP_FULL_WEAPON);
        
        transitionWhite.enabled = false;
        // The page is marked closed while the popup is up. ComeFromWeapon reopens it, and the only
        // other code that sets IsReady back to true is AnimationOpenEnded.
        IsOpen = false;
    }
#endregion
#region CALLBACK_FUNC
    public override void Unlock()
	{
		base.Unlock();
	}

	public virtual void ComeFromRaidBossDiscovered()
	{
		// Repeats the raid-button test from DisplayMercenaries, then applies the default button
		// set that ShowWaitLeave skipped when it opened the discovery popup.
		if(RaidBossManager.Instance.mRaidBossEvent != null && RaidBossManager.Instance.mRaidBossConfig != null && 
				RaidBossManager.Instance.mRaidBossConfig["state"].AsInt(0) == 1 && 
				QuestManager.Instance.mActualQuestLoots.lootRaidBossID > 0 && QuestManager.Instance.mActualQuest.haveWin  && buttonBossList!=null)
				{
					buttonBossList.SetActive(true);
				}
		
		contextualTuto.gameObject.SetActive(false);
        contextualTuto2.gameObject.SetActive(false);
        
        doneButton.SetActive(true);
        replayButton.SetActive(true);

        if (QuestManager.Instance.mActualQuest.haveWin == false)
		{
            retryButton.SetActive(true);
            restartButton.SetActive(true);
		}
		else
		{
	        retryButton.SetActive(false);
	        restartButton.SetActive(true);
		}
	}
	
    public void ComeFromWeapon()
    {
        // Called on return from the weapon popup: clears the white overlay, re-enables the page
        // animator and marks the page open again.
        transitionWhite.gameObject.SetActive(false);
        animator.enabled = true;
        IsOpen = true;
    }      
    
    public void Done()
    {
    	// Stops the state machine before the reward request, so no button layout changes while the
    	// server call is pending.
    	IsReady = false;
    	animator.SetInteger("TransitionIndex", 0);
    	takeRewards();
    }

    private void takeRewards()
    {
        // Captures the win flag and chapter completion before TakeRewardQuest runs, so
        // WaitCreateQuest decides from the values this page showed.
        haveWinQuest = QuestManager.Instance.mActualQuest.haveWin;
        int chapterID = QuestManager.Instance.chapterId;
        int questID = QuestManager.Instance.questId;

		chapterAlreadyCompleted = QuestManager.Instance.mUserQuests[chapterID].isCompleted;
        
        QuestManager.Instance.TakeRewardQuest(ConfirmQuit, false);
    }
    
    public void ConfirmQuit(bool isSuccess)
    {
        // On success, the two tutorial steps are advanced and the tutorial continues; any other
        // step goes on to WaitCreateQuest.
        if (isSuccess)
        {
        	haveViewReplay = false;
            if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FIRST_FIGHT_RESULT)
            {
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2, true);
                
                TutorialManager.ContinueTutorial();
            }
            else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.BACK_FROM_REPLAY)
            {
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.LAST_STEP, true);
                
                TutorialManager.ContinueTutorial();
            }
			else
			{
	        	WaitCreateQuest(true);
	        }
        }
        else
        {
        	// On failure the same request is retried once a connection is available, with this
        	// method as the callback again, until it succeeds.
        	GameManager.Instance.WaitForConnection(delegate {
		  		QuestManager.Instance.TakeRewardQuest(ConfirmQuit, false);
			});
        }
	}

    private bool haveWinQuest;
    private bool chapterAlreadyCompleted;
	bool wantToRestart = false;
    bool willGotoRaidBoss = false;
    private void WaitCreateQuest(bool isDone)
    {
        if(isDone)
        {
            bool isNewChapter = false;
            //open next quest
            int chapterID = QuestManager.Instance.chapterId;
            int questID = QuestManager.Instance.questId+1;
            int nbQuestInChapter = QuestManager.Instance.mUserQuests[chapterID].quests.Count;
            
	        // On a normal win the next quest is chosen. For example, quest 4 of a 5-quest chapter
	        // 2 gives questID 5, which moves to chapter 3, quest 0; that counts as a new chapter
	        // if chapter 2 was not completed before. Past the last chapter the current quest is
	        // kept. The choice is applied only if the target quest is not yet completed.
	        if (haveWinQuest && wantToRestart == false)
			{
				if(questID >= nbQuestInChapter)
				{
					//open first quest in next chapter = current chapter +1 from 0
					chapterID++;
					questID=0;
					if(chapterAlreadyCompleted == false)
					{
						//new chapter !
						isNewChapter = true;
					}
				}
				
				int nbChapters = QuestManager.Instance.mUserQuests.Count;
				if(chapterID >= nbChapters)
				{
					//stay at current
					chapterID = QuestManager.Instance.chapterId;
					questID=QuestManager.Instance.questId;
					isNewChapter = false;
				}
				
				//check if quest isn't completed else next one :(
				if(QuestManager.Instance.mUserQuests[chapterID].quests[questID].isCompleted == false)
				{
					QuestManager.Instance.SetChapterQuest(chapterID, questID);
				}
				else
				{
					isNewChapter = false;
				}
			}
			
			// A restart after winning the last quest of a chapter completed for the first time
			// still reports a new chapter.
			if (haveWinQuest && wantToRestart && questID >= nbQuestInChapter && chapterAlreadyCompleted == false)
			{
				isNewChapter = true;
			}
            
			// On the normal path an asset-bundle check is queued. A full inbox shows a notice and
			// cancels both the restart and the evaluation popup. Navigation then runs, with
			// OnRestart as the callback when a restart is wanted.
			if(willGotoRaidBoss == false)
			{
				ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.CheckAssetBundles);
				if(PersistentDatasManager.Instance.mUserInbox.Count >= Utility.maxInbox)
				{
					wantToRestart = false;
					GameManager.Instance.willShowPopupEval = false;
					//show popup pour vider ta boite de reception
					PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Title", false);
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Body", false);
					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.buttonLeft.gameObject.SetActive(true);
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK", false);
					popupScript.SetCallbackLeft(() => {
						MenuManager.Instance.HidePopup(popupScript);
					});
					
					MenuManager.Instance.ShowPopup(popupScript);
				}
				
				if(wantToRestart)
				{
					QuestManager.Instance.NaviguateToQuestFightScreen(isNewChapter, OnRestart);
				}
				else
				{
					QuestManager.Instance.NaviguateToQuestFightScreen(isNewChapter);
				}
			}
			else
			{
				// On the raid path the raid-boss list opens only after a successful asset-bundle
				// check.
				ResourceManager.Instance.CheckAssetBundles(delegate(bool isSuccess){
					if(isSuccess)
					{
							MenuManager.Instance.ShowMenu(typeof(RaidBossList).Name);
						}
						
				});
			}
		}
		else
		{
        	GameManager.Instance.WaitForConnection(null);
		}
    }
#endregion
#region REPLAY_HELP_FUNCTIONS
	//pour activer replay en cours de route et faire disparaitre done
	public override void AnimationOpenStarted()
	{
    	base.AnimationOpenStarted();
    	
        // Every action button is hidden while the page animates in; AnimationOpenEnded and
        // ShowWaitLeave choose them again.
        doneButton.SetActive(false);
        retryButton.SetActive(false);
        replayButton.SetActive(false);
        restartButton.SetActive(false);
    }
    
    public override void AnimationOpenEnded()
    {
        base.AnimationOpenEnded();
        // Starts the state machine. After a replay the page skips straight to WaitLeave, so the
        // next Update calls ShowWaitLeave, which may set the buttons again. displayLevelUp is set
        // to 1 for the WaitEnter countdown.
        IsReady = true;

        doneButton.SetActive(false);
        
        if(haveViewReplay)
        {
        	if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.BACK_FROM_REPLAY)
			{
                doneButton.SetActive(true);
                retryButton.SetActive(false);
                restartButton.SetActive(false);
                replayButton.SetActive(true);
			}
			else
			{
		        doneButton.SetActive(false);
		        
			    if (QuestManager.Instance.mActualQuest.haveWin == false)
				{
		            retryButton.SetActive(true);
		            restartButton.SetActive(true);
				}
				else
				{
			        retryButton.SetActive(false);
			        restartButton.SetActive(true);
				}

		        replayButton.SetActive(true);
			}
	        mStates = States.WaitLeave;
        }
		displayLevelUp = 1;
    }
    
    public void Replay()
    {
    	if(QuestManager.Instance.mActualQuest != null)
    	{
	    	// The last sub-quest is replayed; with 3 sub-quests that is index 2. The fight menu
	    	// receives it once the fight scene has loaded.
	    	int subQuestLost = QuestManager.Instance.mActualQuest.questDescription.Count - 1;
	    	
	        animator.SetInteger("TransitionIndex", 1);    
	
            secondTutoStrokeReplay.SetActive(false);
            
	        StartCoroutine(MenuManager.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate{
	                FightMenu2 fightMenu = (FightMenu2)MenuManager.Instance.GetMenu(typeof(FightMenu2).Name);
	                fightMenu.ShowQuestFight(subQuestLost);
	        }));
	        haveViewReplay = true;
	        // Viewing the replay during the fast-forward tutorial moves the tutorial to
	        // BACK_FROM_REPLAY, which ShowWaitLeave and AnimationOpenEnded read on return.
	        if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
			{
				TutorialManager.SetStep(TutorialManager.eTUTO_STEP.BACK_FROM_REPLAY, true);
			}
		}
    }
        
    public void Retry()
    {
    	// For quest id 4 retry goes straight to Restart. Any other quest asks for confirmation in
    	// a popup whose body has "XX" replaced by the player's diamond count.
    	if(QuestManager.Instance.questId == 4)
		{
			Restart();
		}
		else
		{
		  	PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text =  LocalizationManager.GetTermTranslation("PopUps/Defeated_PVE_Title", false);
			popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Defeated_PVE_Body", false).Replace("XX", PersistentDatasManager.Instance.mUserConfig.diamonds.ToString());
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.buttonLeft.gameObject.SetActive(true);	
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_NO", false);
			popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_YES", false);
			popupScript.SetCallbackLeft(() => {
				MenuManager.Instance.HidePopup(popupScript);
			});
			popupScript.SetCallbackRight(OnRetry);
			MenuManager.Instance.ShowPopup(popupScript);
		}
    }
	void OnRetry()
	{
		// Clears the replay flag before restarting the lost sub-quest, so the next result page
		// plays its full reveal sequence.
		haveViewReplay = false;
		QuestManager.Instance.RestartLostSubQuest();
	}
    
    public void Restart()
    {
        // Sets the restart flag that WaitCreateQuest reads, then runs the normal Done path.
        wantToRestart = true;
        Done();
    }
    
    void OnRestart(Callback_OperationDone cbk)
    {
        // Restores the team captured in DisplayMercenaries and sets auto mode from the quest's
        // autoQuest flag. Auto-heal is turned off and the embedded tonic count reset to 0 before
        // the quest starts, then the callback is told the operation succeeded.
        Singleton<QuestManager>.Instance.teamId = teamId;
        if(QuestManager.Instance.mActualQuest.autoQuest == 1)
        {
            QuestManager.Instance.autoQuestMode = true;
        }
        else
        {
            QuestManager.Instance.autoQuestMode = false;
        }
        QuestManager.Instance.autoHealMode = false;
        QuestManager.Instance.embeededRedTonic = 0;
        QuestManager.Instance.StartQuest();
        if(cbk != null)
        {
            cbk(true);
        }
    }

    public void GotoRaid()
    {
    	// Sets the raid flag that WaitCreateQuest reads, so that after the rewards are taken it
    	// opens the raid-boss list and does not navigate to a quest.
    	willGotoRaidBoss = true;
    	takeRewards();
    }
    
    public override void BackTrigger()
    {
    }
#endregion
#region TUTO_CALLBACK
    public void HideTuto()
    {
        // Closing the first tutorial also collects the rewards, as if done had been pressed.
        firstTuto.SetActive(false);
        Done();
    }
    
    public void HideSecondTutoDiagram()
    {
        // Replaces the tutorial diagram and its mask with the replay stroke, leaving replay as the
        // only action button.
        secondtuto.prefabParent.gameObject.SetActive(false);
        secondTutoBlackMask.SetActive(false);
        
        secondTutoStrokeReplay.SetActive(true);
        buttonOkReplay.SetActive(false);
        
        doneButton.SetActive(false);
        retryButton.SetActive(false);
        replayButton.SetActive(true);
    }
    
    public void HideContextualTuto()
    {
        // Each visible contextual tutorial has its prefab destroyed and is hidden; one that is
        // already hidden is left alone.
        if(contextualTuto.gameObject.activeSelf)
        {
            contextualTuto.DestroyPrefab();
            contextualTuto.gameObject.SetActive(false);
        }
        if(contextualTuto2.gameObject.activeSelf)
        {
            contextualTuto2.DestroyPrefab();
            contextualTuto2.gameObject.SetActive(false);
        }
    }
#endregion
}
}
