// Stand-in for the XtraLife game server's core batches (server side of the CotcSdk stand-in): ping, version
// check, patch and anti-cheat token. The game's other batches live in the Batches*.cs files beside this one.
namespace CotcSdk.Server {
	public partial class GameServer {
		/// <summary>{"code":200,"serverTime":unix ms}</summary>
		public Bundle gameBatch_ping(Bundle input) {
			Bundle b = Bundle.CreateObject("code", 200);
			b["serverTime"] = Now();
			return b;
		}

		/// <summary>{"code":200}, or 515 when input "version" is below the catalogue's "minimum_version"
		/// (seed.json root or its "config", else game VFS; 0 when absent).</summary>
		public Bundle gameBatch_checkGameVersion(Bundle input) {
			Bundle min = Seed.Has("minimum_version") ? Seed["minimum_version"] : Seed["config"].Has("minimum_version") ? Seed["config"]["minimum_version"] : GameVfs["minimum_version"];
			return Bundle.CreateObject("code", input["version"].AsInt() < min.AsInt() ? 515 : 200);
		}

		/// <summary>No patches in the stand-in: nothing to migrate.</summary>
		public Bundle batch_applyPatch(Player player, Bundle input) {
			return Bundle.CreateObject("code", 200);
		}

		/// <summary>Issues and stores a new token; the server accepts any token.</summary>
		public Bundle batch_getNewToken(Player player, Bundle input) {
			player.Token = System.Guid.NewGuid().ToString("N");
			Bundle b = Bundle.CreateObject("code", 200);
			b["token"] = player.Token;
			return b;
		}
	}
}
