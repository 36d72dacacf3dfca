// Stand-in for Fabric's Crashlytics and Answers (namespaces Fabric.Crashlytics, Fabric.Answers):
// nothing is sent anywhere; each report is written to the log.
using System.Collections.Generic;
using UnityEngine;

namespace Fabric.Crashlytics
{
	public class Crashlytics
	{
		public static void RecordCustomException(string name, string reason, string stackTraceString)
		{
			Debug.Log("[Crashlytics] " + name + ": " + reason);
		}
	}
}

namespace Fabric.Answers
{
	public class Answers
	{
		public static void LogPurchase(decimal? price = null, string currency = null, bool? success = null, string itemName = null,
			string itemType = null, string itemId = null, Dictionary<string, object> customAttributes = null)
		{
			Debug.Log("[Answers] purchase " + itemId + " (" + itemName + ", " + itemType + ") " + price + " " + currency + " success=" + success);
		}
	}
}
