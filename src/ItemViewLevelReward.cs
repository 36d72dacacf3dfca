/*
 * Renders one row of the level-reward list, filling its icon slots from a reward bundle. FillDatas
 * first sets the checkmark and level label, then hides every generic slot. It then walks the
 * bundle twice. The first pass puts plain numeric rewards into the generic slots. The second pass
 * turns a positive merc_id or weapon_id into the dedicated mercenary or weapon icon.
 */
using UnityEngine;

namespace BraneBex
{
    public class ItemViewLevelReward: MonoBehaviour
        {
            public GameObject[] rewards;
            public TMPro.TMP_Text[] rewardsQty;
            public UnityEngine.UI.Image[] rewardsIcon;
            public UnityEngine.UI.Text level;
            public UnityEngine.UI.Text points;
            public GameObject checkMark;
            public ButtonCharacterList iconMerc;
            public ButtonWeaponList iconWeapon;

            /// <summary>
            /// Called by the list adapter each time this view is bound or recycled, so every slot
            /// and icon it touches must be reset or overwritten here.
            /// </summary>
            public virtual void FillDatas(LevelRewardScrollRectAdapter.ItemDatas datas)
            {
                int i = 0;
                // The checkmark appears only when the row asks for it and the player's current
                // level is at least level_required; otherwise it is hidden so a recycled row does
                // not keep an old state.
                if (datas.displayCheckmark)
                {
                    if (datas.level_required <= Singleton<PersistentDatasManager>.Instance.mUserConfig.level)
                        checkMark.SetActive(true);
                    else
                        checkMark.SetActive(false);
                }
                else
                {
                    checkMark.SetActive(false);
                }

                // D2 pads to two digits, so level 5 shows as "05".
                level.text = datas.level_required.ToString("D2");

                // All generic slots are hidden first; the loop below re-enables only the ones it
                // fills.
                for (; i < rewards.Length; i++)
                {
                    rewards[i].SetActive(false);
                }

                i = 0;
            foreach (var pair in datas.rewards.AsDictionary())
                {
                    // Metadata keys carry no quantity and are skipped in both passes.
                    if (pair.Key == "cb_reward_id" || pair.Key == "name" || pair.Key == "category" || pair.Key == "requirement" || pair.Key == "parameter" || pair.Key == "cb_points")
                        continue;
                    // Generic rewards stop at rewards.Length - 2 slots, so with 6 slots at most 4
                    // are filled and extra rewards are dropped.
                    if (i >= rewards.Length - 2)
                        continue;
                    if (pair.Key == "merc_id" || pair.Key == "weapon_id")
                        continue;
                    long value = (long)pair.Value;
                    // Zero-valued rewards take no slot, so filled slots stay contiguous from index
                    // 0.
                    if (value == 0)
                        continue;
                    rewards[i].SetActive(true);
                    // The bundle key selects the sprite through Utility.iconSpriteMapping, so each
                    // reward key reaching here needs an entry in that mapping.
                    rewardsIcon[i].sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[pair.Key]);
                    // Values above 999 are shown in thousands with up to two decimals in the
                    // current culture: 1500 gives "x1.5k", 1234 gives "x1.23k", 12000 gives
                    // "x12k", while 999 stays "x999".
                    if (value > 999)
                        rewardsQty[i].text = "x" + (value / 1000.0).ToString("0.##", Utility.GetCurrentCultureInfo()) + "k";
                    else
                        rewardsQty[i].text = "x" + value;
                    i++;
                }

                // The second pass only handles merc_id and weapon_id; any other key falls through
                // without effect.
                foreach (var pair in datas.rewards.AsDictionary())
                {
                    if (pair.Key == "cb_reward_id" || pair.Key == "name" || pair.Key == "category" || pair.Key == "requirement" || pair.Key == "parameter" || pair.Key == "cb_points")
                        continue;
                    else if(pair.Key == "merc_id")
                    {
                        int iMerc_id = (int)pair.Value;
                        if (iMerc_id > 0)
                        {
                            // The mercenary is shown at its maximum evolution rather than its base
                            // form.
                            CharacterManager.Character iMerc = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(iMerc_id);
                            iconMerc.UpdateInfos(iMerc, false, false, true, true, false, 11);
                            // The parent object is enabled, not the icon itself, so the frame
                            // around the icon appears with it.
                            iconMerc.transform.parent.gameObject.SetActive(true);
                            continue;
                        }
                    }
                    else if(pair.Key == "weapon_id")
                    {
                        int weapon_id = (int)pair.Value;
                        if (weapon_id >0)
                        {
                            // The weapon is found by matching weapon_id in the manager's list of
                            // weapons.
                            WeaponsManager.Weapon iWeapon =Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weapon_id);
                            iconWeapon.UpdateInfos(iWeapon, false, false, 11);
                            iconWeapon.transform.parent.gameObject.SetActive(true);
                            continue;
                        }
                    }
                }
            }
        }
}
