/*
 * Runs the shop page: it shows pack prices read from the expense table, restores the remembered
 * section tab, and drives the tutorial and hero-day display. It opens confirmation popups for
 * recruit, hero and edge packs, and runs the purchase as a server batch. On success it queues
 * user-data reloads and then either opens the draw animation or fills a multi-result list. The
 * static sectionToDisplay carries the chosen tab between visits, and sortMerc is shared between
 * the purchase result handler and the CreateList coroutine. isReady, set at the end of
 * UpdateContent, keeps the UpdateTimer countdown loop running.
 */
using System.Collections.Generic;

using System;
using LitJson;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

using CotcSdk;
using Fabric.Crashlytics;


namespace BraneBex{	
	/// <summary>
	/// This class handles the UI for the pack menu.
	/// </summary>	
	public class BuyPackMenu : Page {
		
		/// <summary>
		/// Level labels for the two pack kinds. DebugUpdatePackLevel and the multi-purchase reload
		/// callback fill them from mUserProperties.
		/// </summary>
		public Text recruitLevel;
		public Text heroLevel;
		

		/// <summary>
		/// Character IDs returned by the most recent successful purchase, replaced on each one. It
		/// stays null until a purchase succeeds and is read-only from outside through
		/// characterIDWin.
		/// </summary>
		List<Bundle> _characterIDWin;
		public List<Bundle> characterIDWin {
			get { return _characterIDWin; }
		}
		/// <summary>
		/// Parallel to the returned IDs: entry i belongs to character i, and a value of 0 marks
		/// that character as seen for the first time.
		/// </summary>
		public List<Bundle> charactersSeen;

		/// <summary>
		/// Shop tabs. Leave records the active tab here and UpdateContent turns the matching toggle
		/// back on.
		/// </summary>
		public enum eSECTION {
			ITEM_GACHA,
			RAID_GACHA,
			RESOURCES,
			UPGRADES,
			SPECIALS
		}
		/// <summary>
		/// Static, so the last tab survives leaving and re-entering the page. It starts on
		/// ITEM_GACHA.
		/// </summary>
		public static eSECTION sectionToDisplay = eSECTION.ITEM_GACHA;

		/// <summary>
		/// Called only for characters seen for the first time, to decide whether they count as the
		/// main first-seen result. When no predicate is passed, every purchase already counts as
		/// having one.
		/// </summary>
		private delegate bool DisplayFirstSeenCondition(CharacterManager.Character character);

		public PackMercGachaSlider heroFeatSlider;
		public PackMercGachaSlider edgeFeatSlider;
		public GameObject zoneRecruitGold;
		public GameObject zoneShopItem;
		public ScrollRect scrollRect;
		public ShopItems packContainer;
		public PopupSpecialShop specialsPack;
		public GameObject specialsNotification;
		public GameObject containerTop;

		public GameObject multiResutPopup;
		/// <summary>
		/// Result icons collected from iconMultiResultRoot's children in Start. Their sprites are
		/// cleared in Start and QuitMultiResultPopup, and their parents are hidden at the start of
		/// each successful purchase.
		/// </summary>
		ButtonCharacterList[] iconMultiResult;
		public RectTransform iconMultiResultRoot;

		/// <summary>
		/// Shown in Start and ActiveSectionGacha when unlock_gacha_gold_100 is above zero; nothing
		/// in this class hides it again.
		/// </summary>
		public GameObject specialGachaGold;



		public BuyItems popupBuyItem;
		public PopupUseStars	popupBuyStars;
		public Text nbEmerald;
		public Text nbGreenStars;
		public Text nbRedStars;
		public Text costRecruit;
		public Text costPremium;

		public Button firstTutoBtnRecruit;
		public GameObject firstTutoOutlineRecruit;
		public GameObject secondTutoOutlinePremium;
		public GameObject handTutoPremium;
		public Button secondTutoBtnPremium;

		public ContextualTutorial	contextualTutoUseStar;
		public ContextualTutorial	contextualTutoSpecials;

		public GameObject contextualTutoStarLevel;

		/// <summary>
		/// Hero-day block, visible only while the current time lies inside the event's pack window.
		/// UpdateContent and UpdateTimer both keep it in step.
		/// </summary>
		public GameObject zoneHeroDay;
		[SerializeField]
		Text heroDayPeriod;
		[SerializeField]
		Text heroDayTextRemaining;


		/// <summary>
		/// Tutorial masks. Awake and Enter turn all four off, and UpdateContent turns some on for
		/// specific tutorial steps.
		/// </summary>
		public GameObject tutoMask;
		public GameObject tutoMaskPremium;
		public GameObject tutoMaskRecruit;
		public GameObject tutoMaskCenter;

		public Toggle toggleRaidBoss;
		public GameObject buttonRaidBossOff;
		public Toggle toggleSpecials;
		public GameObject buttonSpecialsOff;
		public Toggle toggleResources;
		public Toggle toggleItems;
		public Toggle toggleGacha;
		public GameObject highlightHeroDay;

		/// <summary>
		/// scrollAdapter is fetched from the same GameObject in Start, and CreateList needs it.
		/// </summary>
		public CharactersScrollList scrollList;
		protected CharacterScrollRectAdapter scrollAdapter;
		/// <summary>
		/// Shows how many characters the last purchase returned.
		/// </summary>
		[SerializeField]
		Text nbMercenaries;


