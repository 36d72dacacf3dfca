// Stand-in for the Google Analytics plugin for Unity (global component GoogleAnalyticsV4):
// nothing is sent; each hit is written to the log.
using UnityEngine;

public class GoogleAnalyticsV4 : MonoBehaviour
{
	public string bundleVersion;
	public bool dryRun;
	public bool anonymizeIP;

	public void LogEvent(string eventCategory, string eventAction, string eventLabel, long value)
	{
		Debug.Log("[Analytics] event " + eventCategory + "/" + eventAction + "/" + eventLabel + " " + value);
	}

	public void LogException(string exceptionDescription, bool isFatal)
	{
		Debug.Log("[Analytics] exception " + exceptionDescription + (isFatal ? " (fatal)" : ""));
	}

	public void LogTiming(string timingCategory, long timingInterval, string timingName, string timingLabel)
	{
		Debug.Log("[Analytics] timing " + timingCategory + "/" + timingName + "/" + timingLabel + " " + timingInterval + " ms");
	}

	public void LogTransaction(string transID, string affiliation, double revenue, double tax, double shipping, string currencyCode)
	{
		Debug.Log("[Analytics] transaction " + transID + " (" + affiliation + ") " + revenue + " " + currencyCode);
	}
}
