/*
 * Shows a weapon's full image with its localized rarity and name as a popup. The caller sets
 * weaponID before Enter, which loads the sprite and text and hides the current menu by zeroing its
 * CanvasGroup alpha. A click, touch or back press closes the popup, and when the close animation
 * ends the menu becomes visible again and the mission rewards page is notified.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupFullWeapon : Popup
    {
        public Image weaponFull;
        public Text rarity;
        public Text weaponName;

        /// <summary>
        /// Must be set before Enter. The sprite key pads it to five digits (7 gives
        /// "weapon_00007"), and the name key pads it to two ("weapon_name_07").
        /// </summary>
        public int weaponID { get; set; }

        public override void Awake()
        {
            nameID = MenuManager.POPUP_FULL_WEAPON;

            base.Awake();

            weaponFull.sprite = null;
            showHideLoading = false;
        }

        public override void Enter()
        {
            base.Enter();

            weaponFull.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_"+weaponID.ToString("D5"));

            var weaponInfo = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponID);
            // If no weapon matches, the rarity and name texts keep their previous values.
            if(weaponInfo != null)
            {
                rarity.text = LocalizationManager.GetTermTranslation(weaponInfo.weapon_rarity, false).ToUpper();
                weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"), false);
            }

            Singleton<MenuManager>.Instance.CurrentMenu.GetComponent<CanvasGroup>().alpha = 0;
        }

        public override void Leave()
        {
            base.Leave();

            weaponFull.sprite = null;
        }

        public override void Update()
        {
            if (!isReady)
                return;

            // Any touch still held closes the popup, not only a new press.
            if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
            {
			    Singleton<MenuManager>.Instance.HidePopup(this, false, null);
            }
        }

        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
        }

        public override void AnimationClosedEnded()
        {
            base.AnimationClosedEnded();
            Singleton<MenuManager>.Instance.CurrentMenu.GetComponent<CanvasGroup>().alpha = 1;

            // The cast throws if that menu is not a QuestResultPageDrop.
            var current = (QuestResultPageDrop)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_MISSION_REWARDS);
            current.ComeFromWeapon();
        }

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this, false, null);
        }
    }
}
