using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Potion button of one team slot: a click asks the screen to heal the mercenary of slotID.
    /// </summary>
    public class PotionButton : MonoBehaviour
    {
        /// <summary>
        /// One picto per potion type; the screen shows the one the slot can use.
        /// </summary>
        public GameObject[] potionSprite;

        /// <summary>
        /// Team slot index, set by TeamPlayerSlot.
        /// </summary>
        public int slotID;

        /// <summary>
        /// Set by the screen that owns the team slot (Heal of the quest, score attack or tower gates page).
        /// </summary>
        public Action<int> healCallback;

        public void Awake()
        {
            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(OnClick);
            }
        }

        public void OnClick()
        {
            if (healCallback != null)
            {
                healCallback(slotID);
            }
        }
    }
}
