/*
 * Shows the end-of-loop screen for Tower Gates and walks the player through taking rewards or
 * starting another loop, with all data read from TowerGatesManager's mTowerGatesConfig. Enter
 * fills the score panel: one line per loop-points entry, the loop total and the overall total.
 * ShowRewards then switches to the rewards panel, sums resource rewards across loops, lists
 * merc/weapon drop chances and keeps the tier-one drop. ShowRewards must run before
 * ShowTakeOrNewLoopPopup and the reward calls, because it sets tierOneMercWpnReward and leaves
 * mercWpnRewards holding only that drop. After TakeRewardsCompleted returns the dropped ids,
 * ShowNextLoot reveals one item per animation, with isReady reset by AnimShowLootEnded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

using CotcSdk;
using LitJson;

using I2.Loc;
using TMPro;

namespace BraneBex
{
	// Popup to display rewards at the end of a Tower Gates loop
	// Distribute loop points for each reward type
	public class PopupTowerGatesEnded : Popup
	{
		/// <summary>
		/// One entry of the "loopPointsInfo" config array, filled by JsonMapper from field names;
		/// value arrives as a string and type ("W", "M" or "B") picks its prefix, format and color.
		/// </summary>
		class LoopPointsInfo
		{
			public string local;
			public string type;
			public string value;

			/// <summary>
			/// Text placed before the formatted value, e.g. an "M" entry of 1.5 shows as "x1.5" and
			/// a "B" entry of 200 as "+200".
			/// </summary>
			public string TypePrefix
			{
				get
				{
					switch (type)
					{
						case "W":
							return string.Empty;
						case "M":
							return "x";
						case "B":
							return "+";
						default:
							return string.Empty;
					}
				}
			}
			/// <summary>
			/// .NET format string for the value: "N00" gives grouped integers with no decimals
			/// (12345 -&gt; "12,345" in en-US), "G2" keeps two significant digits (1.234 -&gt;
			/// "1.2").
			/// </summary>
			public string TypeStringParam
			{
				get
				{
					switch (type)
					{
						case "W":
							return "N00";
						case "M":
							return "G2";
						case "B":
							return "N00";
						default:
							return string.Empty;
					}
				}
			}
			/// <summary>
			/// Only "M" changes color: at or above 1 yellow, at or below 0 alpha 0 so the text is
			/// invisible, in between red. The value is parsed with the invariant culture, so this
			/// must be read before Enter rewrites value into localized text.
			/// </summary>
			public Color TypeColor
			{
				get
				{
					switch (type)
					{
						case "W":
							return new Color(1f, 1f, 1f);
						case "M":
							float v = float.Parse(value, CultureInfo.InvariantCulture);
							if (v >= 1f)
							{
								return new Color(1f, 1f, 0f);
							}
							else if (v <= 0f)
							{
								return new Color(1f, 1f, 1f, 0f);
							}
							else
							{
								return new Color(1f, 0f, 0f);
							}
						case "B":
							return new Color(1f, 1f, 1f);
						default:
							return new Color(1f, 1f, 1f);
					}
				}
			}
		}

		public static string scene = "Popup_TOWER_GATES_ENDED";

		public GameObject scoreContainer;

		public GameObject SlotBonus;
		/// <summary>
		/// Per child line of SlotBonus, its Text components in GetComponentsInChildren order; Enter
		/// uses index 0 as the label and index 1 as the value.
		/// </summary>
		private UnityEngine.UI.Text[][] linesTextBonus;

		public GameObject bonusTitle;

		public UnityEngine.UI.Text totalLoopTitle;

		[Tooltip("les points de la loop en cours")]
		public UnityEngine.UI.Text totalLoopValue;
		[Tooltip("les points des loops en cours. ce n'est pas le score dans le leaderboard")]
		public UnityEngine.UI.Text totalLoopsValue;

		public GameObject replayButton;

		public GameObject RewardsContainer;
		public GameObject SlotLoots;
		public TMP_Text textTakeOrRetry;
		public TMP_Text textMercWeaponLoot;
		public GameObject SlotTier1MercWeapons;

		public AnimationCallback FullLootsAnimator;

		public GameObject failedLoot;
		public Image weaponOrMerc;
		public TMP_Text weaponOrMercName;
		public TMP_Text weaponOrMercRarity;
		public GameObject[] loopEndedDisplay;

		/// <summary>
		/// Filled by ShowRewards from the per-loop drops, then cleared and refilled with only the
		/// tier-one drop, which is what ShowNextLoot later reveals.
		/// </summary>
		List<MercWpnReward> mercWpnRewards = new List<MercWpnReward>(); // used to show loot to the player
		class MercWpnReward
		{
			public float dropRate;
			public int mercenaryId = -1;
			public int weaponId = -1;
			public MercWpnReward(float dropRate, int mercenaryId, int weaponId)
			{
				this.dropRate = dropRate;
				this.mercenaryId = mercenaryId;
				this.weaponId = weaponId;
			}
		}

		private int currentLoop;
		TierOneMercWpnReward tierOneMercWpnReward;
		/// <summary>
		/// Mapped from the "tierOneDrop" config; drop rates are fractions, shown multiplied by 100
		/// in the choice popup.
		/// </summary>
		class TierOneMercWpnReward
		{
			public float currentLoopDropRate;
			public float nextLoopDropRate;
			public int merc_id = -1;
			public int weapon_id = -1;
		}

		/// <summary>
		/// Caches the text components of every SlotBonus line once, so Enter can fill them without
		/// searching each time.
		/// </summary>
		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
			int bonusPointsNumber = SlotBonus.transform.childCount;
			linesTextBonus = new UnityEngine.UI.Text[bonusPointsNumber][];
			for (int i = 0; i < bonusPointsNumber; i++)
			{
				Transform line = SlotBonus.transform.GetChild(i);
				linesTextBonus[i] = line.GetComponentsInChildren<UnityEngine.UI.Text>();
			}
		}

		public override void Enter()
		{
			base.Enter();
			RewardsContainer.SetActive(false);
			scoreContainer.SetActive(true);
			FullLootsAnimator.gameObject.SetActive(false);

			if (Singleton<MenuManager>.Instance.LastMenu != null) {
				if (Singleton<MenuManager>.Instance.LastMenu == typeof(TowerGatesFight).Name) {
					// animation skip on fight
					animator.SetInteger("TransitionIndex", 1);
				}
				else {
					// Coming from any menu other than the fight plays the transition at index 0.
					animator.SetInteger("TransitionIndex", 0);
				}
			}
			else {
				animator.SetInteger("TransitionIndex", 1);
			}

			Singleton<MenuManager>.Instance.HideFooter();
			Singleton<MenuManager>.Instance.HideHeader();

			// Loop number, defaulting to 0; it drives the loop markers, the title and the limit of
			// 10 used by the reward flow.
			currentLoop = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"].AsInt(0);

			if (loopEndedDisplay != null) {
				for (int i = 0; i < loopEndedDisplay.Length; i++) {
					// Marks completed loops, e.g. currentLoop 3 turns on markers 0 to 2 and turns
					// off the rest.
					if (currentLoop > i) {
						loopEndedDisplay[i].SetActive(true);
					}
					else {
						loopEndedDisplay[i].SetActive(false);
					}
				}
			}

			// --- reset bonus text
			foreach (Transform child in SlotBonus.transform) {
				// bonusTitle stays visible; every other line is hidden and only re-enabled below
				// for entries that exist.
				if (child.gameObject != bonusTitle) {
					child.gameObject.SetActive(false);
				}
			}

			// --- setup bonuses
			List<LoopPointsInfo> loopPointsInfo = JsonMapper.ToObject<List<LoopPointsInfo>>(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loopPointsInfo"].ToJson());

			// Entry i fills child line i; entries past the child count are logged and not shown.
			for (int i = 0; i < loopPointsInfo.Count; i++) {
				LoopPointsInfo item = loopPointsInfo[i];
				if (i < SlotBonus.transform.childCount) {
					SlotBonus.transform.GetChild(i).gameObject.SetActive(true);
					// Color is set before value is reformatted below, since TypeColor parses the
					// raw string.
					linesTextBonus[i][1].color = item.TypeColor;
					if (item.type == "W" || item.type == "B")
					{
						// Integer types are parsed as long and "M" as an invariant float, then
						// formatted for the player's culture, e.g. B "2500" -> "+2,500" in en-US.
						item.value = long.Parse(item.value).ToString(item.TypeStringParam, Utility.GetCurrentCultureInfo());
					} else {
						item.value = float.Parse(item.value, CultureInfo.InvariantCulture).ToString(item.TypeStringParam, Utility.GetCurrentCultureInfo());
					}
					linesTextBonus[i][0].text = LocalizationManager.GetTermTranslation("Arena Rewards/" + item.local);
					linesTextBonus[i][1].text = item.TypePrefix + item.value;
				} else {
					Utility.LogError("Too much win bonus");
				}
			}

			totalLoopTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOTAL_LOOP_PTS").Replace("XX", currentLoop.ToString());
			totalLoopValue.text =  Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loopPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());
			totalLoopsValue.text =  Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["totalPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());

			// Replay is offered only while the manager still holds a fight object.
			replayButton.SetActive(Singleton<TowerGatesManager>.Instance.mTowerGatesFight != null);
		}

		public void ShowRewards()
		{
			RewardsContainer.SetActive(true);
			scoreContainer.SetActive(false);

			// Tier 1 rewards (weapon + merc)
			tierOneMercWpnReward = JsonMapper.ToObject<TierOneMercWpnReward>(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["tierOneDrop"].ToJson());

			// Without a positive current rate and both ids, no tier-one drop is shown or mentioned
			// in the choice popup.
			if (tierOneMercWpnReward.currentLoopDropRate <= 0.0f || tierOneMercWpnReward.merc_id == -1 || tierOneMercWpnReward.weapon_id == -1)
			{
				// was not at tier1
				tierOneMercWpnReward = null;
			}

			// --- reset loots text
			foreach (Transform child in SlotLoots.transform)
			{
				child.gameObject.SetActive(false);
			}

			// --- build loots
			Dictionary<string, long> loots = new Dictionary<string, long>();
			// Each element is one loop's reward dictionary; every key except the listed metadata
			// counts as a resource and is summed across loops, e.g. "gold" 100 and 50 give
			// loots["gold"] = 150.
			foreach (var loop in Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["rewards"].AsArray())
			{
				foreach (var reward in loop.AsDictionary())
				{
					if (reward.Key != "reward_id"
					    && reward.Key != "name"
					    && reward.Key != "requirement"
					    && reward.Key != "parameter"
					    && reward.Key != "merc_id"
					    && reward.Key != "weapon_id"
					   )
					{
						if (loots.ContainsKey(reward.Key))
						{
							loots[reward.Key] += reward.Value.AsLong(0);
						}
						else
						{
							loots[reward.Key] = reward.Value.AsLong(0);
						}
					}
				}
				// A loop's merc/weapon drop is kept only with a positive rate and both ids
				// present.
				float dropRate = loop.Has("parameter") ? loop["parameter"].AsFloat(0) : 0;
				int mercenaryId = loop.Has("merc_id") ? loop["merc_id"].AsInt(0) : -1;
				int weaponId = loop.Has("weapon_id") ? loop["weapon_id"].AsInt(0) : -1;
				if (dropRate > 0.0f && mercenaryId != -1 && weaponId != -1)
				{
					mercWpnRewards.Add(new MercWpnReward(dropRate, mercenaryId, weaponId));
				}
			}

			// i is the next free slot, shared by merc/weapon icons and resources, so each
			// merc/weapon reward takes two slots (merc, then weapon) and resources follow.
			int i = 0;
			// --- reset loots text
			foreach (Transform child in SlotLoots.transform)
			{
				child.gameObject.SetActive(false);
			}
			// --- build merc/weapon rewards
			foreach (MercWpnReward reward in mercWpnRewards)
			{
				if (i >= SlotLoots.transform.childCount) {
					Utility.LogError("More rewards than UI Icon");
				}
				else if (reward.dropRate > 0.0f) {
					Transform line = SlotLoots.transform.GetChild(i);
					line.gameObject.SetActive(true);
					line.GetComponent<TowerGatesItemReward>().UpdateContent(Singleton<ResourceManager>.Instance.GetSprite("character_icon_" + reward.mercenaryId.ToString ("D5")), reward.dropRate);
					// Merc/weapon lines hide the quantity text and show only the drop rate passed
					// to UpdateContent.
					line.GetComponent<TowerGatesItemReward>().quantityText.enabled = false;
					i++;
				}
				if (i >= SlotLoots.transform.childCount) {
					Utility.LogError("More rewards than UI Icon");
				}
				else if (reward.dropRate > 0.0f) {
					Transform line = SlotLoots.transform.GetChild(i);
					line.gameObject.SetActive(true);
					line.GetComponent<TowerGatesItemReward>().UpdateContent (Singleton<ResourceManager>.Instance.GetSprite("weapon_icon_" + reward.weaponId.ToString ("D5")), reward.dropRate);
					line.GetComponent<TowerGatesItemReward>().quantityText.enabled = false;
					i++;
				}
			}
			// --- build other loots
			foreach (var item in loots)
			{
				if (i >= SlotLoots.transform.childCount) {
					Utility.LogError("More rewards than UI Icon");
				}
				else if (item.Value > 0) {
					Transform line = SlotLoots.transform.GetChild(i);
					line.gameObject.SetActive(true);
					line.GetComponent<TowerGatesItemReward>().UpdateContent(item.Key, item.Value);
					i++;
				}
			}

			// Tier 1 merc/weapon reward
			mercWpnRewards.Clear();
			if (tierOneMercWpnReward != null)
			{
				mercWpnRewards.Add(new MercWpnReward(tierOneMercWpnReward.currentLoopDropRate, tierOneMercWpnReward.merc_id, tierOneMercWpnReward.weapon_id));
			}
			i = 0;
			// --- reset loots text
			foreach (Transform child in SlotTier1MercWeapons.transform)
			{
				child.gameObject.SetActive(false);
			}
			// --- build merc/weapon rewards
			foreach (MercWpnReward reward in mercWpnRewards)
			{
				if (i >= SlotTier1MercWeapons.transform.childCount) {
					Utility.LogError("More rewards than UI Icon");
				}
				else if (reward.dropRate > 0.0f) {
					Transform line = SlotTier1MercWeapons.transform.GetChild(i);
					line.gameObject.SetActive(true);
					line.GetComponent<TowerGatesItemReward>().UpdateContent(Singleton<ResourceManager>.Instance.GetSprite("character_icon_" + reward.mercenaryId.ToString ("D5")), reward.dropRate);
					i++;
				}
				if (i >= SlotTier1MercWeapons.transform.childCount) {
					Utility.LogError("More rewards than UI Icon");
				}
				else if (reward.dropRate > 0.0f) {
					Transform line = SlotTier1MercWeapons.transform.GetChild(i);
					line.gameObject.SetActive(true);
					line.GetComponent<TowerGatesItemReward>().UpdateContent (Singleton<ResourceManager>.Instance.GetSprite("weapon_icon_" + reward.weaponId.ToString ("D5")), reward.dropRate);
					i++;
				}
			}
		}

		public void Replay()
		{
			animator.SetInteger("TransitionIndex", 1);
			// The callback runs once the fight scene has loaded, then restarts the fight and flags
			// that it came from this popup.
			StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(TowerGatesFight.scene,
				delegate() {
					TowerGatesFight tower = ((TowerGatesFight) Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesFight).Name));
					tower.ShowTowerGatesFight();
					tower.Replay();
					Singleton<TowerGatesManager>.Instance.comeFromPopupEnded = true;
				}));
		}

		public void ShowTakeOrNewLoopPopup()
		{
			// Left button always takes rewards; right button starts a new loop only below loop 10.
			// Each locks this popup, then acts after the general popup is hidden.
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.SetCallbackLeft(delegate() {
				Lock ();
				Singleton<MenuManager>.Instance.HidePopup(popupScript, false, () => {
					TakeRewards();
				});
			});

			string body;
			if (currentLoop < 10) {
				body = LocalizationManager.GetTermTranslation("PopUps/TowerGates_TakeRewardsOrNewLoop_Body");
				if (tierOneMercWpnReward != null) {
					body += "\n\n" + LocalizationManager.GetTermTranslation("PopUps/TowerGates_TakeRewardsOrNewLoop_TierOne");
					// Placeholders are replaced over the whole body: XP is the current rate as a
					// percentage with three significant digits (0.125 -> "12.5"), YY the next loop
					// and YP the next loop's rate.
					body = body.Replace("XP", (tierOneMercWpnReward.currentLoopDropRate * 100f).ToString("G3", Utility.GetCurrentCultureInfo()));
					body = body.Replace("YY", (currentLoop + 1).ToString());
					body = body.Replace("YP", (tierOneMercWpnReward.nextLoopDropRate * 100f).ToString("G3", Utility.GetCurrentCultureInfo()));
				}
				body = body.Replace("XX", currentLoop.ToString());
				popupScript.buttonRight.gameObject.SetActive(true);

				popupScript.SetCallbackRight(delegate() {
					Lock ();
					Singleton<MenuManager>.Instance.HidePopup(popupScript, false, () => {
						ContinueWithoutRewards();
					});
				});
			}
			else {
				body = LocalizationManager.GetTermTranslation("PopUps/TowerGates_TakeRewards_Body");
				if (tierOneMercWpnReward != null) {
					body += "\n\n" + LocalizationManager.GetTermTranslation("PopUps/TowerGates_TakeRewards_TierOne");
					body = body.Replace("XP", (tierOneMercWpnReward.currentLoopDropRate * 100f).ToString("G3", Utility.GetCurrentCultureInfo()));
				}

				// At loop 10 or more only taking rewards is possible, so the right button is
				// hidden even though its label is still set below.
				popupScript.buttonRight.gameObject.SetActive(false);
			}

			popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/TowerGates_Title"),
				body,
				LocalizationManager.GetTermTranslation("UI/TEXT_TAKE_REWARDS"),
				LocalizationManager.GetTermTranslation("UI/TEXT_TOWER_GATES_NEWLOOP"));

			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}

		public void ContinueWithoutRewards()
		{
			Lock();
			// false declines the rewards; the result bundle lists dropped weapon and mercenary
			// ids, which ShowNextLoot compares against.
			Singleton<TowerGatesManager>.Instance.TakeRewardsCompleted(false, delegate (Bundle result) {
				FullLootsAnimator.action = AnimShowLootEnded;
				FullLootsAnimator.gameObject.SetActive(true);
				weaponsDropped = result["weapons"];
				mercsDropped = result["mercenaries"];
				ShowNextLoot();
				Unlock();
			});
		}

		public void TakeRewards()
		{
			Lock();
			Singleton<TowerGatesManager>.Instance.TakeRewardsCompleted(true, delegate (Bundle result) {
				// Below loop 10 taking rewards skips the reveal and closes, going to a new loop
				// only if the config state equals CREATED.
				if (currentLoop >= 10) {
					FullLootsAnimator.action = AnimShowLootEnded;
					FullLootsAnimator.gameObject.SetActive(true);
					weaponsDropped = result["weapons"];
					mercsDropped = result["mercenaries"];
					ShowNextLoot();
					Unlock();
				}
				else {
					Singleton<TowerGatesManager>.Instance.ClosePopupToNewLoopOrHome(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.CREATED, true);
				}
			});
		}

		int iReward = 0;
		Bundle weaponsDropped;
		Bundle mercsDropped;
		/// <summary>
		/// Each call shows one item and waits for the animation: a reward shows its weapon first
		/// (weaponId is then set to -1), then its merc, which advances iReward. With one tier-one
		/// reward: call 1 weapon, call 2 merc, call 3 closes.
		/// </summary>
		public void ShowNextLoot()
		{
			if (!isReady) {
				return;
			}

			if (mercWpnRewards.Count <= iReward) {
				// Below loop 10 a new Tower Gates run is created and the popup closes toward it
				// only on success; otherwise it closes home.
				if (currentLoop < 10) {
					Singleton<TowerGatesManager>.Instance.CreateTowerGates(delegate(bool isSuccess) {
						if (isSuccess) {
							Singleton<TowerGatesManager>.Instance.ClosePopupToNewLoopOrHome(true, true);
						}
					});
				} else {
					Singleton<TowerGatesManager>.Instance.ClosePopupToNewLoopOrHome(false, true);
				}
			}
			else {
				if (mercWpnRewards[iReward].weaponId != -1) {
					weaponOrMerc.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + mercWpnRewards[iReward].weaponId.ToString("D5"));
					if (!weaponsDropped.AsArray ().Contains(mercWpnRewards[iReward].weaponId)) {
						// failedLoot marks an item whose id is not among the dropped ids returned
						// by the server.
						failedLoot.SetActive(true);
					}
					else {
						failedLoot.SetActive(false);
					}
					mercWpnRewards[iReward].weaponId = -1;
				}
				else if (mercWpnRewards[iReward].mercenaryId != -1) {
					weaponOrMerc.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + mercWpnRewards[iReward].mercenaryId.ToString("D5"));
					if (!mercsDropped.AsArray ().Contains(mercWpnRewards[iReward].mercenaryId)) {
						failedLoot.SetActive(true);
					}
					else {
						failedLoot.SetActive(false);
					}
					iReward++;
				}
				else {
					Utility.LogError("no wepon or merc id");
					weaponOrMerc.sprite = null;
					failedLoot.SetActive(false);
					iReward++;
				}
				// Blocks further calls until AnimShowLootEnded runs from FullLootsAnimator's
				// callback.
				isReady = false;
				FullLootsAnimator.animator.SetTrigger("SHOW_LOOT");
			}
		}

		public void AnimShowLootEnded(Animator _animator)
		{
			isReady = true;
		}
	}
}
