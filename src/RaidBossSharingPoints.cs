using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
	/// <summary>
	/// Page that only registers its name ID.
	/// </summary>
	public class RaidBossSharingPoints : Page
	{
		public static string scene = "Page_RAID_BOSS_SHARING_POINTS";

		//use Awake instead of Start to avoid the message "[Screwed upTransform hierarchy] Got rect transformas a parent of rect transform"
		//for more information see http://unity3d.com/fr/support/documentation/Manual/UIAutoLayout.html
		public override void Awake ()
		{
			//use Awake for your init variable
			nameID = GetType().Name;
		
			base.Awake();
		}

	}
}
