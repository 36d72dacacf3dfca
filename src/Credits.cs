/*
 * Credits popup that sets its nameID to its own type name before base setup.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using I2.Loc;
using UnityEngine.UI;

namespace BraneBex{
	public class Credits : Popup {

		public static string scene = "Page_CREDITS";

		public override void Awake(){
			nameID = GetType().Name;
			base.Awake();
		}
	}
}