		/// <summary>
		/// nameID is assigned before anything else. The contextual-tutorial keys built later append
		/// suffixes such as "UseStars" to it.
		/// </summary>
		public override void Awake() {
			nameID = MenuManager.BUY_MENU;
			
			base.Awake();
			highlightHeroDay.SetActive(false);

			secondTutoOutlinePremium.SetActive(false);
			firstTutoOutlineRecruit.SetActive(false);

			contextualTutoUseStar.gameObject.SetActive(false);
			contextualTutoSpecials.gameObject.SetActive(false);
			contextualTutoStarLevel.SetActive(false);

			handTutoPremium.SetActive(false);
			specialsNotification.SetActive(false);
			multiResutPopup.SetActive(false);


			tutoMask.SetActive(false);
			tutoMaskCenter.SetActive(false);
			tutoMaskPremium.SetActive(false);
			tutoMaskRecruit.SetActive(false);


			// The cast needs the assigned slider to be a PackEdgeGachaSlider; any other type makes
			// the "as" yield null and the next access throw. Enter reactivates the slider only
			// when a raid boss event exists after the tutorial.
			edgeFeatSlider.gameObject.SetActive(false);
			(edgeFeatSlider as PackEdgeGachaSlider).edgeIconesContainer.SetActive(false);

		}
		
		
		public override void Start() {
			base.Start();
			// Must run before any purchase result reaches CreateList, which calls
			// scrollAdapter.Init.
			scrollAdapter = scrollList.GetComponent<CharacterScrollRectAdapter>();
			// Captured once; later purchases reuse this array rather than searching the children
			// again.
			iconMultiResult = iconMultiResultRoot.gameObject.GetComponentsInChildren<ButtonCharacterList>();
			foreach(ButtonCharacterList item in iconMultiResult)
				item.icon.sprite = null;

			// Same unlock rule as ActiveSectionGacha, applied once when the page starts.
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.unlock_gacha_gold_100 > 0) {
				specialGachaGold.SetActive(true);
			}
		}


		/// <summary>
		/// Records the active tab for the next visit.
		/// </summary>
		public override void Leave() {
			base.Leave();

			// The checks run in a fixed order, so if several toggles are on the last match wins.
			// For example, with both Gacha and Resources on, RESOURCES is stored.
			if (toggleSpecials.isOn)
				sectionToDisplay = eSECTION.SPECIALS;
			if (toggleGacha.isOn)
				sectionToDisplay = eSECTION.ITEM_GACHA;
			if (toggleRaidBoss.isOn)
				sectionToDisplay = eSECTION.RAID_GACHA;
			if (toggleItems.isOn)
				sectionToDisplay = eSECTION.UPGRADES;
			if (toggleResources.isOn)
				sectionToDisplay = eSECTION.RESOURCES;


			// UpdateContent can turn the scroll rect on during a tutorial step; leaving the page
			// always leaves it enabled.
			scrollRect.enabled = true;

		}
		
		
		public override void Enter() {
			base.Enter();

			// ScrollToTop resets only y and z, so the horizontal position is kept.
			ScrollToTop();

			// Always display the pack container instead of the special when landing on the page.
			packContainer.gameObject.SetActive(true);
			specialsPack.gameObject.SetActive(false);

			popupBuyItem.gameObject.SetActive(false);



			// Finds the expense row whose Item is "Hero Pack x1" and reads its Diamond price.
			// "N00" formats with group separators and no decimals, so 1234 becomes "1,234" under
			// an en-US culture.
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Hero Pack x1");
			int costPack = (int) gameExpense["Diamond"];

			costPremium.text = costPack.ToString("N00", Utility.GetCurrentCultureInfo());

			// The recruit pack is priced in Gold from the "Recruit Pack x1" row.
			// OpenBuyRecruitPack and the BuyXRecruit methods read the same row again.
			gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			int costPackRecruit = (int) gameExpense["Gold"];

			costRecruit.text = costPackRecruit.ToString("N00", Utility.GetCurrentCultureInfo());

			// Clears any tutorial masks left over from a previous visit; UpdateContent re-enables
			// the ones the current tutorial step needs.
			tutoMask.SetActive(false);
			tutoMaskCenter.SetActive(false);
			tutoMaskPremium.SetActive(false);
			tutoMaskRecruit.SetActive(false);
			buttonSpecialsOff.SetActive(false);


		
			// This only gives the specials toggle UI selection; UpdateContent's section switch is
			// what turns a toggle on.
			if (Singleton<NavigationManager>.Instance.mIsShowingSpecialShop) {
				toggleSpecials.Select();
			}
		
			// The edge slider is shown only for an active raid boss event after the tutorial.
			// AnimationOpenEnded and UpdateContent touch it only when it is active.
			if ((Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) && (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.TUTO_ENDED)) {
				edgeFeatSlider.gameObject.SetActive(true);
			}






			((Footer)Singleton<MenuManager>.Instance.CurrentFooter).buttonPacks.Select();

		}
		
		/// <summary>
		/// Runs after the open animation. UpdateContent comes first because it sets isReady;
		/// UpdateTimer's loop would exit at once if isReady were still false.
		/// </summary>
		public override void AnimationOpenEnded() {
			base.AnimationOpenEnded();

			UpdateContent();

			heroFeatSlider.BeforeMoveToNext();
			if (edgeFeatSlider.gameObject.activeSelf) edgeFeatSlider.BeforeMoveToNext();

			StartCoroutine(UpdateTimer());


		}
		
