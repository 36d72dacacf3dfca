/*
 * Drives app startup loading. Update waits until the cloud service runs and a gamer exists, then
 * starts a chain of callbacks: version check, user properties, patch, a server batch for game
 * data, and a queue of load functions. A coroutine then polls asset bundles, loads the
 * "principale" scene additively and reveals the start button. mMustCheckFiles makes the chain
 * start once per Enter, and mIsReady gates Update between Enter and Leave. Most failures wait for
 * a connection, then retry or show Support and Login. One slider is reused for three phases, each
 * with its own maxValue.
 */
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CotcSdk;
using UnityEngine;
using Fabric.Answers;
using System.Collections;
using System.Collections.Generic;

namespace BraneBex
{
	/**
* This page is the first loaded when application is launch
* Check the presence of the data needed to continue application launch
* Also redirect to login when application is not connected to the Cloud
*/
public class CheckFileMenu : Page
{
	/// <summary>
	/// Progress bar visual
	/// </summary>
	public GameObject progressContainer;

	/// <summary>
	/// Object to tag the progression of the checks
	/// </summary>
	public Text Progress;

	/// <summary>
	/// Slider to show the progress of the checks
	/// </summary>
	public Slider sliderProgress;

	/// <summary>
	/// Check if data needed exist in the device's cache
	/// </summary>
	bool mMustCheckFiles = false;

	/// <summary>
	/// Check if page is ready
	/// </summary>
	bool mIsReady = false;
	
	/// <summary>
	/// Popup with few info about the game to keep the player waiting
	/// </summary>
	public GameObject helpPopup;
	/// <summary>
	/// Title of thr popup's information
	/// </summary>
	public Text helpTitleText;
	/// <summary>
	/// Body of thr popup's information
	/// </summary>
	public Text helpBodyText;

	/// <summary>
	/// Start button to start the game
	/// </summary>
	public Button btnStart;

	public Text gameVersion;

	/// <summary>
	/// Both animators are disabled in Awake and Enter and are enabled only at the end of
	/// PrepareMenu, once loading has finished.
	/// </summary>
	public Animator mouthAnimator;

	public Animator crownAnimator;

	public static string scene = "Page_CHECK_FILES_MENU";

	public override void Awake()
	{
		// nameID is assigned before base.Awake runs; moving it after would leave it unset while
		// base.Awake executes.
		nameID = this.GetType().Name;

		base.Awake();

		sliderProgress.gameObject.SetActive(false);
		btnStart.gameObject.SetActive(false);
		Progress.gameObject.SetActive(false);

		sliderProgress.value = 0;

		mouthAnimator.enabled = false;
		crownAnimator.enabled = false;

	}

	public override void Leave()
	{
		base.Leave();
		mIsReady = false;
	}

	public override void Enter()
	{
		// Resets every flag and visual so each entry starts a fresh attempt; mMustCheckFiles being
		// true is what lets the next Update start loading.
		base.Enter();
		gameVersion.text = "V " + Application.version;
		mMustCheckFiles = true;
		mIsReady = true;
		btnStart.gameObject.SetActive(false);
		progressContainer.SetActive(false);
		sliderProgress.value = 0;
		helpPopup.SetActive(false);

		mouthAnimator.enabled = false;
		crownAnimator.enabled = false;

		// The collected particle systems are kept so PrepareMenu can re-enable their emission once
		// loading completes.
		particleSystems = GetComponentsInChildren<ParticleSystem>();
		ParticleSystem.EmissionModule em;
		foreach (ParticleSystem ps in particleSystems)
		{
			em = ps.emission;
			em.enabled = false;
		}
	}

