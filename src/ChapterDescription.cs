/*
 * Page that shows one chapter's story background, title, description and icon, chosen by the
 * static ID that callers set before opening it. Background, title and description keys use ID + 1
 * as two digits, while the icon key uses the raw ID. The background sprite is cleared on Awake and
 * Leave. Back goes to the quest fight screen when the last menu was the mission rewards popup,
 * otherwise to the quest list.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace BraneBex
{
	//-----------------------------------------------------------------------------
	
	public class ChapterDescription : Page
	{
        public Image background;
		public Text chapterDescription;
        public TMP_Text chapterTitle;
        public Image chapterIcon;
        /// <summary>
        /// Zero-based chapter index shared by all instances. ChapterHeaderItem.OnLongPressed sets
        /// it before showing this page, and Enter reads it.
        /// </summary>
        public static int ID = 0;

        public static string scene = "Page_CHAPTER_DESCRIPTION";

        public override void Awake()
        {
            nameID = this.GetType().Name;

            base.Awake();
            background.sprite = null;
        }

        public override void Leave()
        {
            base.Leave();
            background.sprite = null;
        }

        public override void Enter()
        {
            base.Enter();
            // Example: ID 0 loads "BG_STORY_01" and the "_01" terms, but the icon
            // "TILESET_PICTO_CHAPTER_0".
            background.sprite = Singleton<ResourceManager>.Instance.GetSprite("BG_STORY_" + (ID + 1).ToString("D2"));

            chapterDescription.text = I2.Loc.LocalizationManager.GetTermTranslation("Chapter/Chapter_Background_" + (ID + 1).ToString("D2"));
            chapterTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Chapter/CHAPTER_TITLE_" + (ID + 1).ToString("D2"));
            chapterIcon.sprite = Singleton<ResourceManager>.Instance.GetSprite("TILESET_PICTO_CHAPTER_" + ID);
        }

        // Events
        public override void BackTrigger()
        {
            // Back presses are ignored until the page is ready and while it is locked.
            if (!isReady || isLocked())
                return;

            if (Singleton<MenuManager>.Instance.LastMenu != string.Empty && Singleton<MenuManager>.Instance.LastMenu == MenuManager.POPUP_MISSION_REWARDS)
            {
                Singleton<QuestManager>.Instance.NaviguateToQuestFightScreen(false, null);
            }
            else
            {
                // Menu Quest
                Singleton<MenuManager>.Instance.ShowMenu(MenuManager.QUEST_LIST_MENU);
            }
        }

    }
}
