/*
 * Popup that fills playerCode with the player's own code on entry and passes the typed ally code
 * to AlliesManager.SearchAlly, with false as its second argument.
 */
using UnityEngine;
using UnityEngine.UI;


namespace BraneBex
{
	public class AlliesSearch : Page
	{
		public static string scene = "Popup_ALLIES_SEARCH";

		[Header("Infos")]
		public InputField playerCode;
		public InputField allyCode;

		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();

			//informations personnels
			playerCode.text = Singleton<AlliesManager>.Instance.GetPlayerCode();
		}

		//Communs
		public void SearchAlly()
		{
			Singleton<AlliesManager>.Instance.SearchAlly(allyCode.text, false);
		}
	}
}
