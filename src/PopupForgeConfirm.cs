/*
 * Shows a confirmation popup for forging the weapon selected in WeaponsManager. On entry it fills
 * in the weapon's current stats and then calls Forge(false), which shows a preview computed
 * locally from the selected weapon, the weapons to consume and the ore counts. Calling Forge with
 * its default true argument sends the same selection to the server batch "forgeWeapon". On a 200
 * reply it hides the popup, updates the forge menu and queues reloads of user data, with AnimForge
 * running once the queue ends. Both paths read the selection held by WeaponsManager, so it must be
 * set before the popup is entered.
 */
using System;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using Fabric.Crashlytics;
using TMPro;

namespace BraneBex
{
	public class PopupForgeConfirm : Popup
	{	
		public static string scene = "Popup_Fusion_Confirm";
		
		public Text weaponName;
		public ButtonWeaponList iconWeapon;
		
		public Text currentLevel;
		public Text nextLevel;
		public Text currentSkillLevel;
		public Text nextSkillLevel;
		
		public Text currentProc;
		public Text gainProc;
		
		public Text currentATK;
		public Text currentHP;
		public Text nextATK;
		public Text nextHP;
		/// <summary>
		/// These show what this forge adds through oneMore points, and they are filled only when
		/// that gain is above zero.
		/// </summary>
		public TMP_Text nextOneMoreATK;
		public TMP_Text nextOneMoreHP;
		
		public Text goldCost;
		
		/// <summary>
		/// These are reset with "Off" on Awake and Leave and switched to "Active" only when the
		/// preview gains oneMore points.
		/// </summary>
		public Animator oneMoreATKAnimator;
		public Animator oneMoreHPAnimator;
		
		public override void Awake ()
		{
			nameID = GetType().Name;
			
			base.Awake();
			
			// Clearing the icon and resetting both animators keeps a previous weapon or bonus
			// highlight from showing when the popup opens again.
			iconWeapon.icon.sprite = null;
			oneMoreATKAnimator.SetTrigger("Off");
			oneMoreHPAnimator.SetTrigger("Off");
		}
		
		public override void Leave ()
		{
			base.Leave();
			
			iconWeapon.icon.sprite = null;
			oneMoreATKAnimator.SetTrigger("Off");
			oneMoreHPAnimator.SetTrigger("Off");
		}
		
		public override void Enter ()
		{
			base.Enter();

			// This is null when no user weapon has the ID to forge, and then the current-stat
			// fields keep whatever text they had.
			PersistentDatasManager.Weapon userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return Item.ID == Singleton<WeaponsManager>.Instance.userWeaponIDToForge; });
			if(userWeapon != null)
			{
				iconWeapon.UpdateInfos(userWeapon, false, false,1);
				iconWeapon.levelCentered.SetActive(false);
				weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + userWeapon.weaponID.ToString("D2"), false);	

				// Bonus points are capped before being multiplied; for example, with 7 points, a
				// max of 5 and a coefficient of 10, ATK shows base+50 followed by "(+5)".
				int tempOneMoreATK = Mathf.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
				int tempOneMoreHP = Mathf.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

				int additionnalATK = tempOneMoreATK * WeaponsManager.oneMoreATKCoeff;
				int additionnalHP = tempOneMoreHP * WeaponsManager.oneMoreHPCoeff;
				
