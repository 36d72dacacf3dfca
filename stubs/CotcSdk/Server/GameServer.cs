// Stand-in for the XtraLife (Clan of the Cloud) game server behind CotcSdk: an in-process server with
// accounts (anonymous, e-mail/password, short codes, network ids), gamer and game key/value stores, properties,
// balances and transactions, godfather codes, achievements, leaderboards, the product store and receipt checks,
// and the batches (methods batch_<name> / gameBatch_<name> in the partial files beside this one).
// State persists as JSON in <data folder>/server.json; the catalogue comes from seed.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CotcSdk.Server {
	public partial class GameServer {
		static GameServer instance;

		/// <summary>The one server, loaded from server.json (and seed.json) at first use.</summary>
		public static GameServer Instance { get { return instance ?? (instance = Load()); } }

		/// <summary>Drops the in-memory server; the next use loads it again from disk.</summary>
		public static void Reset() { instance = null; }

		/// <summary>GamerId -> player.</summary>
		public Dictionary<string, Player> Players = new Dictionary<string, Player>();
		/// <summary>Game key/values (Cloud.Game.GameVfs). The keys of seed.json "game_vfs" are set again at each start.</summary>
		public Bundle GameVfs = Bundle.CreateObject();
		/// <summary>The whole of seed.json (read at start, not saved).</summary>
		public Bundle Seed = Bundle.CreateObject();
		/// <summary>Leaderboards: board -> GamerId -> {"score":long,"info":string,"timestamp":ms}.</summary>
		public Bundle Scores = Bundle.CreateObject();
		/// <summary>Free server-wide state for batches (saved).</summary>
		public Bundle State = Bundle.CreateObject();
		/// <summary>Receipts marked paid by MarkPaid and not yet validated (in memory only, never in server.json).</summary>
		public Bundle PaidReceipts = Bundle.CreateArray();

		public static string DataFolder {
			get {
				string d = Environment.GetEnvironmentVariable("BRANEBEX_DATA");
				if (!string.IsNullOrEmpty(d)) return d;
				string home = Environment.GetEnvironmentVariable("HOME");
				if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				return Path.Combine(home, ".branebex");
			}
		}

		static string StatePath { get { return Path.Combine(DataFolder, "server.json"); } }

		static GameServer Load() {
			GameServer s = new GameServer();
			string seedPath = Path.Combine(AppContext.BaseDirectory, "seed.json");
			if (File.Exists(seedPath)) s.Seed = Bundle.FromJson(File.ReadAllText(seedPath));
			if (File.Exists(StatePath)) {
				Bundle st = Bundle.FromJson(File.ReadAllText(StatePath));
				foreach (var kv in st["players"].AsDictionary()) s.Players[kv.Key] = Player.FromBundle(kv.Value);
				if (!st["game_vfs"].IsEmpty) s.GameVfs = st["game_vfs"];
				if (!st["scores"].IsEmpty) s.Scores = st["scores"];
				if (!st["state"].IsEmpty) s.State = st["state"];
				startedAt += Math.Max(0, st["now"].AsLong() - Now());
			}
			foreach (var kv in s.Seed["game_vfs"].AsDictionary()) s.GameVfs[kv.Key] = kv.Value.Clone();
			return s;
		}

		/// <summary>Writes the whole state to server.json.</summary>
		public void Save() {
			Bundle players = Bundle.CreateObject();
			foreach (Player p in Players.Values) players[p.GamerId] = p.ToBundle();
			Bundle st = Bundle.CreateObject();
			st["players"] = players;
			st["game_vfs"] = GameVfs;
			st["scores"] = Scores;
			st["state"] = State;
			st["now"] = Now();
			Directory.CreateDirectory(DataFolder);
			File.WriteAllText(StatePath, st.ToJson());
		}

		/// <summary>Unix time in milliseconds.</summary>
		// The server's clock follows the engine's virtual time from the moment the process started, and never
		// starts below the last time saved in server.json.
		static long startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		public static long Now() { return startedAt + (long)(UnityEngine.Time.realtimeSinceStartup * 1000); }

		static readonly Random random = new Random();
		public static string RandomCode(int length) {
			const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			char[] c = new char[length];
			for (int i = 0; i < length; i++) c[i] = chars[random.Next(chars.Length)];
			return new string(c);
		}

		// ---------------------------------------------------------------- players

		public Player FindPlayer(string gamerId) {
			Player p;
			return gamerId != null && Players.TryGetValue(gamerId, out p) ? p : null;
		}

		/// <summary>The player, or HTTP 401 for an unknown gamer.</summary>
		public Player GetPlayer(string gamerId) {
			Player p = FindPlayer(gamerId);
			if (p == null) throw new CotcException(401, "unknown gamer " + gamerId);
			return p;
		}

		/// <summary>Makes and registers a new player; the members of seed.json "new_player" named like a Bundle field
		/// of Player (any case, e.g. {"balance":{...},"properties":{...}}) are copied into it.</summary>
		public Player NewPlayer() {
			Player p = new Player {
				GamerId = Guid.NewGuid().ToString("N").Substring(0, 24),
				GamerSecret = Guid.NewGuid().ToString("N"),
				CreatedAt = Now(),
			};
			p.Profile["displayName"] = "Guest";
			p.Profile["lang"] = "en";
			foreach (var kv in Seed["new_player"].AsDictionary()) {
				FieldInfo f = typeof(Player).GetField(kv.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (f != null && f.FieldType == typeof(Bundle)) f.SetValue(p, kv.Value.Clone());
			}
			Players[p.GamerId] = p;
			return p;
		}

		Player FindBy(Func<Player, bool> match) {
			foreach (Player p in Players.Values) if (match(p)) return p;
			return null;
		}

		static Bundle GamerBundle(Player p, string network, string networkId) {
			Bundle b = Bundle.CreateObject();
			b["gamer_id"] = p.GamerId;
			b["gamer_secret"] = p.GamerSecret;
			b["network"] = network;
			b["networkid"] = networkId;
			b["profile"] = p.Profile.Clone();
			return b;
		}

		/// <summary>{"gamer_id","profile"} as leaderboards and godfather answers show a gamer.</summary>
		public static Bundle GamerInfo(Player p) {
			Bundle b = Bundle.CreateObject();
			b["gamer_id"] = p.GamerId;
			b["profile"] = p.Profile.Clone();
			return b;
		}

		static Bundle Ok() { return Bundle.CreateObject("done", 1); }

		public Bundle LoginAnonymous() {
			Player p = NewPlayer();
			Save();
			return GamerBundle(p, "anonymous", p.GamerId);
		}

		/// <summary>anonymous: id = GamerId, secret = GamerSecret; email: unknown address registers a new account;
		/// any other network: the account linked to that id, made at first sign-in.</summary>
		public Bundle Login(string network, string id, string secret) {
			Player p;
			if (network == "anonymous") {
				p = FindPlayer(id);
				if (p == null || p.GamerSecret != secret) throw new CotcException(401, "bad gamer id or secret");
			} else if (network == "email") {
				if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) throw new CotcException(400, "missing e-mail or password");
				p = FindBy(x => string.Equals(x.Email, id, StringComparison.OrdinalIgnoreCase));
				if (p == null) {
					p = NewPlayer();
					p.Email = id;
					p.Password = secret;
					p.Profile["email"] = id;
				} else if (p.Password != secret) throw new CotcException(401, "bad e-mail or password");
			} else {
				if (string.IsNullOrEmpty(id)) throw new CotcException(400, "missing " + network + " id");
				p = FindBy(x => x.Links[network] == id);
				if (p == null) {
					p = NewPlayer();
					p.Links[network] = id;
				}
			}
			Save();
			return GamerBundle(p, network, id);
		}

		public Bundle LoginWithShortcode(string code) {
			Player p = string.IsNullOrEmpty(code) ? null : FindBy(x => x.ShortCode == code);
			if (p == null) throw new CotcException(400, "unknown short code");
			p.ShortCode = null;
			Save();
			return GamerBundle(p, "email", p.Email);
		}

		/// <summary>No mail leaves this machine: the short code is written to the log.</summary>
		public Bundle SendResetPasswordEmail(string email) {
			Player p = string.IsNullOrEmpty(email) ? null : FindBy(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
			if (p == null) throw new CotcException(400, "unknown e-mail " + email);
			p.ShortCode = RandomCode(8);
			Save();
			UnityEngine.Debug.Log("[server] short code for " + email + ": " + p.ShortCode);
			return Ok();
		}

		public Bundle ChangePassword(string gamerId, string password) {
			Player p = GetPlayer(gamerId);
			if (string.IsNullOrEmpty(password)) throw new CotcException(400, "empty password");
			p.Password = password;
			Save();
			return Ok();
		}

		/// <summary>Account.Convert / Link: gives the account an e-mail/password or a network id; 400 when another
		/// account already has it.</summary>
		public Bundle AttachNetwork(string gamerId, string network, string id, string secret) {
			Player p = GetPlayer(gamerId);
			if (string.IsNullOrEmpty(id) || network == "anonymous") throw new CotcException(400, "bad network or id");
			if (network == "email") {
				if (string.IsNullOrEmpty(secret)) throw new CotcException(400, "missing password");
				if (FindBy(x => x != p && string.Equals(x.Email, id, StringComparison.OrdinalIgnoreCase)) != null) throw new CotcException(400, "e-mail already used");
				p.Email = id;
				p.Password = secret;
				p.Profile["email"] = id;
			} else {
				if (FindBy(x => x != p && x.Links[network] == id) != null) throw new CotcException(400, network + " account already used");
				p.Links[network] = id;
			}
			Save();
			return Ok();
		}

		// ---------------------------------------------------------------- key/value stores, profile, properties

		static Bundle VfsAnswer(Bundle store, string key) {
			Bundle result = Bundle.CreateObject();
			if (key == null) result = store.Clone();
			else if (store.Has(key)) result[key] = store[key].Clone();
			return Bundle.CreateObject("result", result);
		}

		public Bundle GetGamerValue(string gamerId, string key) { return VfsAnswer(GetPlayer(gamerId).Vfs, key); }

		public Bundle SetGamerValue(string gamerId, string key, Bundle value) {
			GetPlayer(gamerId).Vfs[key] = value.Clone();
			Save();
			return Ok();
		}

		public Bundle GetGameValue(string key) { return VfsAnswer(GameVfs, key); }

		public Bundle GetProfile(string gamerId) { return GetPlayer(gamerId).Profile.Clone(); }

		public Bundle SetProfile(string gamerId, Bundle data) {
			Player p = GetPlayer(gamerId);
			foreach (var kv in data.AsDictionary()) p.Profile[kv.Key] = kv.Value.Clone();
			Save();
			return Ok();
		}

		public Bundle GetProperties(string gamerId) { return Bundle.CreateObject("properties", GetPlayer(gamerId).Properties.Clone()); }

		public Bundle SetProperty(string gamerId, string key, Bundle value) {
			GetPlayer(gamerId).Properties[key] = value.Clone();
			Save();
			return Ok();
		}

		// ---------------------------------------------------------------- balance

		public Bundle GetBalance(string gamerId) { return GetPlayer(gamerId).Balance.Clone(); }

		/// <summary>Adds each {unit: delta} to the player's balance (integers); HTTP 400 and no change when a unit
		/// would go below zero. Returns the player's (live) balance.</summary>
		public Bundle ApplyTransaction(Player p, Bundle delta) {
			Bundle next = p.Balance.Clone();
			foreach (var kv in delta.AsDictionary()) {
				long v = next[kv.Key].AsLong() + kv.Value.AsLong();
				if (v < 0) throw new CotcException(400, "balance insufficient: " + kv.Key);
				next[kv.Key] = v;
			}
			p.Balance = next;
			return next;
		}

		public Bundle PostTransaction(string gamerId, Bundle delta, string description) {
			Bundle balance = ApplyTransaction(GetPlayer(gamerId), delta);
			Save();
			Bundle b = Bundle.CreateObject("balance", balance.Clone());
			b["achievements"] = Bundle.CreateObject();
			return b;
		}

		// ---------------------------------------------------------------- godfather

		public Bundle GenerateGodfatherCode(string gamerId) {
			Player p = GetPlayer(gamerId);
			if (p.GodfatherCode == null) {
				do p.GodfatherCode = RandomCode(8); while (FindBy(x => x != p && x.GodfatherCode == p.GodfatherCode) != null);
				Save();
			}
			return Bundle.CreateObject("godfathercode", p.GodfatherCode);
		}

		/// <summary>{"godfather":{gamer_id, profile}} or {} when the gamer has none.</summary>
		public Bundle GetGodfather(string gamerId) {
			Player g = FindPlayer(GetPlayer(gamerId).Godfather);
			return g == null ? Bundle.CreateObject() : Bundle.CreateObject("godfather", GamerInfo(g));
		}

		public Bundle UseGodfatherCode(string gamerId, string code) {
			Player p = GetPlayer(gamerId);
			Player owner = string.IsNullOrEmpty(code) ? null : FindBy(x => x.GodfatherCode == code);
			if (owner == null) throw new CotcException(400, "unknown godfather code");
			if (owner == p) throw new CotcException(400, "cannot use one's own godfather code");
			if (p.Godfather != null) throw new CotcException(400, "already has a godfather");
			p.Godfather = owner.GamerId;
			Save();
			return Ok();
		}

		// ---------------------------------------------------------------- achievements

		/// <summary>{"achievements":{name:{"config":..,"progress":0..1}}}: the game VFS "achievements" catalogue
		/// (array, or a string holding one; rows named by "achiev_name" or "name", config = row["config"] or the
		/// row) with the player's progress (Player.Achievements[name]).</summary>
		public Bundle ListAchievements(string gamerId) {
			Player p = GetPlayer(gamerId);
			Bundle list = Bundle.CreateObject();
			Bundle catalogue = GameVfs["achievements"];
			if (catalogue.Type == Bundle.DataType.String) catalogue = Bundle.FromJson(catalogue);
			foreach (Bundle row in catalogue.AsArray()) {
				string name = row.Has("achiev_name") ? row["achiev_name"] : row["name"];
				if (name == null) continue;
				Bundle a = Bundle.CreateObject("config", (row.Has("config") ? row["config"] : row).Clone());
				a["progress"] = p.Achievements[name].AsDouble();
				list[name] = a;
			}
			foreach (var kv in p.Achievements.AsDictionary()) {
				if (list.Has(kv.Key)) continue;
				Bundle a = Bundle.CreateObject("config", Bundle.CreateObject());
				a["progress"] = kv.Value.AsDouble();
				list[kv.Key] = a;
			}
			return Bundle.CreateObject("achievements", list);
		}

		// ---------------------------------------------------------------- leaderboards

		/// <summary>Records a score; a gamer keeps his best (highest) score per board.</summary>
		public void PostScore(string board, Player player, long value, string info) {
			Bundle b = Scores[board];
			if (b.IsEmpty) Scores[board] = b = Bundle.CreateObject();
			Bundle old = b[player.GamerId];
			if (old.IsEmpty || value > old["score"].AsLong()) {
				Bundle s = Bundle.CreateObject("score", value);
				s["info"] = info;
				s["timestamp"] = Now();
				b[player.GamerId] = s;
				Save();
			}
		}

		/// <summary>The board best first: [{gamer_id, profile, score:{score,info,timestamp}, rank}] (rank from 1).</summary>
		public List<Bundle> Ranking(string board) {
			List<Bundle> list = new List<Bundle>();
			foreach (var kv in Scores[board].AsDictionary()) {
				Player p = FindPlayer(kv.Key);
				if (p == null) continue;
				Bundle e = GamerInfo(p);
				e["score"] = kv.Value.Clone();
				list.Add(e);
			}
			list.Sort((a, b) => {
				int c = b["score"]["score"].AsLong().CompareTo(a["score"]["score"].AsLong());
				return c != 0 ? c : a["score"]["timestamp"].AsLong().CompareTo(b["score"]["timestamp"].AsLong());
			});
			for (int i = 0; i < list.Count; i++) list[i]["rank"] = i + 1;
			return list;
		}

		/// <summary>{board:{"maxpage","page","rankOfFirst","scores":[...]}}; HTTP 400 for an empty board.</summary>
		public Bundle BestHighScores(string gamerId, string board, int count, int page) {
			GetPlayer(gamerId);
			List<Bundle> ranked = Ranking(board);
			if (ranked.Count == 0) throw new CotcException(400, "no score on board " + board);
			if (count < 1) count = 10;
			int maxPage = (ranked.Count + count - 1) / count;
			page = Math.Max(1, Math.Min(page, maxPage));
			Bundle scores = Bundle.CreateArray();
			for (int i = (page - 1) * count; i < Math.Min(ranked.Count, page * count); i++) scores.Add(ranked[i]);
			Bundle d = Bundle.CreateObject("maxpage", maxPage);
			d["page"] = page;
			d["rankOfFirst"] = (page - 1) * count + 1;
			d["scores"] = scores;
			return Bundle.CreateObject(board, d);
		}

		/// <summary>The page holding the gamer's score; HTTP 400 when the gamer has none on that board.</summary>
		public Bundle CenteredScores(string gamerId, string board, int count) {
			int rank = Ranking(board).FindIndex(e => e["gamer_id"] == gamerId) + 1;
			if (rank == 0) throw new CotcException(400, "no score of this gamer on board " + board);
			if (count < 1) count = 10;
			return BestHighScores(gamerId, board, count, (rank - 1) / count + 1);
		}

		// ---------------------------------------------------------------- store

		/// <summary>The seed.json "products" entry ({"productId","price","currency","reward":{unit:amount}}) or Empty.</summary>
		public Bundle FindProduct(string productId) {
			foreach (Bundle p in Seed["products"].AsArray()) if (p["productId"] == productId) return p;
			return Bundle.Empty;
		}

		public Bundle ListProducts(int limit, int offset) {
			List<Bundle> all = Seed["products"].AsArray();
			Bundle list = Bundle.CreateArray();
			for (int i = Math.Max(0, offset); i < Math.Min(all.Count, offset + limit); i++) list.Add(all[i].Clone());
			Bundle b = Bundle.CreateObject("products", list);
			b["count"] = all.Count;
			return b;
		}

		public Bundle PurchaseHistory(string gamerId) { return Bundle.CreateObject("purchases", GetPlayer(gamerId).Purchases.Clone()); }

		/// <summary>Test-only: marks a purchase paid. receipt = "<productId>" or "<productId>:<anything>".</summary>
		public static void MarkPaid(string receipt) {
			Instance.PaidReceipts.Add(receipt);
		}

		static string ReceiptProduct(string receipt) {
			int i = receipt.IndexOf(':');
			return i < 0 ? receipt : receipt.Substring(0, i);
		}

		/// <summary>The billing stand-in's check: a paid, not yet validated receipt for the product, or null.</summary>
		public string PaidReceiptFor(string productId) {
			foreach (Bundle r in PaidReceipts.AsArray()) if (ReceiptProduct(r) == productId) return r;
			return null;
		}

		/// <summary>Refuses (HTTP 400) a receipt not marked paid or for another product; otherwise records the
		/// purchase, credits the product's "reward" and consumes the receipt.</summary>
		public Bundle ValidateReceipt(string gamerId, string store, string productId, float price, string currency, string receipt) {
			Player p = GetPlayer(gamerId);
			int index = receipt == null ? -1 : PaidReceipts.AsArray().FindIndex(r => r == receipt);
			if (index < 0) throw new CotcException(400, "receipt not paid");
			if (ReceiptProduct(receipt) != productId) throw new CotcException(400, "receipt is for another product");
			Bundle product = FindProduct(productId);
			if (product.IsEmpty) throw new CotcException(400, "unknown product " + productId);
			if (product["reward"].Type == Bundle.DataType.Object) ApplyTransaction(p, product["reward"]);
			PaidReceipts.AsArray().RemoveAt(index);
			Bundle purchase = Bundle.CreateObject("store", store);
			purchase["productId"] = productId;
			purchase["price"] = price;
			purchase["currency"] = currency;
			purchase["receipt"] = receipt;
			purchase["purchaseDate"] = Now();
			p.Purchases.Add(purchase);
			Save();
			Bundle b = Bundle.CreateObject("ok", 1);
			b["repeated"] = 0;
			b["purchase"] = purchase.Clone();
			return b;
		}

		// ---------------------------------------------------------------- batches

		/// <summary>Runs gamer batch `Bundle batch_<name>(Player, Bundle)`; saves afterwards.</summary>
		public Bundle RunBatch(string gamerId, string name, Bundle input) {
			Player p = GetPlayer(gamerId);
			return Invoke("batch_" + name, new[] { typeof(Player), typeof(Bundle) }, new object[] { p, input });
		}

		/// <summary>Runs game batch `Bundle gameBatch_<name>(Bundle)` (every domain shares one set); saves afterwards.</summary>
		public Bundle RunGameBatch(string domain, string name, Bundle input) {
			return Invoke("gameBatch_" + name, new[] { typeof(Bundle) }, new object[] { input });
		}

		Bundle Invoke(string method, Type[] types, object[] args) {
			MethodInfo m = typeof(GameServer).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, types, null);
			if (m == null) {
				string name = method.Substring(method.IndexOf('_') + 1);
				UnityEngine.Debug.LogError("[server] unknown batch " + name);
				throw new CotcException(400, "unknown batch " + name);
			}
			try {
				return (Bundle)m.Invoke(this, args) ?? Bundle.Empty;
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			} finally {
				Save();
			}
		}
	}
}
