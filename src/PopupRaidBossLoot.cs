/*
 * Lists the loot tiers for one raid boss. The static bossID and ownerID select the entry in the
 * raid boss config's boss_list whose ID and firstGamerID both match. Callers set those two fields
 * before the popup enters. CreateList then builds five rows with rewards from the config and fixed
 * thresholds, and hands them to the scroll adapter.
 */
using UnityEngine;
using System.Collections;
using I2.Loc;
using System.Collections.Generic;
using CotcSdk;

namespace BraneBex
{
    public class PopupRaidBossLoot : Popup
    {
        public static string scene = "Popup_RAID_BOSS_LOOT";
        /// <summary>
        /// The defaults -1 and empty stay in place until a caller sets them, and they persist
        /// between openings because they are static.
        /// </summary>
        public static int bossID = -1;
        public static string ownerID = string.Empty;

        public ParticipationScrollRectAdapter scrollAdapter;

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            // The list is built only when an event exists and a matching boss entry is found;
            // otherwise the adapter is left untouched. CreateList repeats the same lookup.
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
            {
                Bundle bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().Find(Item => Item["ID"] == bossID && Item["firstGamerID"].AsString(null) == ownerID);
                if (bossObject != null)
                    StartCoroutine(CreateList());
            }

        }

        IEnumerator CreateList()
        {
            Bundle bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().Find(Item => Item["ID"] == bossID && Item["firstGamerID"].AsString(null) == ownerID);

            if (bossObject != null)
            {

                List<ParticipationScrollRectAdapter.ItemDatas> itemsShow = new List<ParticipationScrollRectAdapter.ItemDatas>();

                // Rows 1 to 5 take rewards from "tier_1" to "tier_5". Their ranges are fixed here:
                // 50 to 100, 30 to 49, 15 to 29, 10 to 14, and 0 to 5. min_seuil is copied from
                // parameter below.
                for (int i = 1; i <= 5; i++)
                {
                    ParticipationScrollRectAdapter.ItemDatas modelData = new ParticipationScrollRectAdapter.ItemDatas();
                    modelData.rewards = bossObject["tier_" + i];
                    modelData.extras = Bundle.CreateObject();

                    // Overriding from what is defined in config ...
                    if (i == 1)
                    {
                        modelData.parameter = 50f;
                        modelData.extras["max_seuil"] = 100;
                    }
                    else if (i == 2)
                    {
                        modelData.parameter = 30f;
                        modelData.extras["max_seuil"] = 49;
                    }
                    else if (i == 3)
                    {
                        modelData.parameter = 15f;
                        modelData.extras["max_seuil"] = 29;
                    }
                    else if (i == 4)
                    {
                        modelData.parameter = 10f;
                        modelData.extras["max_seuil"] = 14;
                    }
                    else
                    {
                        modelData.parameter = 0f;
                        modelData.extras["max_seuil"] = 5;
                    }

                    modelData.ID = i;
                    modelData.iParticipationLevel = i;
                    modelData.displayCheckmark = false;
                    modelData.isScoreSeuil = false;

                    modelData.extras["min_seuil"] = modelData.parameter;

                    itemsShow.Add(modelData);
                }

                // Three frames pass before the adapter is initialised and given the rows; Init is
                // called just before the models are passed in.
                yield return null;

                yield return null;

                yield return null;
                scrollAdapter.Init();
                scrollAdapter.OnReceivedNewModels(itemsShow);
            }
        }
    }
}