	public override void Update()
	{
		base.Update();

		if (!mIsReady)
		{
			return;
		}

		if (CotCManager.Instance.cotcRunning)
		{
			// mMustCheckFiles is cleared right after starting so CheckGameVersion is not called
			// again on later frames. The one-step callback is registered first so queued loads can
			// move the slider.
			if (mMustCheckFiles && CotCManager.Instance.Gamer != null) // connected to cloud, we are ready to synchronizing and load
			{
				ResourceManager.Instance.cbkProgressOneStep = ProgressUpdateOneStep;
				CotCManager.Instance.CheckGameVersion(StartLoadDatas);

				mMustCheckFiles = false;
			}
			else if (CotCManager.Instance.Gamer == null && PersistentDatasManager.Instance.user_id == string.Empty) // not connected to cloud, redirection to login
			{
				// This branch runs only with no gamer and an empty stored user_id. It clears both
				// flags, so Update stops, and hands off to Login. With no gamer but a stored
				// user_id, nothing happens and the page keeps waiting.
				mMustCheckFiles = false;
				mIsReady = false;
				MenuManager.Instance.ShowMenu (typeof(Login).Name);
			}
		}
	}

	/// <summary>
	/// PrepareMenu subtracts Time.deltaTime from this each frame. It resets to the full value
	/// whenever the loaded-bundle count changes; 10 * 60 * 1000 gives 600000.
	/// </summary>
	public float loadingBundleTimeOut = 10 * 60 * 1000;

	/// <summary>
	/// Countdown between help text changes; ChangeHelpText sets it back to 5.
	/// </summary>
	float timer = 5.0f;
	public void GotToHome()
	{
		// Checks run in order: unaccepted terms of use take priority over a pending tutorial step,
		// which takes priority over the home menu.
		if (PlayerPrefs.GetInt ("agree_terms_of_use", 0) == 0) {
			MenuManager.Instance.ShowPopup(typeof(PopupLegals).Name, true);
		}
		else if (TutorialManager.ContinueTutorial ()) {
			TutorialManager.LoadNextAB ();
		}else{
			MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
		}

	}

	/// <summary>
	/// Set when loading actually starts and used for millisecond analytics timings. For example,
	/// starting at 12.5 s and ending at 20 s logs 7500.
	/// </summary>
	private float startTimeLoading;

	/// <summary>
	/// Function used to increase progress visual in the progress bar
	/// </summary>
	private void ProgressUpdateOneStep()
	{
		// ResourceManager calls this once per finished queued function. maxValue holds the count
		// returned by StartLoadFunctionQueue, so the text reads like "3 / 12".
		sliderProgress.value++;
		Progress.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_CHARGEMENT_2") + sliderProgress.value + " / " + sliderProgress.maxValue;
	}

	private void StartLoadDatas(bool isSuccess)
	{
		// On a failed version check, nothing happens here.
		if (isSuccess)
		{
			MenuManager.Instance.HidePopup();

			PersistentDatasManager.Instance.loadUserProperties(ContinueLoadDatas);
		}
	}

