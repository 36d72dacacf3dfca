// Stand-in for CotcSdk.FacebookIntegration (the SDK's Facebook plugin): a plain sign-in that succeeds as this
// machine's user, with a fresh access token.
using System.Collections.Generic;

namespace CotcSdk.FacebookIntegration {
	public class CotcFacebookIntegration : UnityEngine.MonoBehaviour {
		public Promise<Done> LoginToFacebook(List<string> permissions) {
			return Request.Send(() => new Done(true, Bundle.CreateObject()) {
				UserId = "fb_" + System.Environment.UserName,
				TokenString = System.Guid.NewGuid().ToString("N"),
			});
		}
	}
}
