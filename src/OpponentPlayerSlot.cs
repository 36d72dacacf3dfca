using UnityEngine;
using UnityEngine.UI;

namespace BraneBex {
    /// <summary>
    /// Castle battle opponent card: the same layout as TeamPlayerSlot, filled from one team of the
    /// castle battle config.
    /// </summary>
    public class OpponentPlayerSlot : MonoBehaviour {
        public int mercenariesSlots = 5;
        public Text teamATK;
        public Text teamHP;
        [HideInInspector]
        public int ATKTeam;
        [HideInInspector]
        public int HPTeam;

        public ButtonCharacterList[] mercenaries { get; set; }

        /// <summary>
        /// teamIndex indexes mCastleBattleConfig.teams; the opponent's first pool_opponents fill the
        /// slots, the other slots are hidden. Icons use state 12, whose long press opens the opponent
        /// details.
        /// </summary>
        public void UpdateInfos(int teamIndex, bool infoLine = false) {
            // Icons are looked up once and cached; a slot not found stays null and is skipped on
            // every later call.
            if(mercenaries == null) {
                mercenaries = new ButtonCharacterList[mercenariesSlots];
                for (int i = 0; i < mercenariesSlots; i++) {
                    Transform t = transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i + 1) + "/ICON_CHARACTER_2");
                    if(t != null) {
                        mercenaries[i] = t.GetComponent<ButtonCharacterList>();
                    } else {
                        Utility.LogError("Icon char " + (i + 1) + " Not found");
                    }
                }
            }

            // An invalid teamIndex throws here, before the totals are reset, so they keep the
            // previous team's values.
            CastleBattleManager.CastleBattleTeam team = CastleBattleManager.Instance.mCastleBattleConfig.teams[teamIndex];
            ATKTeam = 0;
            HPTeam = 0;
            for (int i = 0; i < mercenariesSlots; i++) {
                if (mercenaries[i] == null) {
                    continue;
                }
                // A missing or short pool, or a null entry, hides the slot instead of failing.
                CastleBattleManager.CastleBattleOpponent opponent = (team.pool_opponents != null && i < team.pool_opponents.Count) ? team.pool_opponents[i] : null;
                if (opponent == null) {
                    mercenaries[i].canPress = false;
                    mercenaries[i].gameObject.SetActive(false);
                    continue;
                }

                mercenaries[i].UpdateInfos(opponent, teamIndex, false, infoLine, true, true, false, 12);
                mercenaries[i].gameObject.SetActive(true);
                ATKTeam += opponent.ATK;
                HPTeam += opponent.HP;
                // A weapon counts only when present with weaponID other than -1; e.g. ATK 120 with
                // a weapon of ATK 30 adds 150.
                if (opponent.weapon != null && opponent.weapon.weaponID != -1) {
                    ATKTeam += opponent.weapon.ATK;
                    HPTeam += opponent.weapon.HP;
                }
            }

            teamATK.text = ATKTeam.ToString();
            teamHP.text = HPTeam.ToString();
        }
    }
}
