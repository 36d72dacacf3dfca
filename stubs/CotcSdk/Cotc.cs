// Stand-in for the XtraLife / Clan of the Cloud SDK client API (CotcSdk): CotcGameObject, Cloud, Gamer and its
// method groups, and their result types. Every call goes to the in-process server (CotcSdk.Server.GameServer)
// and its answer arrives on a later frame (see Request in Promise.cs).
using System.Collections.Generic;
using CotcSdk.Server;

namespace CotcSdk {
	public enum LoginNetwork { None, Anonymous, Email, Facebook, GooglePlus, GameCenter, ColdCraft, FACEBOOK, PLAY_GAME_SERVICES }

	public enum StoreType { GooglePlay, AppStore }

	public class PushNotification {
		public Bundle Data = Bundle.CreateObject();
	}

	/// <summary>Read access to the raw server answer an object was made from.</summary>
	public class PropertiesObject {
		protected Bundle Props;
		public PropertiesObject(Bundle props) { Props = props ?? Bundle.CreateObject(); }
		public Bundle this[string key] { get { return Props[key]; } }
		public override string ToString() { return Props.ToJson(); }
	}

	public class Done : PropertiesObject {
		public bool Successful;
		public string UserId;
		public string TokenString;
		public Done(bool successful, Bundle props) : base(props) { Successful = successful; }
	}

	public class CotcGameObject : UnityEngine.MonoBehaviour {
		Cloud cloud;
		public Promise<Cloud> GetCloud() {
			return Request.Send(() => cloud ?? (cloud = new Cloud()));
		}
	}

	public class CotcSettings : UnityEngine.ScriptableObject {
		public class Environment { public string Name; }
		static CotcSettings instance;
		public static CotcSettings Instance {
			get {
				if ((object)instance == null) {
					instance = CreateInstance<CotcSettings>();
					instance.Environments.Add(new Environment { Name = "Local" });
				}
				return instance;
			}
		}
		public List<Environment> Environments = new List<Environment>();
		public int SelectedEnvironment;
	}

	public class Cloud {
		public Game Game = new Game();

		internal static string NetworkName(LoginNetwork network) {
			switch (network) {
				case LoginNetwork.None: case LoginNetwork.Anonymous: return "anonymous";
				case LoginNetwork.Email: case LoginNetwork.ColdCraft: return "email";
				case LoginNetwork.Facebook: case LoginNetwork.FACEBOOK: return "facebook";
				default: return network.ToString().ToLowerInvariant();
			}
		}

		public Promise<Gamer> LoginAnonymously() {
			return Request.Send(() => GameServer.Instance.LoginAnonymous(), b => new Gamer(b));
		}
		public Promise<Gamer> Login(LoginNetwork network, string networkId, string networkSecret) {
			return Request.Send(() => GameServer.Instance.Login(NetworkName(network), networkId, networkSecret), b => new Gamer(b));
		}
		public Promise<Gamer> LoginWithShortcode(string shortcode) {
			return Request.Send(() => GameServer.Instance.LoginWithShortcode(shortcode), b => new Gamer(b));
		}
		public Promise<Done> SendResetPasswordEmail(string email) {
			return Request.Send(() => GameServer.Instance.SendResetPasswordEmail(email), b => new Done(true, b));
		}
	}

	public class Game {
		public GameBatches Batches = new GameBatches("private");
		public GameVfs GameVfs = new GameVfs();
	}

	public class GameBatches {
		readonly string domain;
		public GameBatches(string domain) { this.domain = domain; }
		public GameBatches Domain(string domain) { return new GameBatches(domain); }
		public Promise<Bundle> Run(string batchName, Bundle batchParams = null) {
			Bundle input = batchParams == null ? Bundle.CreateObject() : batchParams.Clone();
			return Request.Send(() => GameServer.Instance.RunGameBatch(domain, batchName, input), b => b);
		}
	}

	public class GameVfs {
		public Promise<Bundle> GetValue(string key = null) {
			return Request.Send(() => GameServer.Instance.GetGameValue(key), b => b);
		}
	}

	public class Gamer : PropertiesObject {
		public string GamerId;
		public string GamerSecret;
		public GamerAccountMethods Account;
		public GamerAchievements Achievements;
		public GamerBatches Batches;
		public GamerVfs GamerVfs;
		public GamerGodfather Godfather;
		public GamerProfileMethods Profile;
		public GamerProperties Properties;
		public GamerScores Scores;
		public GamerStore Store;
		public GamerTransactions Transactions;

		public Gamer(Bundle props) : base(props) {
			GamerId = props["gamer_id"];
			GamerSecret = props["gamer_secret"];
			Account = new GamerAccountMethods(GamerId);
			Achievements = new GamerAchievements(GamerId);
			Batches = new GamerBatches(GamerId);
			GamerVfs = new GamerVfs(GamerId);
			Godfather = new GamerGodfather(GamerId);
			Profile = new GamerProfileMethods(GamerId);
			Properties = new GamerProperties(GamerId);
			Scores = new GamerScores(GamerId);
			Store = new GamerStore(GamerId);
			Transactions = new GamerTransactions(GamerId);
		}
	}

