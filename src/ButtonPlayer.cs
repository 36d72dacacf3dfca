/*
 * Button handler that asks the CotCManager singleton to connect a player, passing null, when
 * pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using CotcSdk;
using TMPro;

namespace BraneBex {
    public class ButtonPlayer :	MonoBehaviour {

		public int	id;
		public Text	label;

		//------------------------------------------------------------------------------
		public void SelectPlayer () {
			Singleton<CotCManager>.Instance.ConnectPlayer (null);
		}
    }
}
