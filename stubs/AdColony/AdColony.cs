// Stand-in for the legacy AdColony 2.x Unity plugin (a global static-style class AdColony):
// no ad network here; every configured zone always has a video, and showing one plays it through
// at once (started, reward for V4VC, finished).
using UnityEngine;

public class AdColony
{
	public delegate void VideoStartedDelegate();
	public delegate void VideoFinishedDelegate(bool ad_was_shown);
	public delegate void V4VCResultDelegate(bool success, string name, int amount);

	public static VideoStartedDelegate OnVideoStarted;
	public static VideoFinishedDelegate OnVideoFinished;
	public static V4VCResultDelegate OnV4VCResult;

	// The V4VC reward is set on the ad network's dashboard; this stand-in's dashboard gives one credit.
	const string V4VCCurrency = "credits";
	const int V4VCAmount = 1;

	static bool configured;
	static string[] zones = new string[0];

	public static void Configure(string app_version, string app_id, params string[] zone_ids)
	{
		configured = true;
		zones = zone_ids ?? new string[0];
		Debug.Log("[AdColony] configure " + app_id + " (" + app_version + ") zones: " + string.Join(", ", zones));
	}

	public static bool IsVideoAvailable(string zone_id) { return configured; }

	public static bool IsV4VCAvailable(string zone_id) { return configured; }

	public static bool ShowVideoAd(string zone_id)
	{
		Debug.Log("[AdColony] video " + zone_id);
		if (OnVideoStarted != null) OnVideoStarted();
		if (OnVideoFinished != null) OnVideoFinished(true);
		return true;
	}

	public static bool ShowV4VC(bool popup_result, string zone_id)
	{
		Debug.Log("[AdColony] V4VC video " + zone_id);
		if (OnVideoStarted != null) OnVideoStarted();
		if (OnV4VCResult != null) OnV4VCResult(true, V4VCCurrency, V4VCAmount);
		if (OnVideoFinished != null) OnVideoFinished(true);
		return true;
	}
}
