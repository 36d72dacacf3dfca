/*
 * Builds the achievements page. For each achievement definition the player has, it skips finished
 * or unlocked entries and repeats of a sub-category, then applies the filter set held in
 * AchievementsFilterPopup.sortActif. Surviving entries fill pooled AchievementItem rows under
 * listContainer. A row is instantiated only when the pool is short, and rows left over are hidden.
 * The first time an achievement id is shown, its row gets the "new" marker and the id is saved
 * through saveActiveAchievement. Leave saves the last unlocked achievement. The filter popup calls
 * ScrollToTop and then UpdateContent after the filter changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using System.Collections.Generic;
using CotcSdk;

namespace BraneBex
{
    public class AchievementsMenu : Page
    {
        public static string scene = "Page_ACHIEVEMENTS_LIST";
        public GameObject prefabItemAchvmt;
        public Transform listContainer;
        public Text filterText;
        public Text btnFilterText;
        public Text nbAchievements;
        public Text nbAchievementsFilter;

        public List<string> categories;

        public GameObject headerStarterMission;
        /// <summary>
        /// Ids of the achievements that count as starter missions, which the "STARTER" filter and
        /// the header check in CreateList both use.
        /// </summary>
        public List<int> starterMissionID;

        public AchievementsMenu()
        {
        }

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();

            // The starter header stays hidden until CreateList finds a starter mission among the
            // listed entries.
            headerStarterMission.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            UpdateContent();
        }

        public override void Leave()
        {
            base.Leave();
            Singleton<PersistentDatasManager>.Instance.saveLastAchievementUnlocked();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();
            CreateList();
        }

        /// <summary>
        /// Rebuilds the rows in place each time the page enters or content is updated. Its result
        /// depends on the shared filter list, on the player's achievement progress, and on the
        /// unlocked and already-seen id lists held by PersistentDatasManager.
        /// </summary>
        public void CreateList()
        {
            Bundle achiev_info;
            AchievementItem tmpAchievement = null;
            List<string> categoriesAchievement = new List<string>();

            // Both labels show a fixed keyword by filter size: ALL for 0 ids, ONE for 1, and MULTI
            // for 2 or more.
            if (AchievementsFilterPopup.sortActif.Count == 0)
            {
                filterText.text = "ALL";
            }
            else if (AchievementsFilterPopup.sortActif.Count == 1)
            {
                filterText.text = "ONE";
            }
            else
            {
                filterText.text = "MULTI";
            }
            btnFilterText.text = filterText.text;

            // Row indices start at 1, so child 0 of listContainer is never taken as a row or
            // hidden. The count shown at the end starts from this 1.
            int nbAchievementsFiltered = 1;
            int nbAchievementsCategoryFiltered = 0;

            List<int> starterMissions = new List<int>();
            // This is a copy of the starter ids. Ids are removed from it as they are met, so a
            // shorter copy at the end means at least one starter mission passed the earlier
            // checks.
            starterMissions.InsertRange(0, starterMissionID);


            for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mAchievements.Count; ++i)
            {
                achiev_info = Singleton<PersistentDatasManager>.Instance.mAchievements[i];

                // A definition the player has no progress record for is skipped entirely.
                if (!Singleton<PersistentDatasManager>.Instance.mUserAchievements.ContainsKey(achiev_info["achiev_name"]))
                    continue;
                AchievementDefinition achiev_player = Singleton<PersistentDatasManager>.Instance.mUserAchievements[achiev_info["achiev_name"]];

                int progress = 0;
                // Truncation means only an exact Progress of 1.0 gives 100. For example, 0.999
                // gives 99 and stays in the list.
                progress = (int)(achiev_player.Progress * 100f);

                if (progress == 100)
                    continue;
                if (Singleton<PersistentDatasManager>.Instance.mAchvtsUnlocked.AsArray().Contains(achiev_info["achiev_name"]))
                    continue;
                // Only the first remaining achievement of each sub-category is kept. The count
                // below therefore counts sub-categories, before the category filter is applied.
                if (categoriesAchievement.Contains(achiev_info["achiev_sub_category"]))
                    continue;

                nbAchievementsCategoryFiltered++;
                categoriesAchievement.Add(achiev_info["achiev_sub_category"]);

                // A starter mission is counted as found here even if the category filter later
                // hides it. A non-starter entry is dropped whenever STARTER is among the filter
                // ids.
                if (starterMissionID.Contains((int)achiev_info["achiev_id"]))
                {
                    starterMissions.Remove(achiev_info["achiev_id"]);
                }
                else
                {
                    if (AchievementsFilterPopup.sortActif.Contains("STARTER"))
                        continue;
                }


                if (categories.Contains(achiev_info["achiev_category"]))
                {
                    // An entry is shown if its category is selected, if no filter is set, or if
                    // STARTER is the only filter. In the last case the non-starter entries have
                    // already been skipped above.
                    if (AchievementsFilterPopup.sortActif.Contains(achiev_info["achiev_category"]) || AchievementsFilterPopup.sortActif.Count == 0 || (AchievementsFilterPopup.sortActif.Count == 1 && AchievementsFilterPopup.sortActif.Contains("STARTER")))
                    {
                        // The pool is reused: a new prefab is created only when no child exists
                        // yet at this index.
                        if (listContainer.childCount <= nbAchievementsFiltered)
                        {
                            tmpAchievement = Singleton<ResourceManager>.Instance.InstantiatePrefab(prefabItemAchvmt).GetComponent<AchievementItem>();
                            tmpAchievement.transform.SetParent(listContainer, false);
                        }
                        else
                        {
                            tmpAchievement = listContainer.GetChild(nbAchievementsFiltered).GetComponent<AchievementItem>();
                        }


                        tmpAchievement.gameObject.SetActive(true);
                        // Ids not yet recorded as active get the "new" marker once. They are added
                        // to the active list, which is saved after the loop.
                        if (!Singleton<PersistentDatasManager>.Instance.mActiveAchievementIds.Contains((int)achiev_info["achiev_id"]))
                        {
                            tmpAchievement.notificationNew.gameObject.SetActive(true);
                            Singleton<PersistentDatasManager>.Instance.mActiveAchievementIds.Add((int)achiev_info["achiev_id"]);
                        }
                        else
                        {
                            tmpAchievement.notificationNew.gameObject.SetActive(false);
                        }

                        int achiev_requirement = achiev_info["achiev_requirement"];

                        tmpAchievement.textAchievementName.text = LocalizationManager.GetTermTranslation("Achievements/" + achiev_info["achiev_name"]);
                        // The XX placeholder in the translated description is replaced by the
                        // requirement number. For example, a requirement of 5 turns "Win XX
                        // fights" into "Win 5 fights".
                        tmpAchievement.textAchievementDesc.text = LocalizationManager.GetTermTranslation("Achievements/" + achiev_info["achiev_description"]).Replace("XX", string.Empty + achiev_requirement);
                        tmpAchievement.sliderAchievementProgress.maxValue = 100;
                        tmpAchievement.sliderAchievementProgress.value = progress;
                        tmpAchievement.textAchievementPercent.text = progress + "%";

                        CotcSdk.Bundle rewards = achiev_player.Config["rewardTx"];
                        // The speed-up reward takes priority: once found, it sets a "+N LV" label
                        // and stops the loop. Without it, each entry overwrites the "xN" label, so
                        // the last entry visited wins.
                        foreach (var pair in rewards.AsDictionary())
                        {
                            if (pair.Key == "achvt_quest_speedup")
                            {
                                tmpAchievement.textNbRewards.text = "+" + (string)rewards[pair.Key] + " LV";
                                tmpAchievement.UpdateIconReward(pair.Key);
                                break;
                            }
                            else
                            {
                                tmpAchievement.textNbRewards.text = "x" + (string)rewards[pair.Key];
                                tmpAchievement.UpdateIconReward(pair.Key);
                            }
                            
                        }
                        tmpAchievement.UpdateIconCategory(achiev_info["achiev_category"]);

                        nbAchievementsFiltered++;
                    }
                }

            }



            nbAchievementsFilter.text = string.Empty + nbAchievementsFiltered;
            nbAchievements.text = string.Empty + nbAchievementsCategoryFiltered;


            // Pool rows past the last one filled in this pass are hidden rather than destroyed, so
            // later passes can reuse them.
            for (; nbAchievementsFiltered < listContainer.childCount; ++nbAchievementsFiltered)
            {
                listContainer.GetChild(nbAchievementsFiltered).gameObject.SetActive(false);
            }

            Singleton<PersistentDatasManager>.Instance.saveActiveAchievement();

            // The header shows when any starter id was removed from the copy, that is, when at
            // least one starter mission was reached in the loop.
            if (starterMissions.Count != starterMissionID.Count)
            {
                headerStarterMission.SetActive(true);
            }
            else
            {
                headerStarterMission.SetActive(false);
            }
        }

        /// <summary>
        /// Only the y of the list's local position is reset to 0; x is kept.
        /// </summary>
        public void ScrollToTop()
        {
            Vector3 pos;
            pos = new Vector3();
            pos.x = listContainer.localPosition.x;
            pos.y = 0;
            listContainer.localPosition = pos;
        }

        public void OpenFilters()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(AchievementsFilterPopup).Name);
        }
    }
}
