using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// One day of the daily login calendar: day number, reward icon and amount, and the reached mark.
    /// </summary>
    public class SlotDailyBonus : MonoBehaviour
    {
        public Text day;
        public Text quantity;
        public Image icon;
        public GameObject reached;

        /// <summary>
        /// dayIndex counts from 0 and is shown from 1. A reward key unknown to iconSpriteMapping keeps
        /// the previous icon.
        /// </summary>
        public void UpdateBonus(int dayIndex, int amount, string reward, bool isReached)
        {
            day.text = string.Empty + (dayIndex + 1);
            quantity.text = "x" + amount;

            if (Utility.iconSpriteMapping.ContainsKey(reward))
            {
                icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[reward]);
            }
            else
            {
                Utility.LogError("SlotDailyBonus unknown reward " + reward);
            }

            reached.SetActive(isReached);
        }
    }
}
