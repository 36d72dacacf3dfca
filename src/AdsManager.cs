using System.Collections.Generic;
using BraneBex;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Holds placements keyed by zone name. Every public method except Initialize refuses to run
	/// until Initialize has completed.
	/// </summary>
	public class AdsManager : Singleton<AdsManager>
	{
		public enum eZoneName
		{
			HomePlacement, 
			ChestPlacement, 
			CheatPlacement, 
			PremiumGachaPlacement,
			EdgeGachaPlacement
		};
		
		public struct zonePlacementConfig
		{
			public eZoneName nameID;
			public string zoneID;
			public bool showPopupResult;
			public bool isV4VC;
		}
		
		private bool isInit = false;

		public Dictionary<eZoneName, zonePlacementConfig> adColonyZonePlacement = new Dictionary<eZoneName, zonePlacementConfig>();

		public void Initialize() 
		{
			// Repeat calls return here, because adding the same keys again would throw
			// ArgumentException.
			if (isInit) return;

			AdColony.OnVideoFinished = OnVideoFinished;
			AdColony.OnVideoStarted = OnVideoStarted;
			AdColony.OnV4VCResult = OnVideo4VCResult;

			string app_options = "";
			string app_id = "";
			
			//homePlacement
			zonePlacementConfig config1 = new zonePlacementConfig();
			config1.nameID = eZoneName.HomePlacement;
			config1.showPopupResult = true;
			config1.isV4VC = false;
			//chestPlacement
			zonePlacementConfig config2 = new zonePlacementConfig();
			config2.nameID = eZoneName.ChestPlacement;
			config2.showPopupResult = true;
			config2.isV4VC = false;

			zonePlacementConfig config3 = new zonePlacementConfig();
			config3.nameID = eZoneName.CheatPlacement;
			config3.showPopupResult = true;
			config3.isV4VC = false;
			
			// On any platform other than Android and iPhone the zone ids stay null.
			if (Application.platform == RuntimePlatform.Android)
			{
				//homePlacement
				config1.zoneID = "ANDROID_HOME_ZONE_ID";
				//chestPlacement
				config2.zoneID = "ANDROID_CHEST_ZONE_ID";
				config3.zoneID = "ANDROID_CHEAT_ZONE_ID";
				
				app_options = "version:" + Application.version + ",store:google";
				app_id = "ANDROID_APP_ID";
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				//homePlacement
				config1.zoneID = "IOS_HOME_ZONE_ID";
				//chestPlacement
				config2.zoneID = "IOS_CHEST_ZONE_ID";
				//cheatPlacement
				config3.zoneID = "IOS_CHEAT_ZONE_ID";
				
				app_options = "version:" + Application.version + ",store:applestore";
				app_id = "IOS_APP_ID";
			}

			// Only these three names are stored, so looking up PremiumGachaPlacement or
			// EdgeGachaPlacement throws KeyNotFoundException.
			adColonyZonePlacement.Add(config1.nameID, config1);
			adColonyZonePlacement.Add(config2.nameID, config2);
			adColonyZonePlacement.Add(config3.nameID, config3);

			AdColony.Configure(app_options, app_id, new string[] { adColonyZonePlacement[eZoneName.HomePlacement].zoneID, adColonyZonePlacement[eZoneName.ChestPlacement].zoneID, adColonyZonePlacement[eZoneName.CheatPlacement].zoneID });
			
			// Set last, so an exception above leaves the manager uninitialised.
			isInit = true;
		}

		public bool IsVideoAvailable(eZoneName nameID)
		{
			if (!isInit) { Utility.LogError("Initialize first AdsManager"); return false; }

			zonePlacementConfig lPlc = adColonyZonePlacement[nameID];
			
			// Rewarded zones use the V4VC query and plain zones use the video query.
			if (lPlc.isV4VC)
			{
				return AdColony.IsV4VCAvailable(lPlc.zoneID);
			}
			else
			{
				return AdColony.IsVideoAvailable(lPlc.zoneID);
			}
		}
		
		public void PlayAVideo(eZoneName nameID, AdColony.VideoFinishedDelegate callback = null)
		{
			if (!isInit) { Utility.LogError("Initialize first AdsManager"); return; }
			
			Singleton<GameManager>.Instance.mustDoSynchWhenPossible = false;
			
			zonePlacementConfig lPlc = adColonyZonePlacement[nameID];

			if (!lPlc.isV4VC)
			{
				if (AdColony.IsVideoAvailable(lPlc.zoneID))
				{
					// The caller's callback, if any, receives finished events after
					// OnVideoFinished.
					AdColony.OnVideoFinished = OnVideoFinished;
					AdColony.OnVideoFinished += callback;
					AdColony.ShowVideoAd(lPlc.zoneID);
				}
				else
				{
				}
			}
			else
			{
				// Rewarded zones are routed here, and the callback is not passed on.
				PlayAV4VCVideo(nameID);
			}
		}
		
		public void PlayAV4VCVideo(eZoneName nameID)
		{
			if (!isInit) { Utility.LogError("Initialize first AdsManager"); return; }

			zonePlacementConfig lPlc = adColonyZonePlacement[nameID];
			
			if (AdColony.IsV4VCAvailable(lPlc.zoneID))
			{
				// The outcome arrives through OnVideo4VCResult.
				AdColony.ShowV4VC(true, lPlc.zoneID);
			}
			else
			{
			}
		}
		
		/// <summary>
		/// Called when an add started
		/// </summary>
		private void OnVideoStarted() 
		{
			Singleton<SoundManager>.Instance.PauseMusic();
		}
		
		/// <summary>
		/// Called when an add finished
		/// </summary>
		void OnVideoFinished(bool ad_was_shown)
		{
			Singleton<GameManager>.Instance.mustDoSynchWhenPossible = false;
			// Resumes the music paused in OnVideoStarted.
			Singleton<SoundManager>.Instance.PlayMusic(null, 1.0f);

			if (ad_was_shown)
			{
			}
		}
		
		/// <summary>
		/// Called when an add video4vc finished
		/// </summary>
		public void OnVideo4VCResult(bool success, string currencyName, int amount)
		{
			// The menu is refreshed only on success. Currency name and amount are ignored.
			if (success)
				Singleton<MenuManager>.Instance.UpdateContent();
			else
			{
			}
		}
	}
}