	public class GamerAccountMethods {
		readonly string id;
		public GamerAccountMethods(string gamerId) { id = gamerId; }
		/// <summary>Turns the account into an e-mail/password or network account.</summary>
		public Promise<Done> Convert(LoginNetwork network, string networkId, string networkSecret) {
			return Request.Send(() => GameServer.Instance.AttachNetwork(id, Cloud.NetworkName(network), networkId, networkSecret), b => new Done(true, b));
		}
		public Promise<Done> Link(LoginNetwork network, string networkId, string networkSecret) {
			// Link does the same as Convert here; in the SDK, Link adds a network to the account
			// without changing how the gamer logs in.
			return Convert(network, networkId, networkSecret);
		}
		public Promise<Done> ChangePassword(string newPassword) {
			return Request.Send(() => GameServer.Instance.ChangePassword(id, newPassword), b => new Done(true, b));
		}
	}

	public class AchievementDefinition {
		public string Name;
		public Bundle Config;
		public float Progress;
		public AchievementDefinition(string name, Bundle data) {
			Name = name;
			Config = data["config"];
			Progress = data["progress"].AsFloat();
		}
	}

	public class GamerAchievements {
		readonly string id;
		public GamerAchievements(string gamerId) { id = gamerId; }
		public Promise<Dictionary<string, AchievementDefinition>> List() {
			return Request.Send(() => GameServer.Instance.ListAchievements(id), b => {
				var list = new Dictionary<string, AchievementDefinition>();
				foreach (var kv in b["achievements"].AsDictionary()) list[kv.Key] = new AchievementDefinition(kv.Key, kv.Value);
				return list;
			});
		}
	}

	public class GamerBatches {
		readonly string id;
		public GamerBatches(string gamerId) { id = gamerId; }
		public Promise<Bundle> Run(string batchName, Bundle batchParams = null) {
			Bundle input = batchParams == null ? Bundle.CreateObject() : batchParams.Clone();
			return Request.Send(() => GameServer.Instance.RunBatch(id, batchName, input), b => b);
		}
	}

	public class GamerVfs {
		readonly string id;
		public GamerVfs(string gamerId) { id = gamerId; }
		/// <summary>Answers {"result":{key:value}} ({"result":{}} for a missing key), or every key when key is null.</summary>
		public Promise<Bundle> GetValue(string key = null) {
			return Request.Send(() => GameServer.Instance.GetGamerValue(id, key), b => b);
		}
		public Promise<Done> SetValue(string key, Bundle value) {
			Bundle v = value == null ? Bundle.Empty : value.Clone();
			return Request.Send(() => GameServer.Instance.SetGamerValue(id, key, v), b => new Done(true, b));
		}
	}

	public class GamerInfo : PropertiesObject {
		public string GamerId;
		public GamerInfo(Bundle props) : base(props) { GamerId = props["gamer_id"]; }
	}

	public class GamerGodfather {
		readonly string id;
		public GamerGodfather(string gamerId) { id = gamerId; }
		public Promise<string> GenerateCode() {
			return Request.Send(() => GameServer.Instance.GenerateGodfatherCode(id), b => (string)b["godfathercode"]);
		}
		/// <summary>The godfather's info; its GamerId is null when there is none.</summary>
		public Promise<GamerInfo> GetGodfather() {
			return Request.Send(() => GameServer.Instance.GetGodfather(id), b => new GamerInfo(b["godfather"].Type == Bundle.DataType.Object ? b["godfather"] : Bundle.CreateObject()));
		}
		public Promise<Done> UseCode(string code, Bundle rewardTx = null, PushNotification notification = null) {
			// rewardTx and notification are ignored here; the SDK sends them to the server, which
			// posts the transaction to the godfather and pushes the notification.
			return Request.Send(() => GameServer.Instance.UseGodfatherCode(id, code), b => new Done(true, b));
		}
	}

	public class GamerProfile : PropertiesObject {
		public GamerProfile(Bundle props) : base(props) { }
	}

	public class GamerProfileMethods {
		readonly string id;
		public GamerProfileMethods(string gamerId) { id = gamerId; }
		public Promise<GamerProfile> Get() {
			return Request.Send(() => GameServer.Instance.GetProfile(id), b => new GamerProfile(b));
		}
		public Promise<Done> Set(Bundle data) {
			Bundle d = data.Clone();
			return Request.Send(() => GameServer.Instance.SetProfile(id, d), b => new Done(true, b));
		}
	}

	public class GamerProperties {
		readonly string id;
		public GamerProperties(string gamerId) { id = gamerId; }
		/// <summary>The server answers {"properties":{...}}; the promise gives the properties themselves, as the
		/// callers read them (the keys at the top, like refreshGameDatas' "properties").</summary>
		public Promise<Bundle> GetAll() {
			return Request.Send(() => GameServer.Instance.GetProperties(id), b => b["properties"]);
		}
		public Promise<Done> SetKey(string key, Bundle value) {
			Bundle v = value == null ? Bundle.Empty : value.Clone();
			return Request.Send(() => GameServer.Instance.SetProperty(id, key, v), b => new Done(true, b));
		}
	}

