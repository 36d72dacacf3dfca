using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
    /// <summary>
    /// Script for Buttons in Forge page.
    /// </summary>
    public class ButtonForgeList : MonoBehaviour {

        #region VARIABLES
        #region PUBLIC
        
        /// <summary>
        /// User weapon id.
        /// </summary>
        public int user_weapon_id;

        #endregion
        #endregion

        #region METHODS
        /// <summary>
        /// Fusion removal has no body here, so pressing it does nothing.
        /// </summary>
        public void RemoveWeaponForFusion()
        {
        }

        #endregion
    }
}
