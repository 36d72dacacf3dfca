/*
 * Animation event receiver that forwards events to the PackDrawAnim page, tagging the end event
 * with this group's ID.
 */
using UnityEngine;

namespace BraneBex
{
    public class PackDrawAnimControl : MonoBehaviour
    {
        public int ID;
        public PackDrawAnim menu;

        public void AnimEnded()
        {
            menu.GroupAnimEnded(ID);
        }

        public void AnimFadeEnded()
        {
            menu.GroupAnimFadeEnded();
        }

        public void AnimIsEnded()
        {
        }
    }
}
