// Stand-in for the XtraLife game server's stored gamer record (server side of the CotcSdk stand-in).
using System.Reflection;

namespace CotcSdk.Server {
	/// <summary>One gamer as the server stores it. Every public field is saved in server.json.</summary>
	public class Player {
		public string GamerId;
		public string GamerSecret;
		public string Email;
		public string Password;
		/// <summary>One-use login code made by SendResetPasswordEmail.</summary>
		public string ShortCode;
		/// <summary>This gamer's own godfather code (made by GenerateCode), and the GamerId of the gamer whose code it used.</summary>
		public string GodfatherCode;
		public string Godfather;
		/// <summary>The current anti-cheat token (getNewToken).</summary>
		public string Token;
		public long CreatedAt;
		/// <summary>{displayName, lang, email, ...}</summary>
		public Bundle Profile = Bundle.CreateObject();
		/// <summary>Gamer properties (tuto_step, ...).</summary>
		public Bundle Properties = Bundle.CreateObject();
		/// <summary>Gamer key/value store (user keys).</summary>
		public Bundle Vfs = Bundle.CreateObject();
		/// <summary>Currency unit -> integer amount.</summary>
		public Bundle Balance = Bundle.CreateObject();
		/// <summary>Achievement name -> progress 0..1 (1 = done).</summary>
		public Bundle Achievements = Bundle.CreateObject();
		/// <summary>Network name (facebook, googleplus, ...) -> network user id.</summary>
		public Bundle Links = Bundle.CreateObject();
		/// <summary>Validated purchases, oldest first.</summary>
		public Bundle Purchases = Bundle.CreateArray();
		/// <summary>Free server-private state for batches (never sent to the client as such).</summary>
		public Bundle Data = Bundle.CreateObject();

		public Bundle ToBundle() {
			Bundle b = Bundle.CreateObject();
			foreach (FieldInfo f in typeof(Player).GetFields()) {
				object v = f.GetValue(this);
				if (v is Bundle) b[f.Name] = (Bundle)v;
				else if (v is string) b[f.Name] = (string)v;
				else if (v is long) b[f.Name] = (long)v;
			}
			return b;
		}

		public static Player FromBundle(Bundle b) {
			Player p = new Player();
			foreach (FieldInfo f in typeof(Player).GetFields()) {
				if (!b.Has(f.Name)) continue;
				if (f.FieldType == typeof(Bundle)) { if (!b[f.Name].IsEmpty) f.SetValue(p, b[f.Name]); }
				else if (f.FieldType == typeof(string)) f.SetValue(p, b[f.Name].AsString(null));
				else if (f.FieldType == typeof(long)) f.SetValue(p, b[f.Name].AsLong());
			}
			return p;
		}
	}
}
