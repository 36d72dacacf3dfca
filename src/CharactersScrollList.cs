using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// UI Component for "page Roster", store each character in scroll Rect.
    /// </summary>
    public class CharactersScrollList : MonoBehaviour
    {

        #region VARIABLES
        #region PUBLIC
        /// <summary>
        /// Parent under which roster characters are placed.
        /// </summary>
        public Transform contentPanel;
        #endregion
        #endregion

        #region METHODS
        /// <summary>
        /// Empty Unity callbacks; they have no effect.
        /// </summary>
        void Start()
        {
        }
        #region PRIVATE
        #endregion
        #endregion

        private void Awake()
        {
        }
    }
}
