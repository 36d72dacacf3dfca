/*
 * Holds the UI references for one row of the achievements list, which AchievementsMenu.CreateList
 * fills in. The two icon methods turn a reward or category key into a sprite name through
 * Utility.iconSpriteMapping, then load that sprite from the ResourceManager.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class AchievementItem : MonoBehaviour
    {
        public GameObject notificationNew;
        public Slider sliderAchievementProgress;
        public Text textAchievementName;
        public Text textAchievementDesc;
        public Text textAchievementPercent;
        public Text textNbRewards;
        public Image iconReward;
        public Image iconCategory;

        public AchievementItem()
        {

        }

        public void Awake()
        {
        }

        /// <summary>
        /// The key comes from the reward bundle of an achievement. CreateList calls this once per
        /// reward entry it visits, so the icon of the last entry visited stays.
        /// </summary>
        public void UpdateIconReward(string key)
        {
            iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[key]);
        }

        public void UpdateIconCategory(string key)
        {
            iconCategory.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[key]);
        }

        public void OnBecameInvisible()
        {
            if (transform.childCount == 0)
                return;
        }

        public void OnBecameVisible()
        {
            if (transform.childCount == 0)
                return;
        }
    }
}
