// Stand-in for the game's server-side daily login (the game server cannot be had): the running daily-login
// event as refreshGameDatas and getDailyLogin answer it, with the day's reward granted at the player's first
// call of the day.
namespace CotcSdk.Server {
	public partial class GameServer {
		/// <summary>The running daily-login event for this player. The first call of a (UTC) day moves the
		/// player on to the next reward day (user key user_daily_login_success, current_day_id from 1), credits
		/// that day's rewards and answers day_id = that day, which the client announces; other calls answer
		/// day_id 0. daily_id is the player's reward day. Empty when no event runs.</summary>
		public Bundle DailyLogin(Player player, long now) {
			Bundle ev = PlayerStore.RunningEvent(this, "daily_login", now);
			if (ev.IsEmpty) return ev;
			int id = ev["daily_login_id"].AsInt();
			long day = now / PlayerStore.DayMs;
			Bundle claim = player.Data["daily_login"];
			bool sameEvent = claim["daily_login_id"].AsInt() == id;
			int current = sameEvent ? Bundle.FromJson(player.Vfs["user_daily_login_success"].AsString("{}"))["current_day_id"].AsInt() : 0;
			ev["day_id"] = 0;
			if ((!sameEvent || claim["day"].AsLong() != day) && current < ev["rewards"].AsArray().Count) {
				current++;
				foreach (var kv in ev["rewards"][current - 1].AsDictionary()) PlayerStore.Credit(player, kv.Key, kv.Value.AsInt());
				player.Vfs["user_daily_login_success"] = Bundle.CreateObject("current_day_id", current).ToJson();
				claim = Bundle.CreateObject("daily_login_id", id);
				claim["day"] = day;
				player.Data["daily_login"] = claim;
				ev["day_id"] = current;
			}
			ev["daily_id"] = current;
			return ev;
		}
	}
}
