/*
 * A popup that edits the achievement filter set, a static list of category ids that
 * AchievementsMenu.CreateList reads directly. Toggles call SwapSort to add or remove an id. Enter
 * sets each toggle from the current set. Validate compares the set with a snapshot taken at the
 * previous validation, refreshes the menu only if the set changed, closes the popup and takes a
 * new snapshot.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;


namespace BraneBex
{
    public class AchievementsFilterPopup : Popup
    {
        public static string scene = "Popup_ACHIEVEMENTS_FILTERS";

        /// <summary>
        /// The shared filter state. An empty list means no filter, and "STARTER" restricts the list
        /// to starter missions.
        /// </summary>
        public static List<string> sortActif = new List<string>();
        /// <summary>
        /// A snapshot of sortActif from the last Validate, used only to detect a change.
        /// </summary>
        static List<string> lastSortActif = new List<string>();

        public Transform filterContainer;

        public AchievementsFilterPopup()
        {
        }

        public override void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter() 
        {
            base.Enter();

            // Toggles are matched to filter ids by their GameObject name, so a toggle's name must
            // equal the id it stands for.
            Toggle[] toggles = filterContainer.GetComponentsInChildren<Toggle>();
            foreach (Toggle toggle in toggles)
            {
                if (sortActif.Contains(toggle.name))
                {
                    toggle.isOn = true;
                }
                else
                {
                    toggle.isOn = false;
                }
            }
        }

        public void SwapSort(string id)
        {
            // Calls that arrive before the base Popup reports isReady leave the set unchanged.
            if (!isReady)
                return;

            if (sortActif.Contains(id))
            {
                sortActif.Remove(id);
            }
            else
            {
                sortActif.Add(id);
            }
        }

        public void Validate()
        {
            bool ret = false;

            // The sets differ if their sizes differ. With equal sizes, any old id missing from the
            // new set also means a change.
            if (sortActif.Count != lastSortActif.Count)
                ret = true;
            else
            {
                foreach(var cat in lastSortActif)
                {
                    if (!sortActif.Contains(cat))
                    {
                        ret = true;
                        break;
                    }
                }
            }

            // The list is scrolled to the top before the rebuild, so the filtered list starts in
            // view.
            if (ret)
            {
                ((AchievementsMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(AchievementsMenu).Name)).ScrollToTop();
                Singleton<MenuManager>.Instance.UpdateContent();
            }

            Singleton<MenuManager>.Instance.HidePopup();

            lastSortActif.Clear();
            // ConvertAll builds a new list, so later SwapSort calls on sortActif do not alter this
            // snapshot.
            lastSortActif = sortActif.ConvertAll(p => p);
        }
    }
}
