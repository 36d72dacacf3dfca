/*
 * Shows the weapon won as revenge loot. The mRevengeLootWeaponID field of RaidBossManager picks
 * the name key and the sprite. The rarity text is filled only when that id is found among the
 * known weapons, and back closes the popup once it is ready and unlocked.
 */
using UnityEngine;
using CotcSdk;
using UnityEngine.UI;
using I2.Loc;
using TMPro;

namespace BraneBex
{
    public class PopupRevengeReward : Popup
    {
        public static string scene = "Popup_RAID_BOSS_FULL_WEAPON";
        public Image fullWeapon;
        public TMP_Text weaponName;
        public TMP_Text rarity;

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == Singleton<RaidBossManager>.Instance.mRevengeLootWeaponID);

            // The name and sprite are set even when no weapon matches. The id is padded to two
            // digits for the name key and to five for the sprite.
            weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + Singleton<RaidBossManager>.Instance.mRevengeLootWeaponID.ToString("D2"));
            fullWeapon.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + Singleton<RaidBossManager>.Instance.mRevengeLootWeaponID.ToString("D5"));

            if (weapon != null)
            {
                // The weapon's rarity value is used directly as a localization term.
                rarity.text = LocalizationManager.GetTermTranslation(weapon.weapon_rarity).ToString();
            }
        }

        public override void BackTrigger()
        {
            if (isReady == false || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this, false, null);
        }
    }
}
