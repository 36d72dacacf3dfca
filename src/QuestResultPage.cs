/*
 * Shows the end-of-quest result screen and runs its animation as a small state machine driven from
 * Update. Enter fills in the victory or defeat header, the star colours and the XP gauge from the
 * current quest and the saved player data, then waits in WaitEnter. AnimationOpenEnded starts the
 * sequence: stars first on a win, then the XP gauge, with a RankUp pause for each level crossed. A
 * tap in WaitLeave claims the rewards through QuestManager, and the callback opens the reward page
 * or retries after the connection returns.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;

namespace BraneBex
{
public class QuestResultPage:Page
{	
	public GameObject slotLevelUp;
	public Slider sliderXP;
	public Text textXPGained;
	public Text textNextXP;
	/// <summary>
	/// Cumulative XP threshold of the level below the current one. The gauge shows XP relative to
	/// it, so the slider runs from 0 to the width of one level.
	/// </summary>
	long previousXPLevelUp = 0;
	public Text rankUpValueFrom;
	public Text rankUpValueTo;
    public TMP_Text defeatOrVictoryTitle;
    public Image crown;
    public GameObject crownStar;
    /// <summary>
    /// Level the gauge is currently drawn for. It starts at the saved level and is raised during
    /// the animation as thresholds are crossed.
    /// </summary>
    int mPlayerLevel = 1;
	
	/** Vitesse de remplissage de la jauge */ [Tooltip("Vitesse de remplissage de la jauge entièrement en xx secondes, on normalise ensuite")]
	public float jaugeIncreaseSpeed = 1.0f;
	/// <summary>
	/// Gauge units per second, worked out as maxValue / jaugeIncreaseSpeed so a full level always
	/// fills in jaugeIncreaseSpeed seconds. It is recomputed after each level change because
	/// maxValue changes.
	/// </summary>
	float jaugeIncreaseNormalizedSpeed = 1000;
	
	/// <summary>
	/// Update does nothing until Enter has finished. TakeRewards clears it so the reward request is
	/// sent only once.
	/// </summary>
	private bool IsReady = false;
	
	public Text areaValue;
	
	public Image[] starsBorder;
    public Image[] starsCenter;
    /// <summary>
    /// Index of the next star to animate. Enter sets it to the stars already earned on earlier
    /// runs, so only newly reached slots get animated.
    /// </summary>
    int nbStarsDisplayed = 0;
	/** Timer pour passer d'une étoile à l'autre */
	public float mTimerBetweenStars = 0.2f;
	/** Timer gérant l'affichage des effets sur l'interface */
	float mTimerEffect = 0.0f;
	enum States
	{
		WaitEnter,
		DisplayStars,
		AnimPlayerXP,
		RankUp,
		WaitLeave,
	}
	States mStates = States.WaitEnter;
	
	public GameObject popupHelp;
    public TMP_Text titleHelp;
    public TMP_Text bodyHelp;
    public TMP_Text nbEnemiesKilled;

    public GameObject firstTuto;

    public AudioClip soundVictory;
    public AudioClip soundDefeat;


	public override void Awake()
	{
        nameID = MenuManager.POPUP_MISSION_RESULT;
		base.Awake();
		showHideLoading = false;
	}
	
    public override void Leave()
    {
        base.Leave();

    }
	
	public override void Enter()
	{
		base.Enter();
		// Update idles in WaitEnter until AnimationOpenEnded picks the first animated state.
		mStates =  States.WaitEnter;
		textXPGained.text = "0";

		IsReady = false;

		mPlayerLevel = PersistentDatasManager.Instance.mUserConfig.level;
		
		nbStarsDisplayed = 0;
        slotLevelUp.SetActive(false);
		popupHelp.SetActive(false);

        if (QuestManager.Instance.mActualQuest != null)
        {

            if (QuestManager.Instance.mActualQuest.haveWin)
            {
                defeatOrVictoryTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_CROWN_VIC");
                crown.sprite = ResourceManager.Instance.GetSprite("PICTO_RESULT_VICTORY_Small");
                crownStar.SetActive(true);

                // Stars earned in this run, compared with the best stored for this chapter and
                // quest. Stars are coloured up to the larger of the two, so a weaker run never
                // hides an earlier result.
                int indicedonjon = QuestManager.Instance.mActualQuestLoots.stars;
                int indiceAncien = QuestManager.Instance.mUserQuests[QuestManager.Instance.chapterId].quests[QuestManager.Instance.questId].stars;
                int nbstars = indicedonjon;
                if (nbstars < indiceAncien)
                {
                    nbstars = indiceAncien;
                }

                nbStarsDisplayed = indiceAncien;

                // Loops i from 1 to 3 and assumes both star arrays hold at least three images.
                // Stars above nbstars get the second pair of colours. Stars already earned before
                // are sent straight to "Empty" because DisplayStars starts after them.
                for (int i = 1; i < 4; i++)
                {
                    starsBorder[i - 1].color = new Color(1f, 0.737f, 0f, 0f);
                    starsCenter[i - 1].color = new Color(1f, 0.921f, 0.471f);
                    if (i > nbstars)
                    {
                        starsBorder[i - 1].color = new Color(0.522f, 0.522f, 0.522f, 0f);
                        starsCenter[i - 1].color = new Color(0.588f, 0.588f, 0.588f);
                    }
                    if (i <= indiceAncien)
                    {
                        starsBorder[i - 1].gameObject.GetComponent<Animator>().SetTrigger("Empty");
                    }
                }

                if (soundVictory != null)
                {
                    SoundManager.Instance.PlaySingle(soundVictory);
                }
            }
            else
            {
                defeatOrVictoryTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_CROWN_DEFEAT");
                crown.sprite = ResourceManager.Instance.GetSprite("PICTO_RESULT_DEFEAT_Small");
                crownStar.SetActive(false);

                for (int i = 0; i < 3; i++)
                {
                    starsBorder[i].color = new Color(0.522f, 0.522f, 0.522f, 0f);
                    starsCenter[i].color = new Color(0.588f, 0.588f, 0.588f);
                }

                SoundManager.Instance.PlaySingle(soundDefeat);
            }

            // Numbers use the "N00" format with the game's current culture, so separators follow
            // the player's locale.
            nbEnemiesKilled.text = QuestManager.Instance.mActualQuest.nbKilled.ToString("N00", Utility.GetCurrentCultureInfo());

            // Config entry at index n holds the cumulative XP needed to leave level n+1. Example:
            // at level 3 with entries 100 and 250 and player_xp 180, the slider max is 150, its
            // value is 80, and textNextXP shows 70.
            long xp_next = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);

            if (mPlayerLevel > 1)
            {
                previousXPLevelUp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
            }
            else
            {
                previousXPLevelUp = 0;
            }
            textNextXP.text = (xp_next - PersistentDatasManager.Instance.mUserConfig.player_xp).ToString("N00", Utility.GetCurrentCultureInfo());


            sliderXP.maxValue = xp_next - previousXPLevelUp;
            sliderXP.value = PersistentDatasManager.Instance.mUserConfig.player_xp - previousXPLevelUp;
            jaugeIncreaseNormalizedSpeed = sliderXP.maxValue / jaugeIncreaseSpeed;

            if (QuestManager.Instance.mActualQuestLoots != null && QuestManager.Instance.mActualQuestLoots.player_xp != 0)
            {
                // Gained XP is floored before display, e.g. 120.7 shows as "+120". It stays "0"
                // when there are no loots or nothing was gained.
                textXPGained.text = "+" + System.Math.Floor(QuestManager.Instance.mActualQuestLoots.player_xp);
            }

            
        }
        
		// Chapter and quest ids are zero-based, so chapter 0, quest 4 displays as "1.5".
		areaValue.text = "" + (QuestManager.Instance.chapterId+1) + "." + (QuestManager.Instance.questId+1);
		
		firstTuto.SetActive(false);

        IsReady = true;
	}
	
	public override void Update()
	{
        if (!IsReady)
        {
            return;
        }

		switch(mStates)
		{
			case States.WaitEnter:
			break;

			case States.DisplayStars:
			    // Animation des étoiles une par une
			    mTimerEffect -= Time.deltaTime;
			    // A star is handled each time the timer runs out, mTimerBetweenStars apart. Once
			    // all three slots have been processed, the next expiry moves to the XP gauge.
			    if (mTimerEffect <= 0)
			    {
			    	if (nbStarsDisplayed >= 3)
			    	{
			    		mStates = States.AnimPlayerXP;
			    	}
			    	else
			    	{
					    // Slots up to this run's star count play "LaunchAnim"; the remaining slots
					    // only get "Empty".
					    if( QuestManager.Instance.mActualQuestLoots.stars > nbStarsDisplayed )
			            {
			           	    starsBorder[nbStarsDisplayed].gameObject.GetComponent<Animator>().SetTrigger("LaunchAnim");
			            }
			        	else
			        	{
                            starsBorder[nbStarsDisplayed].gameObject.GetComponent<Animator>().SetTrigger("Empty");
			        	}
			    		mTimerEffect = mTimerBetweenStars;
			    		nbStarsDisplayed++;
			    	}
			    }
			break;
			
			case States.AnimPlayerXP:
                // Target slider value in the current level's units. It is re-based each pass
                // because previousXPLevelUp moves after a level-up. Example: threshold 100,
                // player_xp 180, gain 120 gives a target of 200, which is above a max of 150.
                float mtEndTime = QuestManager.Instance.mActualQuestLoots.player_xp + PersistentDatasManager.Instance.mUserConfig.player_xp - previousXPLevelUp;
                if (sliderXP.value < mtEndTime)
                {
                    // The Slider clamps value to maxValue, so when the target lies beyond this
                    // level the gauge stops at max and the level-up branch below fires instead.
                    sliderXP.value += Time.deltaTime * jaugeIncreaseNormalizedSpeed;
                    // Target reached: the animation is over. The gauge is rebuilt for the final
                    // level (saved level plus levels gained) and the page waits for a tap to
                    // leave.
                    if (sliderXP.value >= mtEndTime)
                    {
                        sliderXP.value = mtEndTime;

						// A tip popup appears only when no level-up banner is showing and the
						// tutorial has reached the quest-result step.
						if(!slotLevelUp.activeSelf && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.ENERGY_QUEST_RESULT)
						{
							popupHelp.SetActive(true);

							// Unity's integer Random.Range excludes the upper bound, so rnd is 1
							// to 13. "D2" pads it to two digits to match the term keys, e.g.
							// "Game_Tips_Title_07".
							int rnd = Random.Range(1, 14);
							titleHelp.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/Game_Tips_Title_" + rnd.ToString("D2"));
							bodyHelp.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/Game_Tips_Body_" + rnd.ToString("D2"));
						}

                        // Clic une fois le timer atteint pour évider de valider l'ouverture du donjon suivant
                        mStates = States.WaitLeave;

                        // Level Up ?
                        mPlayerLevel = PersistentDatasManager.Instance.mUserConfig.level + QuestManager.Instance.mActualQuestLoots.level;

                        if (mPlayerLevel > 1)
                        {
                            previousXPLevelUp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                        }
                        else
                        {
                            previousXPLevelUp = 0;
                        }
                        double next_xp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                        sliderXP.maxValue = (float)(next_xp - previousXPLevelUp);
						
						long player_xp = PersistentDatasManager.Instance.mUserConfig.player_xp + (long)QuestManager.Instance.mActualQuestLoots.player_xp;
                        textNextXP.text = (next_xp - player_xp).ToString("N00", Utility.GetCurrentCultureInfo());
                        sliderXP.value = player_xp - previousXPLevelUp;




                    }
                    // Gauge full: crossing into the next level. The slider restarts at 0 with the
                    // next level's width, then the RankUp state pauses 1.1 seconds for the banner
                    // before filling resumes toward the re-based target.
                    if (sliderXP.value >= sliderXP.maxValue)
                    {
                        sliderXP.value = 0;

                        previousXPLevelUp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);

                        // Continuing the example, with the next entry at 450 the new width is 200.
                        // The target on the next pass becomes 300 - 250 = 50.
                        var next_xp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel]["xp_required"].AsDouble(0);
                        textNextXP.text = next_xp.ToString("N00", Utility.GetCurrentCultureInfo());
                        sliderXP.maxValue = (float)(next_xp - previousXPLevelUp);
                        jaugeIncreaseNormalizedSpeed = sliderXP.maxValue / jaugeIncreaseSpeed;

                        mStates = States.RankUp;

                        rankUpValueFrom.text = "" + mPlayerLevel;
                        rankUpValueTo.text = "" + (mPlayerLevel + 1);

                        mPlayerLevel++;

                        slotLevelUp.SetActive(true);
                        slotLevelUp.GetComponent<Animator>().SetTrigger("PLAY");
                        mTimerEffect = 1.1f;
                    }
                    // Clic pour passer à l'état suivant
                    if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
                    {

                        // pour la barre d'xp
                        if (QuestManager.Instance.mActualQuestLoots.level > 0 && PersistentDatasManager.Instance.mUserConfig.level + QuestManager.Instance.mActualQuestLoots.level != mPlayerLevel)
                        {

                            mStates = States.RankUp;
                            rankUpValueFrom.text = "" + mPlayerLevel;
                            mPlayerLevel = PersistentDatasManager.Instance.mUserConfig.level + QuestManager.Instance.mActualQuestLoots.level;
                            rankUpValueTo.text = "" + mPlayerLevel;
                            slotLevelUp.SetActive(true);
                            slotLevelUp.GetComponent<Animator>().SetTrigger("PLAY");
                            mTimerEffect = 1.1f;
                        }
                        else
                        {
                            // Clic une fois le timer atteint pour évider de valider l'ouverture du donjon suivant
                            mStates = States.WaitLeave;
                        }
                        mPlayerLevel = PersistentDatasManager.Instance.mUserConfig.level + QuestManager.Instance.mActualQuestLoots.level;

                        if (mPlayerLevel > 1)
                        {
                            previousXPLevelUp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                        }
                        else
                        {
                            previousXPLevelUp = 0;
                        }

                        var next_xp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                        sliderXP.maxValue = next_xp - previousXPLevelUp;
						
						
						
						long player_xp = PersistentDatasManager.Instance.mUserConfig.player_xp + (long)QuestManager.Instance.mActualQuestLoots.player_xp;
                        textNextXP.text = (next_xp - player_xp).ToString("N00", Utility.GetCurrentCultureInfo());
                        sliderXP.value = player_xp - previousXPLevelUp;


                        

                    }
                }
                else if (sliderXP.value < sliderXP.maxValue)
                {
                    // Clic une fois le timer atteint pour évider de valider l'ouverture du donjon suivant
                    mStates = States.WaitLeave;

                    mPlayerLevel = PersistentDatasManager.Instance.mUserConfig.level + QuestManager.Instance.mActualQuestLoots.level;
                    if (mPlayerLevel > 1)
                    {
                        previousXPLevelUp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                    }
                    else
                    {
                        previousXPLevelUp = 0;
                    }

                    var next_xp = PersistentDatasManager.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                    sliderXP.maxValue = next_xp - previousXPLevelUp;


					
					long player_xp = PersistentDatasManager.Instance.mUserConfig.player_xp + (long)QuestManager.Instance.mActualQuestLoots.player_xp;
                    textNextXP.text = (next_xp - player_xp).ToString("N00", Utility.GetCurrentCultureInfo());
                    sliderXP.value = player_xp - previousXPLevelUp;



                    
                }

                
			break;
			
			case States.RankUp:
				// After the 1.1 second banner delay, control returns to AnimPlayerXP. If the delay
				// was already used up, the page stays here.
				if(mTimerEffect > 0)
				{
					mTimerEffect -= Time.deltaTime;
					if(mTimerEffect <= 0)
					{
						mStates =  States.AnimPlayerXP;
					}
				}
			break;
			
			case States.WaitLeave:
			
				// A mouse click always counts. A touch counts only on its first frame, and only
				// while the first tutorial overlay is hidden.
				if(Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began && !firstTuto.activeSelf))
				{
					TakeRewards();
				}
				
			break;
		}
	}

	public override void AnimationOpenEnded()
	{
		base.AnimationOpenEnded();
		MenuManager.Instance.HideLoadingSprite();

		// A win plays the star sequence before the XP gauge; a defeat goes straight to the gauge.
		if(QuestManager.Instance.mActualQuest.haveWin)
		{
			mStates = States.DisplayStars;
		}
		else
		{
			mStates = States.AnimPlayerXP;
		}
	}
	
	void TakeRewards()
	{
        // IsReady stays false after the first call, so later taps and Update do nothing while the
        // reward request is pending.
        if (IsReady)
        {
            IsReady = false;
            QuestManager.Instance.TakeRewardQuest(GoToNextPage, true);                
        }

	}
	
	void GoToNextPage(bool isSuccess)
	{
        // On success, manual quests (autoQuest == 0) open the mission rewards popup and automatic
        // quests open the auto-quest drop page.
        if (isSuccess)
        {
            if (QuestManager.Instance.mActualQuest.autoQuest == 0)
            { 
              MenuManager.Instance.ShowMenu(MenuManager.POPUP_MISSION_REWARDS);
            }
            else
            {
              MenuManager.Instance.ShowMenu(typeof(AutoQuestResultPageDrop).Name);
            }
        }
        else
        {


            // On failure the same request is sent again once a connection is available, with this
            // method as its callback. It keeps retrying until a call succeeds.
            GameManager.Instance.WaitForConnection(() =>
            {

                 QuestManager.Instance.TakeRewardQuest(GoToNextPage, true);

            });
        }
	}
    /// <summary>
    /// Left empty so the back input does nothing on this page, and base behaviour is not run.
    /// </summary>
    public override void BackTrigger()
    {
    }

	public void HideTuto()
	{
		firstTuto.SetActive(false);
	}
}
}
