using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// UI Component to signal scrollRect, for a list of chapterItem.
    /// </summary>
    public class ChaptersScrollList : MonoBehaviour {

        #region VARIABLES
        #region PUBLIC
        /// <summary>
        /// Parent under which chapter items are placed.
        /// </summary>
        public Transform contentPanel;
        #endregion
        #endregion
    }
}
