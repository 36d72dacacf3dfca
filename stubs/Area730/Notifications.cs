// Stand-in for Area730's local notifications plugin (Area730.Notifications for Android,
// Area730.Notifications.IOS for iOS): no device to notify here, so scheduling and cancelling are logged.
using System;
using UnityEngine;

namespace Area730.Notifications
{
	public class Notification
	{
		public int id;
		public string title;
		public string body;
		public string ticker;
		public TimeSpan delay;
		public int defaults;
		public bool exactTime;
		public bool alertOnlyOnce;
	}

	public class NotificationBuilder
	{
		readonly Notification n = new Notification();

		public NotificationBuilder(int id, string title, string body)
		{
			n.id = id;
			n.title = title;
			n.body = body;
		}

		public NotificationBuilder setTicker(string ticker) { n.ticker = ticker; return this; }
		public NotificationBuilder setDelay(TimeSpan delay) { n.delay = delay; return this; }
		/// <summary>
		/// Defaults, exact time and alert-once are stored but never read here, while the plugin
		/// applies them to the scheduled Android notification.
		/// </summary>
		public NotificationBuilder setDefaults(int defaults) { n.defaults = defaults; return this; }
		public NotificationBuilder setExactTime(bool exactTime) { n.exactTime = exactTime; return this; }
		public NotificationBuilder setAlertOnlyOnce(bool alertOnlyOnce) { n.alertOnlyOnce = alertOnlyOnce; return this; }
		public Notification build() { return n; }
	}

	public static class AndroidNotifications
	{
		public static void scheduleNotification(Notification notification)
		{
			Debug.Log("[Notifications] schedule #" + notification.id + " in " + notification.delay + ": " + notification.title + " - " + notification.body);
		}

		public static void cancelNotification(int id) { Debug.Log("[Notifications] cancel #" + id); }

		public static void clear(int id) { Debug.Log("[Notifications] clear #" + id); }
	}
}

namespace Area730.Notifications.IOS
{
	public class IOSNotification
	{
		public int id;
		public string title;
		public string body;
		public TimeSpan delay;
	}

	public class IOSNotificationBuilder
	{
		readonly IOSNotification n = new IOSNotification();

		public IOSNotificationBuilder(int id, string title, string body)
		{
			n.id = id;
			n.title = title;
			n.body = body;
		}

		public IOSNotificationBuilder setDelay(TimeSpan delay) { n.delay = delay; return this; }
		public IOSNotification build() { return n; }
	}

	public static class IOSNotifications
	{
		public static void scheduleNotification(IOSNotification notification)
		{
			Debug.Log("[Notifications] schedule #" + notification.id + " in " + notification.delay + ": " + notification.title + " - " + notification.body);
		}

		public static void cancelNotification(int id) { Debug.Log("[Notifications] cancel #" + id); }
	}
}