	private void ContinueLoadDatas(bool isSuccess)
	{
		if (isSuccess)
		{
			// show progressbar
			// it contains help's infos
			// progressbar visual is updated
			// all files is loaded to ram
			// after that all file in cache will be loaded to ram

			if (Application.internetReachability == NetworkReachability.NotReachable)	
			{
				// With no network, this re-invokes itself once a connection returns and exits
				// before touching any UI.
				GameManager.Instance.WaitForConnection(() =>
					{
						ContinueLoadDatas(isSuccess);
					});
				
				return;
			}
			// Recorded after the reachability check, so time spent waiting for a network is not
			// counted.
			startTimeLoading = Time.time;

			progressContainer.SetActive(true);
			helpPopup.SetActive(false);

			sliderProgress.gameObject.SetActive(true);

			Progress.gameObject.SetActive(true);

			GameVersionData Data = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;

			sliderProgress.value = 0;


			// The patch failure branch and the 200/500 data failure branch unlock the menu and
			// hide the sprite. The success path hides the sprite at the end of PrepareMenu.
			MenuManager.Instance.ShowLoadingSprite();
			MenuManager.Instance.LockMenu();

			// On patch failure, sync is disabled and, after a connection is available, the Support
			// popup and Login are shown.
			CotCManager.Instance.ApplyPatch(delegate (bool patchSuccess)
					{
						if (!patchSuccess)
						{
							Utility.LogError("failed patch");
							MenuManager.Instance.UnlockMenu();
							MenuManager.Instance.HideLoadingSprite();
							GameManager.Instance.mustDoSynchWhenPossible = false;
							GameManager.Instance.WaitForConnection(() => {	
									MenuManager.Instance.ShowPopup(typeof(Support).Name);
									MenuManager.Instance.ShowMenu (typeof(Login).Name);
								});
							return;
						}	

						CotcSdk.Bundle check = Bundle.CreateObject();
						check["withoutVirtualfs"] = true;
						// Arguments for the "refreshGameDatas" batch: the virtual fs flag and the
						// anti-cheat token.
						check["token"] = AntiCheatManager.Instance.token;

						CotCManager.Instance.Gamer.Batches.Run("refreshGameDatas", check).Catch(ex =>
							{
								CotcException e = (CotcException)ex;
								
								// Logs error code and HTTP status, shows Support and Login once
								// connected, and reports to Crashlytics under the selected
								// environment's name.
								Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
								GameManager.Instance.WaitForConnection(() =>
									{
										MenuManager.Instance.ShowPopup(typeof(Support).Name);
										MenuManager.Instance.ShowMenu (typeof(Login).Name);
									});
								Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Loading Game Datas", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
							}).Done(
							delegate(Bundle result)
							{
								// The batch result's "datas" node is handed to the LoadDatas
								// coroutine, run on this page.
								StartCoroutine(GameManager.Instance.LoadDatas(result["datas"], delegate(bool success)
									{
										if (success)
										{
											// Queue order matters: ping, bundle lists and first
											// bundles run before localization and the configs.
											// Next bundles are queued only from tutorial step
											// GIVE_MINIS onward.
											ResourceManager.Instance.AddLoadFunctionToQueue(CotCManager.Instance.DoPing);
											ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.LoadAssetBundles);
											ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.loadFirstAssetBundles);

											if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.GIVE_MINIS)
											{
												ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.loadNextAssetBundles);
											}

											ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.loadLocalization);
											ResourceManager.Instance.AddLoadFunctionToQueue(AlliesManager.Instance.loadFriendsDailyFightConfig);
											ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadPlayerXpLevelUpConfig);
											ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadMercenaryXpLevelUpConfig);
											ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadWeaponXpLevelUpConfig);
											ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadAchievements);
											ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserAchievements);
						
						
											// StartLoadFunctionQueue's return value becomes the
											// slider maximum for per-step progress, and
											// CheckFileDone runs when the queue ends.
											sliderProgress.maxValue = ResourceManager.Instance.StartLoadFunctionQueue(CheckFileDone);
											sliderProgress.value = 0;
						
