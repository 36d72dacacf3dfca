/*
 * Popup that only sets nameID to its own type name before running the base Popup Awake.
 */
using UnityEngine;
using TMPro;

namespace BraneBex
{
    public class PopupPackDetails : Popup
    {
        public static string scene = "Popup_PACKADD_DETAILS";

        public override void Awake()
        {
            nameID = this.GetType().Name;

            base.Awake();
        }
    }
}
