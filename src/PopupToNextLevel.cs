/*
 * Lists participation reward levels in a scrolling view. On Enter a coroutine picks the reward id
 * and category for the event named by the static eventType. It collects the matching levels in
 * order from the castle battle tier reward table, together with their score thresholds and the
 * player's current score. It then waits a few frames before initializing the adapter and handing
 * it the list. Nothing is built when the castle battle config has not loaded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BraneBex
{
    public class PopupToNextLevel : Popup
    {

        new public static string scene = "Popup_TONEXTLEVEL";

        /// <summary>
        /// Set from outside before opening; castle_battle, score_attack, raid_boss and
        /// raid_boss_hidden are recognized, and any other value keeps the Castle battle category
        /// with cb_reward_id 1.
        /// </summary>
        public static string eventType = "castle_battle";

        public ParticipationScrollRectAdapter scollAdapter;

        override public void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            StartCoroutine(CreateList());
        }

        IEnumerator CreateList()
        {
            if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
            {
                List<ParticipationScrollRectAdapter.ItemDatas> itemsShow = new List<ParticipationScrollRectAdapter.ItemDatas>();

                int iParticipationLevel = 1;
                int cb_reward_id = 1;
                string eventCategory = "Castle battle";

                if (eventType == "castle_battle")
                {
                    cb_reward_id = Singleton<EventManager>.Instance.mCastleBattle["cb_reward_id"].AsInt(0);
                }
                else if (eventType == "score_attack")
                {
                    cb_reward_id = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["cb_reward_id"].AsInt(0);
                    eventCategory = "Score Attack";
                }
                else if (eventType == "raid_boss" || eventType == "raid_boss_hidden")
                {
                    cb_reward_id = Singleton<RaidBossManager>.Instance.mRaidBossEvent["cb_reward_id"].AsInt(0);
                    eventCategory = "Raid Boss";
                }
                for (int j = 0; j < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; j++)
                {
                    string name = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["name"];
                    string category = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["category"];
                    
                    // A level is added only when its name matches the next expected number, so
                    // levels must appear in ascending order; once a number is missing, later
                    // levels no longer match and the list stops growing.
                    if (category == eventCategory && cb_reward_id == (int)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["cb_reward_id"] && name == "Participation reward level " + iParticipationLevel)
                    {
                        ParticipationScrollRectAdapter.ItemDatas modelData = new ParticipationScrollRectAdapter.ItemDatas();
                        double parameter = 0;
                        // The threshold may be stored as a double or an integer; other types leave
                        // it at 0.
                        if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["parameter"].Type == CotcSdk.Bundle.DataType.Double)
                            parameter = (double)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["parameter"];
                        else if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["parameter"].Type == CotcSdk.Bundle.DataType.Integer)
                            parameter = (long)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j]["parameter"];
                        modelData.ID = j;
                        modelData.iParticipationLevel = iParticipationLevel;
                        modelData.parameter = parameter;
                        modelData.currentPlayerSeuil = LeaderboardMenu.currentScore;
                        modelData.isScoreSeuil = true;
                        modelData.displayCheckmark = true;
                        modelData.rewards = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[j];
                        itemsShow.Add(modelData);

                        iParticipationLevel++;
                    }
                }
                // Waits three frames before initializing the adapter with the collected list.
                yield return null;

                yield return null;

                yield return null;
                scollAdapter.Init();
                scollAdapter.OnReceivedNewModels(itemsShow);
            }
        }

    }
}