											GameManager.Instance.mustDoSynchWhenPossible = false;
										}
										else
										{
											Debug.Log("Failed");
											// Only codes 200 or 500 unlock the menu and show
											// Support. Any other code leaves the menu locked with
											// the loading sprite visible.
											if (result["datas"]["code"] == 200 || result["datas"]["code"] == 500)
											{
												MenuManager.Instance.UnlockMenu();
												MenuManager.Instance.HideLoadingSprite();
												GameManager.Instance.mustDoSynchWhenPossible = false;
												GameManager.Instance.WaitForConnection(() => {
														MenuManager.Instance.ShowPopup(typeof(Support).Name);
													});
											}
										}
									}));
							}, rejected =>
							{
								// Rejection shows Support once connected, without redirecting to
								// Login. Its Crashlytics report carries an empty stack trace.
								CotcException e = (CotcException)rejected;
								
								GameManager.Instance.WaitForConnection(() =>
									{
										MenuManager.Instance.ShowPopup(typeof(Support).Name);
									});
								Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name +  " Rejected Continue Load Datas", string.Empty + e.ErrorCode + " " + e.Message, string.Empty);
						
							});
					});
			
			

		}
	}


	public void CheckFileDone(bool success)
	{
		// Success moves on to bundle polling. Failure logs the elapsed time and restarts through
		// RetryLoad once connected.
		if (success)
		{
			StartCoroutine(PrepareMenu());
		}
		else
		{
			GameManager.Instance.mustDoSynchWhenPossible = false;

			long timing = (long)((Time.time - startTimeLoading) * 1000f);
			GameManager.Instance.googleAnalytics.LogTiming ("LOADING", timing, "LOAD_FAILED", "First Load");

			GameManager.Instance.WaitForConnection(RetryLoad);
		}
	}

	private void RetryLoad()
	{
		MenuManager.Instance.HidePopup();
		// The old queue is stopped before restarting from the version check, so two load queues do
		// not run at once.
		ResourceManager.Instance.StopLoadFunctionQueue();
		CotCManager.Instance.CheckGameVersion(StartLoadDatas);
	}

	private IEnumerator PrepareMenu()
	{
		MenuManager.Instance.ShowLoadingSprite();

		Progress.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_DOWNLOADING");

		GameManager.Instance.mustDoSynchWhenPossible = false;

		// During polling the slider acts as a spinner: +10 per poll, wrapping to 0 at 2000, and
		// jumping to max whenever another bundle finishes.
		sliderProgress.maxValue = 2000;
		sliderProgress.value = 0;


		bool isLoading = true;
		int nbLoaded = 0;
		int nbTotal = 25;
		int lastLoaded = -1;
		int nbError = 0;

		// Next step can be a loading, we need to check potential new bundle to preload
		bool all = true;
		bool isStarter = false;

		float timeout = loadingBundleTimeOut;

		// Before GIVE_MINIS, only starter bundles are awaited (all false, isStarter true).
		if (TutorialManager.GetStep()  < TutorialManager.eTUTO_STEP.GIVE_MINIS)
		{
			all = false;
			isStarter = true;
		}

		// Starts at 0 so the first frame polls. It is then reset to 10, so bundles are checked
		// every tenth frame.
		int checkAll01Frames = 0;

		while (isLoading && timeout > 0)
		{
			timeout -= Time.deltaTime;
			checkAll01Frames--;
			if (checkAll01Frames <= 0)
			{
				isLoading = !ResourceManager.Instance.checkAllAssetBundlesIsLoaded(all, isStarter, out nbLoaded, out nbTotal, out nbError);
				sliderProgress.value += 10;

				if (sliderProgress.value >= sliderProgress.maxValue)
				{
					sliderProgress.value = 0;
				}

				if (!helpPopup.activeSelf)
				{
					helpPopup.SetActive(true);
				}
		
				// Any bundle error aborts this coroutine and restarts loading from the version
				// check after the connection returns.
				if (nbError > 0)
				{
					Debug.LogError("Erreur " + nbError);
					GameManager.Instance.mustDoSynchWhenPossible = false;
					GameManager.Instance.WaitForConnection(RetryLoad);
					isLoading = false;
					yield break;
				}
				checkAll01Frames = 10;

			}

			if (CotCManager.Instance.mLostConnection)
			{
				Debug.LogError("Erreur internet");
				GameManager.Instance.mustDoSynchWhenPossible = false;
				GameManager.Instance.WaitForConnection(RetryLoad);
				isLoading = false;
				yield break;
			}
			// lastLoaded starts at -1, so the first pass always updates. The text shows the next
			// bundle index: 3 loaded of 25 reads "4/25".
			if (lastLoaded != nbLoaded)
			{
				timeout = loadingBundleTimeOut;
				sliderProgress.value = sliderProgress.maxValue;
				lastLoaded = nbLoaded;
				Progress.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_DOWNLOADING") + (nbLoaded + 1) + "/" + nbTotal;
			}
			yield return null;

			// Runs after the frame yield; once 5 seconds pass, a new tip is shown and the timer
			// resets.
			timer -= Time.deltaTime;
			
			if (timer <= 0)
			{
				ChangeHelpText();
			}
		}
		// The loop ended without all bundles loading before timeout ran out, so the exception is
		// logged and loading is retried.
		if (timeout <=0)
		{
			GameManager.Instance.mustDoSynchWhenPossible = false;
			GameManager.Instance.googleAnalytics.LogException ("TIMEOUT", false);
			GameManager.Instance.WaitForConnection(RetryLoad);
			yield break;
		}
		Progress.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_LOADING");

		sliderProgress.maxValue = 200;
		sliderProgress.value = 0;


		sliderProgress.value++;

		// The scene is loaded additively only once; if it is already loaded, the code goes
		// straight to the final reveal.
		if (!SceneManager.GetSceneByName("principale").isLoaded)
		{
			AsyncOperation async = SceneManager.LoadSceneAsync("principale", LoadSceneMode.Additive);

			if (async != null)
			{
				while (!async.isDone)
				{
					sliderProgress.value++;
					if (sliderProgress.value >= sliderProgress.maxValue) {
						sliderProgress.value = 0;

						// The slider advances one step per frame and wraps at 200. Each wrap shows
						// a random tip from 1 to 13, formatted with two digits, e.g. 7 becomes
						// "07".
						int tipsNumber = Random.Range(1, 14);

						helpTitleText.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/Game_Tips_Title_"+tipsNumber.ToString("D2"));
						helpBodyText.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/Game_Tips_Body_"+tipsNumber.ToString("D2"));
	
					}
					yield return null;
				}
			}
			else
			{
				Utility.LogError ("Scene principale not loaded");
				// A null operation shows a connection-problem popup with a single left button that
				// calls RetryLoad.
				PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popup.SetInfos(I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Title"), I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Body"), "YES", "NO");
				popup.buttonRight.gameObject.SetActive(false);
				popup.buttonLeft.gameObject.SetActive(true);
				popup.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Button");
				popup.SetCallbackLeft(RetryLoad);
				MenuManager.Instance.ShowPopup(popup, true);
				yield break;
			}
			sliderProgress.value = sliderProgress.maxValue;
			// Three frames pass after the scene finishes before the quest list menu content is
			// refreshed.
			yield return null;
			yield return null;
			yield return null;
			MenuManager.Instance.GetMenu(MenuManager.QUEST_LIST_MENU).UpdateContent();
		}
		
		sliderProgress.value =sliderProgress.maxValue;
		helpPopup.SetActive(false);

		yield return new WaitForEndOfFrame();

		sliderProgress.gameObject.SetActive(false);
		Progress.gameObject.SetActive(false);

		// Ok ready to go
		btnStart.gameObject.SetActive(true);
		MenuManager.Instance.HideLoadingSprite();

		// Cleared so later ResourceManager steps no longer drive this page's slider.
		ResourceManager.Instance.cbkProgressOneStep = null;

		AdsManager.Instance.Initialize();
		yield return null;

		mouthAnimator.enabled = true;
		crownAnimator.enabled = true;

		foreach (ParticleSystem ps in particleSystems)
		{
			ParticleSystem.EmissionModule em = ps.emission;
			em.enabled = true;
		}

		long loadingTime = (long)((Time.time - startTimeLoading) * 1000f);
		GameManager.Instance.googleAnalytics.LogTiming ("LOADING", loadingTime, "LOAD", "First Load");

	}

	public void ChangeHelpText()
	{
		timer = 5.0f;

		// Random.Range with ints excludes the upper bound, so help is 1 to 5 and each value
		// selects a tip category with its own count.
		int help = Random.Range(1, 6);

		int nbTips = 15;
		string helpTypeTitle = "Game_Tips";

		if (help == 1)
		{
			nbTips = 10;
			helpTypeTitle = "Quick_Start";
		}
		else if (help == 2)
		{
			nbTips = 15;
			helpTypeTitle = "Game_Tips";
		}
		else if (help == 3)
		{
			nbTips = 21;
			helpTypeTitle = "Things_to_Know";
		}
		else if (help == 4)
		{
			nbTips = 5;
			helpTypeTitle = "About_Packs";

		}
		else if (help == 5)
		{
			nbTips = 12;
			helpTypeTitle = "Castle_Battle";
		}

		// The upper bound is excluded here too: Quick_Start picks 1 to 9, giving keys like
		// "Help/Quick_Start_Title_03".
		int tipsNumber = Random.Range(1, nbTips);
		helpTitleText.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/"+helpTypeTitle+"_Title_" + tipsNumber.ToString("D2"));
		helpBodyText.text = I2.Loc.LocalizationManager.GetTermTranslation("Help/"+helpTypeTitle+"_Body_" + tipsNumber.ToString("D2"));
	}
}
}