				// "N00" prints the whole number with group separators in the current culture.
				currentATK.text = (userWeapon.ATK + additionnalATK).ToString("N00", Utility.GetCurrentCultureInfo());
				currentHP.text = (userWeapon.HP + additionnalHP).ToString("N00", Utility.GetCurrentCultureInfo());
				if(tempOneMoreATK > 0)
					currentATK.text += " (+"+tempOneMoreATK+")";
				if(tempOneMoreHP > 0)
					currentHP.text += " (+"+tempOneMoreHP+")";
				currentProc.text = Mathf.FloorToInt(userWeapon.procRate).ToString()+"%";
				currentLevel.text = userWeapon.level.ToString();
				currentSkillLevel.text = userWeapon.skillLevel.ToString();
			}
			
			// The icon is display-only inside this popup.
			iconWeapon.canPress = false;
			
			Forge(false);
		}
		
		public void Forge(bool forgeIt=true)
		{
			// Nothing is previewed or sent when no weapon is selected (-1), or when no weapons are
			// to be consumed and all four ore counts are zero; nbOreType must therefore have at
			// least four entries.
			if(Singleton<WeaponsManager>.Instance.userWeaponIDToForge == -1 || (Singleton<WeaponsManager>.Instance.userWeaponsIDsToConsume.Count == 0 && Singleton<WeaponsManager>.Instance.nbOreType[0] == 0 && Singleton<WeaponsManager>.Instance.nbOreType[1] == 0 && Singleton<WeaponsManager>.Instance.nbOreType[2] == 0 && Singleton<WeaponsManager>.Instance.nbOreType[3] == 0))
				return;
			
			if(!forgeIt)
			{
				// The preview runs locally; the bundle supplies the gains read below (ATK, HP,
				// oneMoreATK, oneMoreHP, procRate, levelUp, skillLevelUp) and the price.
				Bundle infos = Singleton<WeaponsManager>.Instance.ComputeForgeLocally(Singleton<WeaponsManager>.Instance.userWeaponIDToForge, Singleton<WeaponsManager>.Instance.userWeaponsIDsToConsume, Singleton<WeaponsManager>.Instance.nbOreType, false);
				
				PersistentDatasManager.Weapon userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return Item.ID == Singleton<WeaponsManager>.Instance.userWeaponIDToForge; });
				if(userWeapon != null)
				{
					int tempOneMoreATK = Mathf.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
					int tempOneMoreHP = Mathf.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

					int additionnalATK = tempOneMoreATK * WeaponsManager.oneMoreATKCoeff;
					int additionnalHP = tempOneMoreHP * WeaponsManager.oneMoreHPCoeff;
					
					// The next value is the base stat plus the capped bonus plus the forge gain;
					// AsInt(0) makes a missing key count as no gain.
					nextATK.text = (userWeapon.ATK + additionnalATK + infos["ATK"].AsInt(0)).ToString("N00", Utility.GetCurrentCultureInfo());
					nextHP.text = (userWeapon.HP + additionnalHP + infos["HP"].AsInt(0)).ToString("N00", Utility.GetCurrentCultureInfo());
					if(tempOneMoreATK + infos["oneMoreATK"].AsInt(0) > 0)
						nextATK.text += " (+"+(tempOneMoreATK + infos["oneMoreATK"].AsInt(0))+")";
					if(tempOneMoreHP + infos["oneMoreHP"].AsInt(0) > 0)
						nextHP.text += " (+"+(tempOneMoreHP + infos["oneMoreHP"].AsInt(0))+")";
					if(infos["oneMoreATK"].AsInt(0) > 0)
					{
						// For example, 2 gained points with a coefficient of 10 give "+20 (+2)".
						int tempAdded = infos["oneMoreATK"].AsInt(0) * WeaponsManager.oneMoreATKCoeff;
						nextOneMoreATK.text = "+"+ tempAdded + " (+"+ infos["oneMoreATK"].AsInt(0)+")";
						oneMoreATKAnimator.SetTrigger("Active");
					}
					if(infos["oneMoreHP"].AsInt(0) > 0)
					{
						int tempAdded = infos["oneMoreHP"].AsInt(0) * WeaponsManager.oneMoreHPCoeff;
						nextOneMoreHP.text = "+"+ tempAdded + " (+"+ infos["oneMoreHP"].AsInt(0)+")";
						oneMoreHPAnimator.SetTrigger("Active");
					}

					goldCost.text = infos["price"].AsString();
					
					gainProc.text = (userWeapon.procRate + (int)infos["procRate"]).ToString()+"%";
					
					nextLevel.text = (userWeapon.level + (int)infos["levelUp"]).ToString();
					
					nextSkillLevel.text = (userWeapon.skillLevel + (int)infos["skillLevelUp"]).ToString();
				}
			}
			else
			{
				// Input stays locked during the server round trip; the branch for non-200 replies
				// unlocks it.
				Singleton<MenuManager>.Instance.LockMenu(); // hold on UX loading !!
				
				// The payload carries the forge flag, the target weapon ID, the consumed weapon
				// IDs, the ore count for each type and the anti-cheat token.
				Bundle dataForForge = Bundle.CreateObject();
				dataForForge["forgeIt"] = forgeIt;
				dataForForge["userWeaponId"] = Singleton<WeaponsManager>.Instance.userWeaponIDToForge;
				dataForForge["user_weapon_ids_to_consume"] = Bundle.CreateArray();
				foreach(int userWeaponIDtoConsume in Singleton<WeaponsManager>.Instance.userWeaponsIDsToConsume)
				{
					dataForForge["user_weapon_ids_to_consume"].Add(userWeaponIDtoConsume);	
				}
				dataForForge["ore"] = Bundle.CreateArray();
				foreach(int nbOres in Singleton<WeaponsManager>.Instance.nbOreType)
				{
					dataForForge["ore"].Add(nbOres);	
				}
                dataForForge["token"] = Singleton<AntiCheatManager>.Instance.token;
				
				Singleton<CotCManager>.Instance.Gamer.Batches.Run("forgeWeapon", dataForForge).Catch((Exception ex) => {
					// On a failed request, the error code is logged, the Support popup opens once
					// a connection is available, and the error is reported to Crashlytics tagged
					// with the selected environment name.
					var e = ex as CotcException;
					
					Utility.LogError("Failed : " + e.ErrorCode + " ("+e.HttpStatusCode+")");
					
					Singleton<GameManager>.Instance.WaitForConnection(delegate(){
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});
					
					Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Forge", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
				}).Done((Bundle result) => {
					// CheckGameState receives every reply code, but its result is used only for
					// codes other than 200 and 501.
					bool gameNeedToBeRestart = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
					
					if((int)result["code"] == 200)
					{
						if(forgeIt)
						{
							Singleton<MenuManager>.Instance.HidePopup(this,false,null);

							ForgeMenu forgeMenu = (ForgeMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(ForgeMenu).Name);
							// The forge menu's boost markers follow the server's extremeBoost and
							// superBoost flags.
							forgeMenu.extremeBoost.SetActive((bool)result["extremeBoost"]);
							forgeMenu.superBoost.SetActive((bool)result["superBoost"]);
							forgeMenu.notifOreWarning.SetActive(false);
							
							// These loads refresh config, weapons, inbox and achievements from the
							// server; once the queue ends, AnimForge receives whether it
							// succeeded.
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserWeapons);
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
							Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(AnimForge);
						  // The price the server charged is logged to analytics.
						  int forgePrice = (int)result["price"];
						  Singleton<GameManager>.Instance.googleAnalytics.LogEvent("WEAPONS", "FORGE",
						  "COST", forgePrice);
						}
					}
					else
					{
						Singleton<MenuManager>.Instance.UnlockMenu(); // stop waiting animation !!
						
						if((int)result["code"] == 501)
						{
							// Code 501 opens the gold popup rather than the connection wait.
							Singleton<NavigationManager>.Instance.ShowPopupGold();
						}
						else
						{
							if(gameNeedToBeRestart)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
							}
						}
					}
				});
			}
		}
		
		/// <summary>
		/// After a successful reload it hides the header, stops the levitation animation, marks the
		/// forge menu as forged, hides its forge button and campaign object and fires "FOCUS"; if
		/// the reload failed, it waits for a connection.
		/// </summary>
		private void AnimForge(bool success)
		{
			if(success)
			{
				Singleton<MenuManager>.Instance.HideHeader();
				ForgeMenu forgeMenu = (ForgeMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(ForgeMenu).Name);
				forgeMenu.animLevitation.enabled = false;
				
				forgeMenu.mIsForged = true;
				forgeMenu.buttonForge.gameObject.SetActive(false);
				forgeMenu.SkillUpCampaign.SetActive(false);

				forgeMenu.animator.SetTrigger("FOCUS");
			}
			else
				Singleton<GameManager>.Instance.WaitForConnection(null);
		}
		
		public override void BackTrigger()
		{
			// The back action is ignored until the popup is ready and unlocked, so it cannot close
			// the popup while a forge request holds the lock.
			if(!isReady || isLocked())
				return;
			
			Singleton<MenuManager>.Instance.HidePopup(this, false, null);
		}
	}
}
