/*
 * Popup that fills the edge attack multipliers for a character when a raid boss event is active.
 * The character comes from the static characterID, which callers set before Enter. The multipliers
 * are read from the event's edge_config bundle.
 */
using UnityEngine;
using TMPro;

namespace BraneBex
{
    public class PopupEdgeDetails : Popup
    {
        public static string scene = "POPUP_EdgeDetails";

        /// <summary>
        /// Static, so it is set on the type rather than on the popup instance that shows it.
        /// </summary>
        public static int characterID;
        public TMP_Text[] edgeBonus;

        public override void Awake()
        {
            nameID = this.GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            if(RaidBossManager.Instance.mRaidBossEvent != null)
            {
                CharacterManager.Character charBaseEvo = CharacterManager.Instance.GetBaseEvo(characterID);
                // Looks the base evolution's merc_id up in the event's mercenary_id list; if it is
                // absent, the texts keep whatever they showed before.
                if (RaidBossManager.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().FindIndex(Item => Item == charBaseEvo.merc_id) != -1)
                {
                    // Stays 10 unless the rarity is 2, 3 or 4, in which case the matching event
                    // multiplier replaces it.
                    float rarityBonus = 10;
                    if (charBaseEvo.merc_rarity == 2)
                        rarityBonus = RaidBossManager.Instance.mRaidBossEvent["edge_config"]["rare_attack_multiplier"].AsFloat(1);
                    else if (charBaseEvo.merc_rarity == 3)
                        rarityBonus = RaidBossManager.Instance.mRaidBossEvent["edge_config"]["epic_attack_multiplier"].AsFloat(1);
                    else if (charBaseEvo.merc_rarity == 4)
                        rarityBonus = RaidBossManager.Instance.mRaidBossEvent["edge_config"]["leg_attack_multiplier"].AsFloat(1);
                    // Each tier is its atk_bonus value times the rarity multiplier; for example,
                    // atk_bonus_5 of 2 with a rare multiplier of 1.5 gives x3, formatted through
                    // Utility.FloatToString.
                    edgeBonus[3].text = "x" + Utility.FloatToString(RaidBossManager.Instance.mRaidBossEvent["edge_config"]["atk_bonus_10"].AsFloat(1) * rarityBonus, 1);
                    edgeBonus[2].text = "x" + Utility.FloatToString(RaidBossManager.Instance.mRaidBossEvent["edge_config"]["atk_bonus_5"].AsFloat(1) * rarityBonus, 1);
                    edgeBonus[1].text = "x" + Utility.FloatToString(RaidBossManager.Instance.mRaidBossEvent["edge_config"]["atk_bonus_2"].AsFloat(1) * rarityBonus, 1);
                    edgeBonus[0].text = "x" + Utility.FloatToString(rarityBonus, 1);
                }
            }
        }
    }
}
