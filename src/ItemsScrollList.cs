using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// UI Component for the weapon list pages, store each weapon in scroll Rect.
    /// </summary>
    public class ItemsScrollList : MonoBehaviour
    {
        /// <summary>
        /// Parent under which the weapon rows are placed.
        /// </summary>
        public Transform contentPanel;
    }
}
