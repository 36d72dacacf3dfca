/*
 * Drives the character box hub page, which shows badge counts for new mercenaries and for
 * mercenaries ready to evolve, and opens the list, sell, evolve, team and archive screens. Each
 * navigation method first writes a mode into the shared static menuStateCharactersList and then
 * asks MenuManager to show the target menu. During the tutorial step that points at the team
 * button, Enter hides the character buttons and leaves only the team button usable. Leave shows
 * those buttons again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class CharBoxMenu : Page
	{
		public static string scene = "Page_CHARBOX_MENU";
		
		/// <summary>
		/// Shared mode value written just before each ShowMenu call: 0 for the plain list and the
		/// archive, 1 for the team screen, 3 for selling, 4 for evolving.
		/// </summary>
		public static int menuStateCharactersList;
		// menuStateCharactersList values of the team screen: one slot from the list (ButtonCharacterList state 1), the whole team from CharactersListSelect (state 6).
		public static class menuCharactersListStateId { public const int AddToTeam = 1; public const int AddToTeamAtOnce = 6; }

		public GameObject notifEvolve;
		public Text nbEvolveReady;

		public GameObject notifNew;
		public Text nbNewMercenary;

		public GameObject notifNewInArchive;
		public Text nbNewInArchive;

		public GameObject tutoHand;

		public Button buttonTeam;
		public GameObject[] buttonsChar;
		
		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
			// Awake shows every character button. Enter may hide them during the tutorial, and
			// Leave shows them again so the page is whole on its next visit.
			foreach (GameObject g in buttonsChar)
			{
				g.SetActive(true);
			}
		}
		
		public override void Enter()
		{
			base.Enter();
			
			
			tutoHand.SetActive(false);

			// A mercenary counts as new only if its isNew is above zero, it is activated, and its
			// ID is not in mMercenariesNotNew. When the count is zero the badge is hidden rather
			// than showing 0.
			int nbNew = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll(Item => ((Item.isNew > 0) && (Item.isActivated) && (Singleton<PersistentDatasManager>.Instance.mMercenariesNotNew.Contains(Item.ID) != true))).Count;

			if (nbNew > 0)
			{
				// "N00" formats with group separators and no decimals, so 1234 shows as 1,234
				// under an English culture.
				nbNewMercenary.text = nbNew.ToString("N00", Utility.GetCurrentCultureInfo());
				notifNew.SetActive(true);
			}
			else
			{
				notifNew.SetActive(false);
			}

			int nbEvolve = 0;
			foreach (PersistentDatasManager.Mercenary merc in Singleton<PersistentDatasManager>.Instance.mUserMercenaries)
			{
				// A mercenary is ready to evolve at level 10 or above, when it is activated and
				// its character entry has a non-zero next_evo.
				if ((merc.level >= 10) && (Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == merc.characterID).next_evo != 0)&& (merc.isActivated))
				{
					nbEvolve++;
				}
			}

			if (nbEvolve > 0)
			{
				notifEvolve.SetActive(true);
				nbEvolveReady.text = nbEvolve.ToString("N00", Utility.GetCurrentCultureInfo());
			}
			else
			{
				notifEvolve.SetActive(false);
			}
			
			// In this tutorial step every other button is turned off and the team button is
			// re-enabled, with the hand pointer over it.
			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM_BUTTON)
			{
				TutorialManager.InactiveAllButtons();
				
				tutoHand.SetActive(true);
				buttonTeam.interactable = true;
				
				((Footer)Singleton<MenuManager>.Instance.CurrentFooter).firstTutoCharsStroke.SetActive(false);
				foreach (GameObject g in buttonsChar)
				{
					g.SetActive(false);
				}
			}
		}

		public override void Leave()
		{
			base.Leave();
			// Once the tutorial step, cast to int, is 13 or higher, the buttons are deactivated
			// through ActiveButtons(false) on leaving.
			if ((int)TutorialManager.GetStep() >= 13)
			{
				ActiveButtons(false);
			}
			foreach (GameObject g in buttonsChar)
			{
				g.SetActive(true);
			}
		}

		public void NavToCharactersList()
		{
			menuStateCharactersList = 0;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_MENU);
		}
		
		public void NavToCharactersSell()
		{
			menuStateCharactersList = 3;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_SELL);
		}

		public void NavToCharactersEvolve()
		{
			menuStateCharactersList = 4;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_EVOLVE);
		}

		public void NavToCharactersTeam()
		{
			menuStateCharactersList = 1;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.TEAMS_MENU);
		}

		public void NavToArchiveList()
		{
			menuStateCharactersList = 0;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.CHARACTERS_ARCHIVE_LIST_MENU);
		}


	}
}
