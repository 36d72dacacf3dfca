/*
 * Lets the player swipe the home page sideways. While a drag is active, the pointer's horizontal
 * displacement is written, negated, into the home menu's character offset. On release the drag
 * either starts a left or right fade transition or lets the offset spring back to zero. Update
 * times the drag and runs the spring-back each frame, and homeMenu.canBeDragged gates all three
 * drag handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BraneBex
{
    public class HomePageDragEvent : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {

        //---------------------------------------------------------------------
        [Tooltip("size in pixel for auto slide begin when release drag")]
        public float offsetStartAutoSlide = 200f;
        [Tooltip("Scroll sensibility force slide (measure in pixel / time)")]
        public float scrollSensibilityAutoSlide = 350f;
        /// <summary>
        /// Acts as a proportional decay rate: each frame the offset shrinks by speedBack × offset ×
        /// deltaTime, so a larger value snaps back faster.
        /// </summary>
        [Tooltip("Vitesse de retour en pixels / seconde")]
        public float speedBack = 10f;

		public HomeMenu homeMenu;
		//---------------------------------------------------------------------
		bool resetOffset = false;

        /// <summary>
        /// Seconds since the current drag began, accumulated in Update and used to compute the
        /// release speed.
        /// </summary>
        float mTimeDuration = 0;
        bool mIsDrag = false;

        Vector3 mStartPosition = Vector3.zero;
        Vector3 mStartDragPosition = Vector3.zero;

        //---------------------------------------------------------------------
        void Start()
        {
  
        }
        //---------------------------------------------------------------------
        void Update()
        {
            if (mIsDrag)
            {
                mTimeDuration += Time.deltaTime;
            }

            if (resetOffset)
            {
                // Exponential ease toward zero. With speedBack 10 at 60 FPS, each frame keeps
                // about 83% of the offset, so 200 px falls below 1 px after about 29 frames,
                // roughly half a second.
                homeMenu.mCharacterOffsetPosition.x -= speedBack * homeMenu.mCharacterOffsetPosition.x * Time.deltaTime;
                // The decay never reaches zero exactly, so once the offset is within one pixel it
                // is snapped to 0 and the spring-back stops.
                if(homeMenu.mCharacterOffsetPosition.x < 1f && homeMenu.mCharacterOffsetPosition.x > -1f)
                {
                    homeMenu.mCharacterOffsetPosition.x = 0f;
                    resetOffset = false;
                }
            }
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Raises the begin drag event
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if(homeMenu.canBeDragged)
            {
                // Uses Input.mousePosition rather than the event data; OnDrag and OnEndDrag
                // measure against this same source.
                mStartDragPosition = Input.mousePosition;

                mIsDrag = true;
                mTimeDuration = 0;

                // Cancels any spring-back still running so it does not fight the new drag.
                resetOffset = false;
            }
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Raises the drag event
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if(homeMenu.canBeDragged)
            {
                // The offset is absolute from the drag start, not incremental: dragging 50 px to
                // the right sets x to -50.
                float _dif = (Input.mousePosition.x - mStartDragPosition.x);
                homeMenu.mCharacterOffsetPosition.x = -_dif;
            }
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Raises the end drag event
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (mIsDrag && homeMenu.canBeDragged)
            {
                Vector3 _endDragPosition = Input.mousePosition;
                // Positive when the pointer moved left (start x greater than end x), which selects
                // the RIGHT transition.
                float _difPosition = mStartDragPosition.x - _endDragPosition.x;
                // Average speed over the whole drag, in pixels per second. If the drag took zero
                // time, float division gives infinity for any movement, which forces a slide, and
                // NaN for no movement, which fails both tests below.
                float _speedSlide = Mathf.Abs(_difPosition) / mTimeDuration;
                // Either test alone is enough. A 120 px flick over 0.25 s gives 480 px/s ≥ 350 and
                // slides even though 120 < 200; a slow 250 px drag slides on distance alone.
                if (_speedSlide >= scrollSensibilityAutoSlide ||
                        Mathf.Abs(_difPosition) >= offsetStartAutoSlide)
                {
                    if (_difPosition > 0)
                    {
                        StartCoroutine(this.homeMenu.TransitionFade(HomeMenu.eDragDirection.RIGHT));
                    }
                    else
                    {
                        StartCoroutine(this.homeMenu.TransitionFade(HomeMenu.eDragDirection.LEFT));
                    }
                }
                else
                {
                    resetOffset = true;
                }
            }
            else
            {
                // Also eases back when no drag was begun or dragging was disabled before release,
                // so the offset is not left displaced.
                resetOffset = true;
            }

            // Always cleared, so Update stops timing until the next begin-drag.
            mIsDrag = false;
        }
        //---------------------------------------------------------------------
    }
}
