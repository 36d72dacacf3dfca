using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// One quest row of a chapter in the quest list; QuestListingMenu fills every field.
    /// </summary>
    public class QuestItem : MonoBehaviour
    {
        public Button action;
        public Text questId;
        public Text questTitle;
        public Text time;
        public Text nbQuest;
        public Text autoLoopMax;

        public GameObject notification;
        public GameObject slotTimer;
        public GameObject countQuestRoot;
        public GameObject noPotion;
        public GameObject pictoIncreaseGold;
        public GameObject pictoIncreaseXp;
        /// <summary>
        /// Each star holds two children: 0 the reached picto, 1 the empty one.
        /// </summary>
        public GameObject[] stars;

        public GameObject slotBonus;
        public GameObject dailyRushAll;
        public Text dailyRushAllText;
        public GameObject dailyRushGold;
        public Text dailyRushGoldText;
        public GameObject dailyRushPotion;
        public Text dailyRushPotionText;
        public GameObject dailyRushExp;
        public Text dailyRushExpText;
        public GameObject dailyRushChest;
        public Text dailyRushChestText;

        public GameObject emeraldEvent;
        public Text emeraldEventName;
        public Text emeraldDrop;
        public Text emeraldCap;
    }
}