	public class Score : PropertiesObject {
		public GamerInfo GamerInfo;
		public string Info;
		public int Rank;
		public long Value;
		public Score(Bundle props) : base(props) {
			GamerInfo = new GamerInfo(props);
			Info = props["score"]["info"];
			Rank = props["rank"];
			Value = props["score"]["score"];
		}
	}

	public class PagedList<DataType> : List<DataType> {
		public Bundle ServerData;
		internal System.Func<Promise<PagedList<DataType>>> next, previous;
		public PagedList(Bundle serverData) { ServerData = serverData; }
		public bool HasNext { get { return next != null; } }
		public bool HasPrevious { get { return previous != null; } }
		public Promise<PagedList<DataType>> FetchNext() { return next(); }
		public Promise<PagedList<DataType>> FetchPrevious() { return previous(); }
	}

	public class NonpagedList<DataType> : List<DataType> {
		public Bundle ServerData;
		public NonpagedList(Bundle serverData) { ServerData = serverData; }
	}

	public class GamerScores {
		readonly string id;
		public GamerScores(string gamerId) { id = gamerId; }
		/// <summary>One page (1 = best scores) of the board; HTTP 400 for an empty board.</summary>
		public Promise<PagedList<Score>> BestHighScores(string board, int count = 10, int page = 1) {
			return Request.Send(() => GameServer.Instance.BestHighScores(id, board, count, page), b => Page(board, count, b));
		}
		/// <summary>The page holding the gamer's own score; HTTP 400 when the gamer has none.</summary>
		public Promise<PagedList<Score>> PagedCenteredScore(string board, int count = 10) {
			return Request.Send(() => GameServer.Instance.CenteredScores(id, board, count), b => Page(board, count, b));
		}
		PagedList<Score> Page(string board, int count, Bundle data) {
			var list = new PagedList<Score>(data);
			foreach (Bundle s in data[board]["scores"].AsArray()) list.Add(new Score(s));
			int page = data[board]["page"], maxPage = data[board]["maxpage"];
			if (page < maxPage) list.next = () => BestHighScores(board, count, page + 1);
			if (page > 1) list.previous = () => BestHighScores(board, count, page - 1);
			return list;
		}
	}

	public class ConfiguredProduct : PropertiesObject {
		public string ProductId;
		public ConfiguredProduct(Bundle props) : base(props) { ProductId = props["productId"]; }
	}

	public class PurchaseTransaction : PropertiesObject {
		public PurchaseTransaction(Bundle props) : base(props) { }
	}

	public class ValidateReceiptResult : PropertiesObject {
		public ValidateReceiptResult(Bundle props) : base(props) { }
	}

	public class GamerStore {
		readonly string id;
		public GamerStore(string gamerId) { id = gamerId; }
		public Promise<PagedList<ConfiguredProduct>> ListConfiguredProducts(int limit = 30, int offset = 0) {
			return Request.Send(() => GameServer.Instance.ListProducts(limit, offset), b => {
				var list = new PagedList<ConfiguredProduct>(b);
				foreach (Bundle p in b["products"].AsArray()) list.Add(new ConfiguredProduct(p));
				if (offset + limit < b["count"].AsInt()) list.next = () => ListConfiguredProducts(limit, offset + limit);
				if (offset > 0) list.previous = () => ListConfiguredProducts(limit, System.Math.Max(0, offset - limit));
				return list;
			});
		}
		public Promise<NonpagedList<PurchaseTransaction>> GetPurchaseHistory() {
			return Request.Send(() => GameServer.Instance.PurchaseHistory(id), b => {
				var list = new NonpagedList<PurchaseTransaction>(b);
				foreach (Bundle p in b["purchases"].AsArray()) list.Add(new PurchaseTransaction(p));
				return list;
			});
		}
		/// <summary>Refused unless the receipt was marked paid (GameServer.MarkPaid); credits the product's reward.</summary>
		public Promise<ValidateReceiptResult> ValidateReceipt(StoreType storeType, string cotcProductId, float paidPrice, string paidCurrency, string receipt) {
			return Request.Send(() => GameServer.Instance.ValidateReceipt(id, storeType.ToString(), cotcProductId, paidPrice, paidCurrency, receipt), b => new ValidateReceiptResult(b));
		}
	}

	public class TransactionResult : PropertiesObject {
		public Bundle Balance;
		public TransactionResult(Bundle props) : base(props) { Balance = props["balance"]; }
	}

	public class GamerTransactions {
		readonly string id;
		public GamerTransactions(string gamerId) { id = gamerId; }
		/// <summary>Flat {unit: amount}.</summary>
		public Promise<Bundle> Balance() {
			return Request.Send(() => GameServer.Instance.GetBalance(id), b => b);
		}
		public Promise<TransactionResult> Post(Bundle transaction, string description = null) {
			Bundle t = transaction.Clone();
			return Request.Send(() => GameServer.Instance.PostTransaction(id, t, description), b => new TransactionResult(b));
		}
	}
}