		public override void UpdateContent() {
			base.UpdateContent();
			// The pack list refreshes in its own coroutine and may finish after this method
			// returns.
			StartCoroutine(packContainer.UpdateContent());

			nbEmerald.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.emerald.ToString("N00", Utility.GetCurrentCultureInfo());
			nbGreenStars.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.green_star.ToString("N00", Utility.GetCurrentCultureInfo());
			nbRedStars.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_star.ToString("N00", Utility.GetCurrentCultureInfo());
			
			// Any name other than "hero" fills the recruit label, so the two calls cover both
			// labels.
			DebugUpdatePackLevel("recruit");
			DebugUpdatePackLevel("hero");

			// The notification appears when the stored special_id differs from the current shop's
			// specials_id. SwitchSpecials clears it by storing that id.
			if (Singleton<EventManager>.Instance.mSpecialsShop != null) {
				if (Singleton<PersistentDatasManager>.Instance.userDatas["special_id"] != (int)Singleton<EventManager>.Instance.mSpecialsShop["specials_id"]) {
					specialsNotification.SetActive(true);
				}
			}

			contextualTutoUseStar.gameObject.SetActive(false);
			contextualTutoSpecials.gameObject.SetActive(false);
			firstTutoOutlineRecruit.SetActive(false);
			secondTutoOutlinePremium.SetActive(false);
			containerTop.SetActive(true);
			handTutoPremium.SetActive(false);
			
			TutorialManager.eTUTO_STEP tutoStep = TutorialManager.GetStep();
			// During the tutorial only the gacha tab can be used: the other toggles are made
			// non-interactable and gacha is selected.
			if (tutoStep < TutorialManager.eTUTO_STEP.TUTO_ENDED) {
				toggleRaidBoss.interactable = false;
				toggleSpecials.interactable = false;
				toggleResources.interactable = false;
				toggleItems.interactable = false;

				toggleGacha.Select();
			}
			else {

				// With no raid event, the raid toggle is replaced by its "off" object so it cannot
				// be chosen.
				if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) {
					toggleRaidBoss.interactable = true;
					toggleRaidBoss.gameObject.SetActive(true);
					buttonRaidBossOff.SetActive(false);
				}
				else {
					toggleRaidBoss.gameObject.SetActive(false);
					buttonRaidBossOff.SetActive(true);
				}

				if (Singleton<EventManager>.Instance.mSpecialsShop != null) {
					toggleSpecials.interactable = true;
					toggleSpecials.gameObject.SetActive(true);
					buttonSpecialsOff.SetActive(false);
				}
				else {
					toggleSpecials.gameObject.SetActive(false);
					buttonSpecialsOff.SetActive(true);
				}


				// Restores the remembered tab. RAID_GACHA and SPECIALS fall back to the gacha tab
				// when their event is gone; for example, leaving on RAID_GACHA after the raid
				// ended lands on gacha.
				switch (sectionToDisplay) {
				case eSECTION.ITEM_GACHA:
					toggleGacha.isOn = true;
					break;
				case eSECTION.RAID_GACHA:
					if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) {
						toggleRaidBoss.isOn = true;
					}
					else {
						toggleGacha.isOn = true;
					}
					break;
				case eSECTION.RESOURCES:
					toggleResources.isOn = true;
					break;
				case eSECTION.UPGRADES:
					toggleItems.isOn = true;
					break;
				case eSECTION.SPECIALS:
					if (Singleton<EventManager>.Instance.mSpecialsShop != null) {
						toggleSpecials.isOn = true;
						// Called directly as well as through isOn, so the specials content and the
						// seen-id update happen even if the toggle's listener does not fire.
						SwitchSpecials(true);
					}
					else {
						toggleGacha.isOn = true;
					}
					break;
				default:
					toggleGacha.isOn = true;
					break;
				}
			}



			// At this tutorial step every button is disabled except the premium recruit button.
			// The content is scrolled to y = 250, and the other zones and the top bar are hidden.
			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_PREMIUM_RECRUIT) {
					TutorialManager.InactiveAllButtons();

					((Footer)Singleton<MenuManager>.Instance.CurrentFooter).firstTutoPackStroke.SetActive(false);
					secondTutoBtnPremium.interactable = true;
					secondTutoOutlinePremium.SetActive(true);
					Vector3 vec = new Vector3();
					vec.x = scrollRect.content.localPosition.x;
					vec.y = 250.0f;
					scrollRect.content.localPosition = vec;
					scrollRect.enabled = true;
				handTutoPremium.SetActive(true);

					tutoMask.SetActive(true);
					tutoMaskCenter.SetActive(false);
					tutoMaskPremium.SetActive(false);
					zoneShopItem.SetActive(false);
					zoneRecruitGold.SetActive(false);

					containerTop.SetActive(false);

			}
			else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_ANIM_TIRAGE) 
			{
				// Moves the tutorial on to SHOW_TEAM_BUTTON and leaves only the footer's
				// characters button usable.
				TutorialManager.InactiveAllButtons();
				((Footer)Singleton<MenuManager>.Instance.CurrentFooter).firstTutoCharsStroke.SetActive(true);
				((Footer)Singleton<MenuManager>.Instance.CurrentFooter).buttonChars.interactable = true;

				containerTop.SetActive(false);

				tutoMask.SetActive(true);
				tutoMaskPremium.SetActive(true);

				// TUTO
				TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_TEAM_BUTTON, true);
			}
			else if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID+"UseStars")) {
				// At most one contextual tutorial starts per refresh, in this priority: UseStars,
				// then Specials (only with a shop), then Levels (only with red stars above zero).
				// The first two are marked seen in HideContextualTuto.
				contextualTutoUseStar.gameObject.SetActive(true);
				contextualTutoUseStar.InstantiatePrefab();
			}
			else if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID+"Specials") && (Singleton<EventManager>.Instance.mSpecialsShop != null)) {
				contextualTutoSpecials.gameObject.SetActive(true);
				contextualTutoSpecials.InstantiatePrefab();
			}
			else if ((!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID+"Levels")) && (Singleton<PersistentDatasManager>.Instance.mUserConfig.red_star > 0)) {
				contextualTutoStarLevel.SetActive(true);
				// Levels has no prefab to dismiss, so it is marked seen as soon as it is shown.
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID+"Levels");
			}



			// Milliseconds since unixStartDateTime are compared against hd_pack_start_date and
			// hd_promo_pack_end_date. The period label reads month/day, e.g. "3/5-3/12" for 5
			// March to 12 March.
			if (Singleton<EventManager>.Instance.mHeroDay != null) {
				if (tutoStep >= TutorialManager.eTUTO_STEP.TUTO_ENDED) {
					TimeSpan t = (DateTime.UtcNow - Utility.unixStartDateTime);

					if ((t.TotalMilliseconds >= Singleton<EventManager>.Instance.mHeroDay.hd_pack_start_date) && (t.TotalMilliseconds < Singleton<EventManager>.Instance.mHeroDay.hd_promo_pack_end_date)) {
						zoneHeroDay.SetActive(true);

						DateTime start = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroDay.hd_pack_start_date);
						DateTime end = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroDay.hd_promo_pack_end_date);
						
						heroDayPeriod.text = string.Format("{0}/{1}-{2}/{3}", start.Month, start.Day, end.Month, end.Day);

						highlightHeroDay.SetActive(true);
					}
					else {
						zoneHeroDay.SetActive(false);
						highlightHeroDay.SetActive(false);
					}
				}
				else {
					zoneHeroDay.SetActive(false);
					highlightHeroDay.SetActive(false);
				}
			}
			else {
				zoneHeroDay.SetActive(false);
				highlightHeroDay.SetActive(false);
			}



			// The UpdateTimer loop runs only while this is true.
			isReady = true;

			// The hero slider is always refreshed; the edge slider only when Enter activated it.
			heroFeatSlider.UpdateContent();
			if (edgeFeatSlider.gameObject.activeSelf) edgeFeatSlider.UpdateContent();
		}

		/// <summary>
		/// During the premium-recruit tutorial step the pointing hand is shown again whenever focus
		/// changes.
		/// </summary>
		public override void Focus(bool _focus) {
			base.Focus(_focus);

			// TUTO
			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_PREMIUM_RECRUIT) {

				handTutoPremium.SetActive(true);
			}
		}
		
		/// <summary>
		/// This function creates a popup to warn the user about a recruit pack purchase,
		/// then proceeds to ask for the recruit pack to the server.
		/// </summary>
		public void OpenBuyRecruitPackPopup() {
			// Offers one pack and a bulk buy of up to 10 that the player's gold can cover.
			OpenBuyRecruitPack(1, 10, BuyOneRecruit, BuyTenRecruit);
		}
	
		/// <summary>
		/// Buys a minimum of 100. A max of -1 is not above the minimum, so the bulk button stays
		/// hidden and the null callback is never attached.
		/// </summary>
		public void OpenBuyRecruitPackSuperGachaPopup() {
			OpenBuyRecruitPack(100, -1, BuyOneHundredRecruit, null);
		}



		/// <summary>
		/// Prices in gold from the recruit row. If gold cannot cover minNbPacks, the gold shop
		/// popup opens instead. Otherwise the general popup gets a right button for minCallback
		/// and, when a larger affordable count exists, a left button for maxCallback.
		/// </summary>
		private void OpenBuyRecruitPack(int minNbPacks, int maxNbPacks, Callback minCallback, Callback maxCallback) {
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			int costPack = (int) gameExpense["Gold"];

			// Example: cost 1000 and minNbPacks 100 need at least 100,000 gold, or the gold popup
			// opens.
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.gold < costPack * minNbPacks) {
				Singleton<NavigationManager>.Instance.ShowPopupGold();
			}
			else {
				// Creating popup.
				PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				
				popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Recruit_Pack_Warning_Title");
				popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Recruit_Pack_Warning_Body");

				// Example: gold 4500, cost 1000, max 10 gives floor(4.5) = 4 and then min(4, 10) =
				// 4. The left button then reads 4 packs for "4,000". With gold 1500 the count is
				// 1, equal to the minimum, so the left button is hidden.
				int nbPack = (int) Math.Floor((double) Singleton<PersistentDatasManager>.Instance.mUserConfig.gold / (double) costPack);
				nbPack = Math.Min(nbPack, maxNbPacks);

				popup.buttonRight.gameObject.SetActive(true);
				if (nbPack == minNbPacks || maxNbPacks <= minNbPacks) {
					popup.buttonLeft.gameObject.SetActive(false);
				}
				else {
					popup.buttonLeft.gameObject.SetActive(true);
					popup.SetCallbackLeft(maxCallback);
					popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Recruit_Pack_Warning_Button_B")
						.Replace("XX", nbPack.ToString())
						.Replace("YY", (costPack * nbPack).ToString("N00", Utility.GetCurrentCultureInfo()));
				}

				string translation = LocalizationManager.GetTermTranslation("PopUps/Recruit_Pack_Warning_Button_A")
					.Replace("XX", costPack.ToString("N00", Utility.GetCurrentCultureInfo()));
				// A single pack uses the Button_A text. Otherwise the Button_B text is built for
				// the minimum count, and the nine characters after its first '=' are replaced with
				// the nine after Button_A's first '='. Both texts need at least nine characters
				// there, or Substring throws. When no '=' exists, IndexOf's -1 plus 1 starts the
				// substring at 0.
				if (minNbPacks == 1) {
					popup.textButtonRight.text = translation;
				}
				else {
					string button = LocalizationManager.GetTermTranslation("PopUps/Recruit_Pack_Warning_Button_B")
						.Replace("XX", minNbPacks.ToString())
					.Replace("YY", (costPack * minNbPacks).ToString("N00", Utility.GetCurrentCultureInfo()));

					button = button.Replace(button.Substring(button.IndexOf('=') + 1, "#000080ff".Length), translation.Substring(translation.IndexOf('=') + 1, "#000080ff".Length));

					popup.textButtonRight.text = button;
				}
				
				popup.SetCallbackRight(minCallback);

				Singleton<MenuManager>.Instance.ShowPopup(popup);
			}
		}
		
		/// <summary>
		/// The popup is hidden before the purchase so the locked menu shows the page underneath.
		/// </summary>
		public void BuyOneRecruit() {
			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("recruit", 1);
		}
		
		/// <summary>
		/// The count is recomputed from current gold rather than taken from the popup, capped at
		/// 10. For example, gold 4500 at cost 1000 buys 4.
		/// </summary>
		public void BuyTenRecruit() {
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			int costPack = (int) gameExpense["Gold"];

			int nbPack = (int) Math.Floor((double) Singleton<PersistentDatasManager>.Instance.mUserConfig.gold / (double) costPack);
			nbPack = Math.Min(nbPack, 10);

			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("recruit", nbPack);
		}

		/// <summary>
		/// Cap of 50. The always-false predicate means a first-seen character never counts as the
		/// main one, so unless exactly one ID comes back the result goes to the multi-result list.
		/// </summary>
		public void BuyFiftyRecruit() {
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			int costPack = (int) gameExpense["Gold"];

			int nbPack = (int) Math.Floor((double) Singleton<PersistentDatasManager>.Instance.mUserConfig.gold / (double) costPack);
			nbPack = Math.Min(nbPack, 50);

			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("recruit", nbPack, (CharacterManager.Character character) => { return false; });
		}

		/// <summary>
		/// Same as BuyFiftyRecruit with a cap of 100; this is the callback used by the super-gacha
		/// popup.
		/// </summary>
		public void BuyOneHundredRecruit() {
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			int costPack = (int) gameExpense["Gold"];

			int nbPack = (int) Math.Floor((double) Singleton<PersistentDatasManager>.Instance.mUserConfig.gold / (double) costPack);
			nbPack = Math.Min(nbPack, 100);

			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("recruit", nbPack, (CharacterManager.Character character) => { return false; });
		}

		/// <summary>
		/// This function creates a popup to warn the user about a hero pack purchase,
		/// then proceeds to ask for the hero pack to the server.
		/// </summary>
		public void OpenBuyHeroPackPopup() {
			// Hides the tutorial hand as soon as the premium button is pressed.
			handTutoPremium.SetActive(false);
			
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Hero Pack x1");
			int costPack = (int) gameExpense["Diamond"];
			
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds < costPack) {
				Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
			}
			else {
				// Creating popup.
				PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				
				int nbDiamonds = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
				popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Hero_Pack_Warning_Title");
				// The body shows the uncapped affordable count. Example: 2750 diamonds at cost 250
				// gives 11 in the body, which is then capped to 10 for the bulk button.
				int nbPack = (int) Math.Floor((double) nbDiamonds / (double) costPack);
				popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Hero_Pack_Warning_Body")
					.Replace("XX", nbDiamonds.ToString())
						.Replace("YY", nbPack.ToString());
				

				popup.buttonRight.gameObject.SetActive(true);
				nbPack = Math.Min(nbPack, 10);
				// The bulk button appears only when at least 10 packs are affordable and the
				// tutorial step is exactly TUTO_ENDED.
				if ((nbPack == 10) && (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.TUTO_ENDED)) {
					popup.buttonLeft.gameObject.SetActive(true);
				}
				else {
					popup.buttonLeft.gameObject.SetActive(false);
				}

				popup.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Hero_Pack_Warning_Button_A")
						.Replace("XX", costPack.ToString());
				// The left label is set even when its button is hidden. BuyTenHeroPack requests 10
				// packs regardless of this text.
				popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Hero_Pack_Warning_Button_B")
					.Replace("XX", nbPack.ToString()).Replace("YY", (costPack * nbPack).ToString());
						
				popup.SetCallbackRight(BuyOneHeroPack);
				popup.SetCallbackLeft(BuyTenHeroPack);
				
				Singleton<MenuManager>.Instance.ShowPopup(popup);
			}
		}
		
		/// <summary>
		/// Buying the first hero pack in the premium-recruit step moves the tutorial on to the draw
		/// animation step.
		/// </summary>
		public void BuyOneHeroPack() {
			// TUTO
			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_PREMIUM_RECRUIT) {
				TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_ANIM_TIRAGE, true);
			}

			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("hero", 1);
		}
		
		public void BuyTenHeroPack() {
			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("hero", 10);
		}


		/// <summary>
		/// The pack name "edge" makes BuyCharacterPack run the edge batch instead of the normal
		/// one.
		/// </summary>
		public void BuyOneEdgePack() {
			Singleton<MenuManager>.Instance.HidePopup();
			BuyCharacterPack("edge", 1);
		}

		/// <summary>
		/// Priced from the "Hero Pack x1" diamond row, like the hero pack, but it offers only a
		/// single purchase.
		/// </summary>
		public void OpenBuyEdgePackPopup() {
			JsonData gameExpense = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Hero Pack x1");
			int costPack = (int) gameExpense["Diamond"];
			
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds < costPack) {
				Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
			}
			else {
				// Creating popup.
				PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				
				int nbDiamonds = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
				popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Edge_Pack_Warning_Title");
				int nbPack = (int) Math.Floor((double) nbDiamonds / (double) costPack);
				popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Edge_Pack_Warning_Body")
					.Replace("XX", nbDiamonds.ToString())
						.Replace("YY", nbPack+string.Empty);
				

				popup.buttonRight.gameObject.SetActive(true);

				popup.buttonLeft.gameObject.SetActive(false);

				popup.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Edge_Pack_Warning_Button_A")
						.Replace("XX", costPack.ToString());
						
				popup.SetCallbackRight(BuyOneEdgePack);
				
				Singleton<MenuManager>.Instance.ShowPopup(popup);
			}
		}

		/// <summary>
		/// This function ask the server to buy a pack whose name is in parameter.
		/// </summary>
		/// <param name="packName">Name of the pack</param>
		/// <param name="nbPacks">Nb packs.</param>
		private void BuyCharacterPack(string packName, int nbPacks, DisplayFirstSeenCondition displayFirstSeen = null) {
			// Blocks other menu input until the result handler calls UnlockMenu.
			Singleton<MenuManager>.Instance.LockMenu();
			
			// Call CotC SDK
			Bundle bundleArgs = Bundle.CreateObject();
			bundleArgs["pack"] = packName;
			bundleArgs["nbPacks"] = nbPacks;

			// Every pack name except "edge" goes to the "buyCharacter" batch.
			string batchName = "buyCharacter";
			if (packName == "edge") {
				batchName = "buyEdgeCharacter";
			}
			
			// The anti-cheat token is sent along with the pack name and count.
			bundleArgs["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run(batchName, bundleArgs)
				.Catch(ex => {
					// The cast needs the failure to be a CotcException; any other exception type
					// would throw here.
					CotcException err = (CotcException)ex;
					Utility.LogError("Failed : " + err.ErrorCode + " (" + err.HttpStatusCode + ")");
					
					// Shows the Support popup once the connection is back, then reports the
					// failure with the selected environment's name.
					Singleton<GameManager>.Instance.WaitForConnection(() => { Singleton<MenuManager>.Instance.ShowPopup(nameof(Support), false); });

					Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Buy Character", string.Empty + err.ErrorCode + " " + ((Exception)err).Message, ((Exception)err).StackTrace);
				})
					.Done(result => {
					// Unlocks before the code is checked, so the menu is usable again whatever the
					// server returned.
					Singleton<MenuManager>.Instance.UnlockMenu();
					
					// The reconnect flag is used only when the code is not 200.
					bool reconnectOnErr = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

					if ((int)result["code"] == 200) {
						// reload hero database
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserMercenaries);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserProperties);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);

						// If result is OK, read the character ID and send them to active page on char sheet
						_characterIDWin = result["characterIDs"].AsArray();
						charactersSeen = result["charactersSeen"].AsArray();

						// Clears result icons left over from a previous purchase.
						foreach (var item in iconMultiResult)
							item.transform.parent.gameObject.SetActive(false);

						CharacterManager.Character character = null;
						bool isFirstSeenChar = false;
						// Starts true when no predicate is given, so any first-seen character
						// sends the player to the draw animation.
						bool isMainCharFirstSeen = displayFirstSeen == null;

						// Rebuilt on every purchase. Each entry is a level-1 placeholder with no
						// weapon and an ID equal to its index, which CreateList hands to the
						// scroll adapter.
						sortMerc.Clear();
						for (int i = 0; i < _characterIDWin.Count; i++) {
							PersistentDatasManager.Mercenary merc = new PersistentDatasManager.Mercenary() { characterID = (int)_characterIDWin[i], userWeaponID = -1, level = 1, ID = i, };
							sortMerc.Add(merc);

							int charID = (int)_characterIDWin[i];
							// Looks up by merc_id and yields null if the character is missing from
							// the local table.
							character = Singleton<CharacterManager>.Instance.characters.Find(delegate(CharacterManager.Character Item) { return Item.merc_id == charID; });

							// Sets the any-new flag. The predicate is asked only while no main
							// first-seen character has been found yet.
							if ((int)charactersSeen[i] == 0) {
								isFirstSeenChar = true;
								if (!isMainCharFirstSeen) {
									if (displayFirstSeen(character))
										isMainCharFirstSeen = true;
								}
							}

							// A missing character is reported. Otherwise an analytics event is
							// logged with the rarity name at merc_rarity - 1, which treats rarity
							// as 1-based.
							if (character == null) {
								Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Buy Character", "Not Found character " + charID, string.Empty);
							}
							else {
								Singleton<GameManager>.Instance.googleAnalytics.LogEvent("MERCENARIES", packName, Utility.rarityName[character.merc_rarity - 1], charID);
							}
						}
						nbMercenaries.text = sortMerc.Count.ToString("N00", Utility.GetCurrentCultureInfo());

						// One result, or a main first-seen character among new ones, leads to the
						// draw animation once the reloads finish. Example: a hero x10 with one new
						// character goes there; the same draw with no new characters shows the
						// result list.
						if ((isMainCharFirstSeen && isFirstSeenChar) || _characterIDWin.Count == 1) {
							Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(GoToCharSheet);

							if (_characterIDWin.Count > 1) {
								// With several results the list is still built, but the popup is
								// left hidden.
								multiResutPopup.SetActive(true);
								LaunchCreateList();
								multiResutPopup.SetActive(false);
							}
						}
						else {
							// Refreshes star counts, pack levels and the header only after the
							// queued reloads have run.
							Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(

								(success) => {
									nbGreenStars.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.green_star.ToString("N00", Utility.GetCurrentCultureInfo());
									nbRedStars.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_star.ToString("N00", Utility.GetCurrentCultureInfo());
									heroLevel.text = string.Empty + (string)Singleton<PersistentDatasManager>.Instance.mUserProperties["hero_pack_level"];
									recruitLevel.text = string.Empty + (string)Singleton<PersistentDatasManager>.Instance.mUserProperties["recruit_pack_level"];

									if (Singleton<MenuManager>.Instance.CurrentHeader != null) {
										Singleton<MenuManager>.Instance.CurrentHeader.UpdateContent();
									}
								}

								);

							multiResutPopup.SetActive(true);
							LaunchCreateList();

						}
					}
					else if (reconnectOnErr) {
						Singleton<GameManager>.Instance.WaitForConnection();
					}
				});
		}

		/// <summary>
		/// Filled by BuyCharacterPack and read by CreateList three frames later.
		/// </summary>
		System.Collections.Generic.List<PersistentDatasManager.Mercenary> sortMerc = new System.Collections.Generic.List<PersistentDatasManager.Mercenary>();

		/// <summary>
		/// Waits three frames, then lays the results out in rows of five. For example, 12 results
		/// give ceil(12/5) = 3 rows. Content children from that row count onward are hidden when
		/// the adapter already holds more rows, and the list is scrolled back to the top.
		/// </summary>
		System.Collections.IEnumerator CreateList() {
			yield return null;
			yield return null;
			yield return null;

		    scrollAdapter.Init();

			int nb = Mathf.CeilToInt(sortMerc.Count / 5f);
			if (nb < scrollAdapter.adapterParams.data.Count) {
				for (int i = nb; i < scrollList.contentPanel.childCount; i++) {
					scrollList.contentPanel.GetChild(i).gameObject.SetActive(false);
				}
			}


			scrollAdapter.OnReceivedNewModels(sortMerc);
			
			for (int i=0; i<scrollAdapter.adapterParams.data.Count; i++) { 
				for (int j=0; j<scrollAdapter.adapterParams.data[i].Count; j++) {
					CharacterScrollRectAdapter.sCharacterDatas data = scrollAdapter.adapterParams.data[i][j];

					if (data.mercenary.ID == -1) continue;


					// Every real entry gets buttonState 15, the four low bits all set.
					data.buttonState = 1 | 2 | 4 | 8;
				}
			}

			scrollList.contentPanel.localPosition = new Vector3(scrollList.contentPanel.localPosition.x, 0, 0);
		}

		private void LaunchCreateList() {
			StartCoroutine(CreateList());
		}

		
		/// <summary>
		/// Callback of the load queue: on success it opens the draw animation, otherwise it waits
		/// for a connection.
		/// </summary>
		private void GoToCharSheet(bool isSuccess) {
			if (isSuccess) {
				Singleton<MenuManager>.Instance.ShowMenu(nameof(PackDrawAnim));
			}
			else {
				Singleton<GameManager>.Instance.WaitForConnection();
			}
		}

		/// <summary>
		/// This function updates the UI nodes with the new level if there is a level up.
		/// </summary>
		public void DebugUpdatePackLevel(string packName) {
			// The property key is the pack name plus "_pack_level", and its value is cast to
			// string.
			if (packName == "hero") {
				heroLevel.text = string.Empty + (string)Singleton<PersistentDatasManager>.Instance.mUserProperties[packName + "_pack_level"];
			}
			else {
				recruitLevel.text = string.Empty + (string)Singleton<PersistentDatasManager>.Instance.mUserProperties[packName + "_pack_level"];
			}
		}

		public void OpenBuyDiamonds() {
			Singleton<MenuManager>.Instance.ShowPopup(nameof(BuyDiamonds));
		}

		/// <summary>
		/// Recruit and hero details open the same popup.
		/// </summary>
		public void OpenDetailsRecruit() {
			Singleton<MenuManager>.Instance.ShowPopup(nameof(PopupPackDetails));
		}
		public void OpenDetailsHero() {
			Singleton<MenuManager>.Instance.ShowPopup(nameof(PopupPackDetails));
		}
		public void OpenDetailsEdge() {
			Singleton<MenuManager>.Instance.ShowPopup(nameof(PopupPackDetailsEdge));
		}
		public void OpenBuyItems(string what) {
			StartCoroutine(OpenBuyItemCoroutine(what));
		}
		/// <summary>
		/// Activates the popup and waits one frame before setting the item and refreshing it.
		/// </summary>
		System.Collections.IEnumerator OpenBuyItemCoroutine(string what) {
			popupBuyItem.gameObject.SetActive(true);

			yield return null;

			popupBuyItem.item = what;
			popupBuyItem.UpdateContent();
		}


		/// <summary>
		/// Toggle handler. Turning specials on with a live shop shows that shop, records its
		/// specials_id as seen, saves, and clears the notification. Turning it on with no shop
		/// moves selection to the items toggle.
		/// </summary>
		public void SwitchSpecials(bool value) {
			if ((Singleton<EventManager>.Instance.mSpecialsShop != null) && value) {
				sectionToDisplay = eSECTION.SPECIALS;
				specialsPack.gameObject.SetActive(true);
				StartCoroutine(specialsPack.UpdateContent());

				Singleton<NavigationManager>.Instance.mIsShowingSpecialShop = true;

				if (Singleton<PersistentDatasManager>.Instance.userDatas["special_id"] != (int)Singleton<EventManager>.Instance.mSpecialsShop["specials_id"]) {
					Singleton<PersistentDatasManager>.Instance.userDatas["special_id"] = (int)Singleton<EventManager>.Instance.mSpecialsShop["specials_id"];
					Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
				}

				specialsNotification.SetActive(false);
			}
			else {
				Singleton<NavigationManager>.Instance.mIsShowingSpecialShop = false;
				if (Singleton<EventManager>.Instance.mSpecialsShop == null && value) {
					toggleItems.Select();
				}
			}
		}

		/// <summary>
		/// Toggle handlers: each records its section only when turned on; the off events are
		/// ignored.
		/// </summary>
		public void ActiveSectionGacha(bool value) {
			if (value) {
				sectionToDisplay = eSECTION.ITEM_GACHA;

				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.unlock_gacha_gold_100 > 0) {
					specialGachaGold.SetActive(true);
				}
			}
		}

		public void ActiveSectionRaidGacha(bool value) {
			if (value) {
				sectionToDisplay = eSECTION.RAID_GACHA;
			}
		}

		public void ActiveSectionResources(bool value) {
			if (value) {
				sectionToDisplay = eSECTION.RESOURCES;
			}
		}

		public void ActiveSectionUgrades(bool value) {
			if (value) {
				sectionToDisplay = eSECTION.UPGRADES;
			}
		}

		/// <summary>
		/// Clears result sprites so old icons do not show on the next purchase.
		/// </summary>
		public void QuitMultiResultPopup() {
			multiResutPopup.SetActive(false);
			foreach(ButtonCharacterList item in iconMultiResult)
				item.icon.sprite = null;
		}

		/// <summary>
		/// The star popups cannot be opened before the tutorial ends.
		/// </summary>
		public void OpenGreenStar() {
			if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.TUTO_ENDED) return;

			popupBuyStars.type = "green_star";
			popupBuyStars.gameObject.SetActive(true);
			popupBuyStars.UpdateContent();
		}

		public void OpenRedStar() {
			if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.TUTO_ENDED) return;

			popupBuyStars.type = "red_star";
			popupBuyStars.gameObject.SetActive(true);
			popupBuyStars.UpdateContent();
		}

		/// <summary>
		/// Dismisses whichever contextual tutorial is active and marks it seen, so UpdateContent
		/// moves on to the next one.
		/// </summary>
		public void HideContextualTuto() {
			if (contextualTutoUseStar.gameObject.activeSelf) {
				contextualTutoUseStar.DestroyPrefab();
				contextualTutoUseStar.gameObject.SetActive(false);
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID+"UseStars");
			}
			if (contextualTutoSpecials.gameObject.activeSelf) {
				contextualTutoSpecials.DestroyPrefab();
				contextualTutoSpecials.gameObject.SetActive(false);
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID+"Specials");
			}
		}

		/// <summary>
		/// With no event, its end date is set to now, so the countdown is zero.
		/// </summary>
		System.Collections.IEnumerator UpdateTimer() {
			DateTime sp_end_date;
			if (Singleton<EventManager>.Instance.mSpecialsShop != null) {
				sp_end_date = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mSpecialsShop["sp_end_date"]);
			}
			else {
				sp_end_date = DateTime.UtcNow;
			}

			DateTime hd_end_date;
			if (Singleton<EventManager>.Instance.mHeroDay != null) {
				hd_end_date = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroDay.hd_promo_pack_end_date);
			}
			else {
				hd_end_date = DateTime.UtcNow;
			}

			DateTime current = DateTime.UtcNow;
			current = DateTime.UtcNow;
			TimeSpan tDelta = sp_end_date - current;
			TimeSpan tDeltaHD = hd_end_date - current;

			float timeStep = 0.4f;
			// The clock advances by fixed 0.4 s steps added to current rather than being read
			// again, so the countdowns follow those steps.
			WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

			while (isReady) {
				// second holds the previous delta's seconds; the text is rewritten only when the
				// seconds part changes. Formats: "1d, 2h, 3m, 4s" when days are above zero,
				// otherwise "2h, 3m, 4s".
				int second = tDelta.Seconds;
				tDelta = sp_end_date - current;

				if (tDelta.Seconds != second) {
					if (tDelta.Days > 0) {
						specialsPack.endTime.text = string.Format("{0}d, {1}h, {2}m, {3}s" , tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
					}
					else {
						specialsPack.endTime.text = string.Format("{1}h, {2}m, {3}s" , tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
					}
				}



				if (Singleton<EventManager>.Instance.mHeroDay != null) {
					if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.TUTO_ENDED) {
						second = tDeltaHD.Seconds;
						tDeltaHD = hd_end_date - current;
						
						if (tDeltaHD.Seconds != second) {
							if (tDeltaHD.Days > 0) {
								heroDayTextRemaining.text = string.Format("{0}d, {1}h, {2}m, {3}s" , tDeltaHD.Days, tDeltaHD.Hours, tDeltaHD.Minutes, tDeltaHD.Seconds);
							}
							else {
								heroDayTextRemaining.text = string.Format("{1}h, {2}m, {3}s" , tDeltaHD.Days, tDeltaHD.Hours, tDeltaHD.Minutes, tDeltaHD.Seconds);
							}
						}
						
						// The hero-day window is checked against the real clock each step. The
						// zone is switched on and its period label set only when it was inactive.
						TimeSpan t = (DateTime.UtcNow - Utility.unixStartDateTime);
						
						if ((t.TotalMilliseconds >= Singleton<EventManager>.Instance.mHeroDay.hd_pack_start_date) && (t.TotalMilliseconds < Singleton<EventManager>.Instance.mHeroDay.hd_promo_pack_end_date)) {
							if (!zoneHeroDay.activeSelf) {
								zoneHeroDay.SetActive(true);
								
								DateTime start = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroDay.hd_pack_start_date);
								DateTime end = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroDay.hd_promo_pack_end_date);
								
								heroDayPeriod.text = string.Format("{0}/{1}-{2}/{3}", start.Month, start.Day, end.Month, end.Day);
							}
							
							highlightHeroDay.SetActive(true);
						}
						else {
							zoneHeroDay.SetActive(false);
							highlightHeroDay.SetActive(false);
							
							// Outside the window, the specials end-time text is cleared along with
							// hiding the zone.
							specialsPack.endTime.text = null;
						}
					}
					else {
						zoneHeroDay.SetActive(false);
						highlightHeroDay.SetActive(false);
					}

				}
				else {
					zoneHeroDay.SetActive(false);
					highlightHeroDay.SetActive(false);
				}

				yield return waitForSecs;
				// Moves the simulated clock by the same step the coroutine waited.
				current = current.AddSeconds(timeStep);
			}
		}

		/// <summary>
		/// Resets y and z to zero and keeps the content's current x.
		/// </summary>
		public void ScrollToTop() {
			Vector3 vec = new Vector3();
			vec.x = scrollRect.content.localPosition.x;
			scrollRect.content.localPosition = vec;
		}

		public override void BackTrigger() {
			// Back is ignored until the page is ready, while it is locked, and during the
			// tutorial. Coming from character details, back goes to the home screen instead.
			if (!isReady || isLocked()) return;
			if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.TUTO_ENDED) return;

			if (lastMenu == MenuManager.CHARACTER_DETAILS_MENU) {
				Singleton<NavigationManager>.Instance.GotoHomeScreen();
			}
			else {
				base.BackTrigger();
			}
		}
	}
}
