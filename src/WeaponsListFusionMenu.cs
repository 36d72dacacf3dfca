/*
 * Specialises the weapon list for fusion, showing a one-time contextual tutorial on Enter. After
 * the base list is built, it disables weapons whose owning mercenary sits in a team used for a
 * quest, unless Utility.authorizedFusionInQuest is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class WeaponsListFusionMenu : WeaponsListBaseMenu
    {
        public ContextualTutorial contextualTuto;

        public WeaponsListFusionMenu()
        {
        }

        public override void Awake()
        {
            // nameID is assigned before base.Awake so it is already in place during base
            // initialisation.
            nameID = MenuManager.WEAPONS_LIST_FUSION_MENU;

            base.Awake();

            menuState = 2;

            contextualTuto.gameObject.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            // The tutorial appears only on the first entry and is marked seen straight away.
            if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID))
            {
                contextualTuto.gameObject.SetActive(true);
                contextualTuto.InstantiatePrefab();
                TutorialManager.Instance.SetContextualTutoSeen(nameID);
            }
            else
            {
                contextualTuto.gameObject.SetActive(false);
            }
        }

        public override void Leave()
        {
            base.Leave();
        }

        public override IEnumerator CreateList()
        {
            // Waits for the whole base coroutine, including its frame delays and cell patching,
            // before adjusting cells.
            yield return StartCoroutine(base.CreateList());

            if (!Utility.authorizedFusionInQuest)
            {
                for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
                {
                    for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
                    {
                        WeaponScrollRectAdapter.sWeaponDatas modelData = scrollAdapter.adapterParams.data[i][j];

                        // ownerID differs from -1 only when the base found an owning mercenary;
                        // such a weapon is disabled and deselected if any quest team's slots
                        // contain that mercenary.
                        if (modelData.ownerID != -1)
                        {
                            PersistentDatasManager.Mercenary mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find(Item => Item.userWeaponID == modelData.userWeapon.ID);

                            if (PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.isUsedForQuest && Item.slots.Contains(mercenary.ID) == true) != null)
                            {
                                modelData.makeItActive = false;
                                modelData.isSelected = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the tutorial prefab and hides its host object.
        /// </summary>
        public void HideContextualTuto()
        {
            contextualTuto.DestroyPrefab();
            contextualTuto.gameObject.SetActive(false);
        }
    }
}
