// Stand-in for the AppsFlyer Unity plugin (global class AppsFlyer): nothing is tracked; calls are logged.
using UnityEngine;

public class AppsFlyer : MonoBehaviour
{
	public static void setAppsFlyerKey(string key) { Debug.Log("[AppsFlyer] key " + key); }

	public static void setAppID(string appId) { Debug.Log("[AppsFlyer] app id " + appId); }

	public static void setIsDebug(bool isDebug) { Debug.Log("[AppsFlyer] debug " + isDebug); }

	public static void init(string devKey) { Debug.Log("[AppsFlyer] init " + devKey); }

	public static void setGCMProjectNumber(string projectNumber) { Debug.Log("[AppsFlyer] GCM project " + projectNumber); }
}
