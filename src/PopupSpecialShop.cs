/*
 * Builds the special shop list from Singleton<EventManager>.Instance.mSpecialsShop. The first
 * child is always the red tonic item. The following slots are filled with mercenaries and then
 * weapons, reading numbered keys in order, and banners are created from a prefab when the existing
 * children run out.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;
using Fabric;
using TMPro;
using System;

namespace BraneBex
{
    public class PopupSpecialShop : MonoBehaviour
    {
		public Transform specials;
		public Text endTime;

		void Awake()
		{
			
		}

		public IEnumerator UpdateContent()
		{
			gameObject.SetActive(true);
			// Resumes one frame after the object is activated, before any data is read.
			yield return null;
			// Stores the current specials id in the user data each time the list is built.
			Singleton<PersistentDatasManager>.Instance.userDatas["special_id"] = Singleton<EventManager>.Instance.mSpecialsShop["specials_id"];

			DateTime end = Utility.FromUnixTime(Singleton<EventManager>.Instance.mSpecialsShop["sp_end_date"]);

			specials.GetChild(0).GetComponent<SpecialShopItem>().UpdateInfos(end, "red_tonic", 0);
			for (int i = 1; i < specials.childCount; i++)
			{
				// Every slot after the first is hidden; only slots filled below are turned back
				// on.
				specials.GetChild(i).gameObject.SetActive(false);
			}
			int iMerc = 1;
			int iSlot = 1;
			// Reads merc_id_1, merc_id_2 and so on, and stops at the first missing number, so
			// merc_id_3 is never read if merc_id_2 is absent.
			while(Singleton<EventManager>.Instance.mSpecialsShop.Has("merc_id_"+iMerc))
			{
				// An entry is shown when it has no active flag or its flag equals 1; for example,
				// active_merc_id_2 = 0 skips mercenary 2 without using a slot.
				if(Singleton<EventManager>.Instance.mSpecialsShop.Has("active_merc_id_"+iMerc))
				{
					if(Singleton<EventManager>.Instance.mSpecialsShop["active_merc_id_"+iMerc] == 1)
					{
						if(specials.childCount <= iSlot)
						{
							GameObject itemBanner = Instantiate(Singleton<ResourceManager>.Instance.GetPrefab("SPECIAL_ITEM_BANNER"));
							itemBanner.transform.SetParent(specials);
						}
						specials.GetChild(iSlot).gameObject.SetActive(true);
						specials.GetChild(iSlot).GetComponent<SpecialShopItem>().UpdateInfos(end, "merc", iMerc);
						iSlot++;
					}
				}
				else
				{
					if(specials.childCount <= iSlot)
					{
						GameObject itemBanner = Instantiate(Singleton<ResourceManager>.Instance.GetPrefab("SPECIAL_ITEM_BANNER"));
						itemBanner.transform.SetParent(specials);
					}
					specials.GetChild(iSlot).gameObject.SetActive(true);
					specials.GetChild(iSlot).GetComponent<SpecialShopItem>().UpdateInfos(end, "merc", iMerc);
					iSlot++;
				}
				iMerc++;
			}

			// iSlot carries on from the mercenary loop, so weapons always follow the last
			// mercenary shown.
			int iWeapon = 1;
			while(Singleton<EventManager>.Instance.mSpecialsShop.Has("weapon_id_"+iWeapon))
			{
				if(Singleton<EventManager>.Instance.mSpecialsShop.Has("active_weapon_id_"+iWeapon))
				{
					if(Singleton<EventManager>.Instance.mSpecialsShop["active_weapon_id_"+iWeapon] == 1)
					{
						if(specials.childCount <= iSlot)
						{
							GameObject itemBanner = Instantiate(Singleton<ResourceManager>.Instance.GetPrefab("SPECIAL_ITEM_BANNER"));
							itemBanner.transform.SetParent(specials);
						}
						specials.GetChild(iSlot).gameObject.SetActive(true);
						specials.GetChild(iSlot).GetComponent<SpecialShopItem>().UpdateInfos(end, "weapon", iWeapon);
						iSlot++;
					}
				}
				else
				{
					if(specials.childCount <= iSlot)
					{
						GameObject itemBanner = Instantiate(Singleton<ResourceManager>.Instance.GetPrefab("SPECIAL_ITEM_BANNER"));
						itemBanner.transform.SetParent(specials);
					}
					specials.GetChild(iSlot).gameObject.SetActive(true);
					specials.GetChild(iSlot).GetComponent<SpecialShopItem>().UpdateInfos(end, "weapon", iWeapon);
					iSlot++;
				}
				iWeapon++;
			}
		}
    }
}
