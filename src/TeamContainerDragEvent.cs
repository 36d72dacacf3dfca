/*
 * Moves a team container sideways while it is being dragged, then decides on release whether to
 * switch teams. Each drag event shifts the content by the pointer's x movement since the last
 * event. On release, the total distance and the time counted in Update give a speed, and either
 * the speed or the distance threshold triggers TeamsMenu.NextTeam or PreviousTeam.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BraneBex
{
    public class TeamContainerDragEvent : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Tooltip("size in pixel for auto slide begin when release drag")]
        public float offsetStartAutoSlide = 400;
        [Tooltip("Scroll sensibility force slide (measure in pixel / time)")]
        public float scrollSensibilityAutoSlide = 350;

        public Transform content;

        /// <summary>
        /// Seconds elapsed since the drag began, accumulated frame by frame in Update.
        /// </summary>
        private float mTimeDuration = 0;

        private bool mIsDrag = false;
        private Vector3 mStartDragPosition;
        private Vector3 mlastPosition;
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
            if (mIsDrag)
                mTimeDuration += Time.deltaTime;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            mStartDragPosition = Input.mousePosition;
            mlastPosition = mStartDragPosition;
            mIsDrag = true;

            mTimeDuration = 0;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // gestion de la transformation en fonc du drag
            Vector3 pointerPosition = Input.mousePosition;
            // The content follows the pointer: a move of 10 pixels to the right gives linearDrag
            // -10, so x increases by 10.
            float linearDrag = mlastPosition.x - pointerPosition.x;
            Vector3 v = content.localPosition;
            v.x -= linearDrag;
            content.localPosition = v;
            mlastPosition = Input.mousePosition;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Vector3 endDragPosition = Input.mousePosition;

            mIsDrag = false;

            // get Drag
            float linearDrag = mStartDragPosition.x - endDragPosition.x;

            // calcul auto slide
            TeamsMenu teamsMenu = (TeamsMenu)MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU);

            // For example, 200 pixels in 0.5 seconds gives 400, which is over the default 350.
            // When the drag starts and ends in the same frame the duration is 0, so any movement
            // gives infinity and no movement gives NaN, which fails both comparisons.
            float scrollForce = Mathf.Abs(linearDrag) / mTimeDuration;
            if (scrollForce >= scrollSensibilityAutoSlide || Mathf.Abs(linearDrag) >= offsetStartAutoSlide)
            {
                // A positive value means the pointer ended to the left of where it started, which
                // moves to the next team.
                if (linearDrag > 0)
                {
                    teamsMenu.NextTeam();
                }
                else
                {
                    teamsMenu.PreviousTeam();
                }
            }
        }
    }
}
