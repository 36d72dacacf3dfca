/*
 * Announces a newly raised anomaly or gatekeeper count of the current Tower Gates event, once per
 * raised value. The counts already seen are kept in PlayerPrefs; UpdateContent shows one
 * announcement, stores its count, and hides the popup when nothing new remains. Back steps through
 * the remaining announcements instead of closing.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using I2.Loc;
using TMPro;

namespace BraneBex
{
	class PopupTowerGatesSpecificTypeAppear : Popup
	{
		public static string scene = "Popup_TOWER_GATES_TYPE_APPEAR";

		public GameObject anomalies;
		public Image anomaliesImg;
		public GameObject gatekeeperBoss;
		public Image gatekeeperBossImg;

		public TMP_Text anomaliesDropText;
		public TMP_Text gatekeeperDropText;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();
			UpdateContent();
		}

		public override void UpdateContent()
		{
			base.UpdateContent();
			// Anomalies are checked first, so when both counts rose only anomalies show now; the
			// gatekeeper shows on the next UpdateContent.
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesEvent != null && Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["anomalies"].AsInt(0) > PlayerPrefs.GetInt("TOWER_GATES_ANOMALIES_VIEWED", 0))
			{
				anomalies.SetActive(true);
				gatekeeperBoss.SetActive(false);
				anomaliesImg.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["anomalies_id"].AsInt(0).ToString("D5"));
				// Storing the shown count marks it seen, so the next UpdateContent falls through
				// to the gatekeeper or closes.
				PlayerPrefs.SetInt("TOWER_GATES_ANOMALIES_VIEWED", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["anomalies"].AsInt(0));
				// XX is the count and YY the value of "anomalies_occ".
				anomaliesDropText.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOWER_GATES_ANO_PITCH").Replace("XX", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["anomalies"].AsInt(0) + "").Replace("YY", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["anomalies_occ"].AsInt(0) + "");
			}
			else if (Singleton<TowerGatesManager>.Instance.mTowerGatesEvent != null && Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["gatekeeper"].AsInt(0) > PlayerPrefs.GetInt("TOWER_GATES_GATEKEEPER_VIEWED", 0))
			{
				anomalies.SetActive(false);
				gatekeeperBoss.SetActive(true);
				gatekeeperBossImg.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["gatekeeper_id"].AsInt(0).ToString("D5"));
				PlayerPrefs.SetInt("TOWER_GATES_GATEKEEPER_VIEWED", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["gatekeeper"].AsInt(0));
				gatekeeperDropText.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOWER_GATES_GK_PITCH").Replace("XX", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["gatekeeper"].AsInt(0) + "").Replace("YY", Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["gatekeeper_occ"].AsInt(0) + "");
			}
			else
			{
				// With no event or nothing new to show, the popup hides itself.
				Singleton<MenuManager>.Instance.HidePopup(this);
			}
			PlayerPrefs.Save();
		}
		public override void BackTrigger()
		{
			if (!isReady || isLocked()) {
				return;
			}
			// Back shows the next pending announcement, or hides the popup when none is left.
			UpdateContent();
		}
	}
}
