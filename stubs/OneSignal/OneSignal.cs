// Stand-in for the OneSignal push SDK 2.x (global class OneSignal): no push service here;
// the set-up calls are logged and no notification is ever opened.
using UnityEngine;

public class OneSignal
{
	public enum OSInFocusDisplayOption { None, InAppAlert, Notification }

	public delegate void NotificationOpened(OSNotificationOpenedResult result);

	public class UnityBuilder
	{
		public string appID;
		public string googleProjectNumber;
		public NotificationOpened notificationOpenedDelegate;

		public UnityBuilder HandleNotificationOpened(NotificationOpened inNotificationOpenedDelegate)
		{
			notificationOpenedDelegate = inNotificationOpenedDelegate;
			return this;
		}

		public void EndInit()
		{
			Debug.Log("[OneSignal] init app " + appID);
		}
	}

	static OSInFocusDisplayOption displayType = OSInFocusDisplayOption.InAppAlert;

	public static OSInFocusDisplayOption inFocusDisplayType
	{
		get { return displayType; }
		set { displayType = value; Debug.Log("[OneSignal] in-focus display " + value); }
	}

	public static UnityBuilder StartInit(string appID, string googleProjectNumber = null)
	{
		return new UnityBuilder { appID = appID, googleProjectNumber = googleProjectNumber };
	}
}

public class OSNotificationOpenedResult
{
}
