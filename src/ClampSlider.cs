/*
 * Pages through the children of listContainer horizontally, centring a page by moving the
 * container's anchored x to the negative of that child's local x. Next, Previous, Select and a
 * released drag pick an index and call SetPositionContainer, which records the start and target x;
 * Update then eases the container there and, on arrival, fires sliderClamped and marks the
 * matching nav dot's Toggle as on. Set jumps with no easing and raises stopEventOneTime so that
 * SelectWithToggle ignores the toggle event the jump causes. With autoSlideOn, Update steps the
 * index back and forth between the two ends every timeBetweenSlide seconds, using reverseSlide for
 * the direction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BraneBex
{
    [RequireComponent(typeof(Image))]
    public class ClampSlider : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {

        #region VARIABLES
        #region PUBLIC
        /// <summary>
        /// Every public move, drag handler and Set returns at once while this is false.
        /// </summary>
        public bool canMove = true;
        public float timeBetweenSlide = 3.0f;
        [Tooltip("Temps du slide entre objet")]
        public float transitionDuration = 1.0f;
        public Transform listContainer;

        private int _currentIndex = 0;
        /// <summary>
        /// The page that is centred or being animated to; it changes only through this class's own
        /// methods.
        /// </summary>
        public int currentIndex
        {
            get { return _currentIndex; }
        }

        private int _max = 0;
        public int max
        {
            get { return _max; }
            set
            {
                _max = value;

                if (_currentIndex >= max)
                    _currentIndex = max - 1;
                if (_currentIndex < 0)
                    _currentIndex = 0;

                // Only the first max dots and pages stay active, and pages are shown or hidden
                // only when navDots is set. Example: with 5 dots, 5 pages and max 3, items 0 to 2
                // are active and items 3 and 4 are hidden.
                if (navDots != null)
                {
                    for (int i = 0; i < navDots.childCount; ++i)
                    {
                        if (i < max)
                        {
                            navDots.transform.GetChild(i).gameObject.SetActive(true);
                            if (i < listContainer.childCount)
                                listContainer.GetChild(i).gameObject.SetActive(true);
                        }
                        else
                        {
                            navDots.transform.GetChild(i).gameObject.SetActive(false);
                            if (i < listContainer.childCount)
                                listContainer.GetChild(i).gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        public int previousIndex
        {
            // Gives the neighbour on the side opposite the auto-slide direction, folded back at
            // the ends. With max 3, index 0 and going forward, -1 gives 1; with index 2 and
            // reverse, 3 gives Mathf.Max(0, 1) = 1.
            get
            {
                int value = _currentIndex;
                if (!reverseSlide)
                    value = _currentIndex - 1;
                else
                    value = _currentIndex + 1;
                if (value < 0)
                    return 1;
                if (value >= _max)
                    return Mathf.Max(0, _max - 2);
                return value;
            }
        }

        public Callback sliderClamped;
        public Callback beforeSliderMove;
        public Transform navDots;

        /// <summary>
        /// Raised by Set so that the single Toggle event its own isOn change triggers is ignored by
        /// SelectWithToggle.
        /// </summary>
        private bool stopEventOneTime = false;
        public bool lockMenuWhenMove = false;

        [Tooltip("size in pixel for auto slide begin when release drag")]
        public float offsetStartAutoSlide = 400.0f;
        [Tooltip("Scroll sensibility force slide (measure in pixel / time)")]
        public float scrollSensibilityAutoSlide = 350.0f;

        [Tooltip("Si actif alors le slide s'active tout seul toutes les timeBetweenSlide secondes")]
        public bool autoSlideOn = false;

        /// <summary>
        /// Set to true when the last page is reached and to false at page 0, so the auto slide goes
        /// back and forth.
        /// </summary>
        private bool reverseSlide = false;
        private float timerSlide = 0.0f;

        private float startSlotPosX = 0.0f;
        private float endSlotPosX = 0.0f;
        private float startTime = 0.0f;
        private bool startSlideFx = false;

        /// <summary>
        /// Seconds the current drag has lasted, used to work out the swipe speed when it is
        /// released.
        /// </summary>
        private float mTimeDuration = 0.0f;
        private bool mIsDrag = false;

        private Vector3 mStartDragPosition;
        private Vector3 mlastPosition;
        #endregion
        #endregion

        #region METHODS
        #region PUBLIC
        /// <summary>
        /// Called by ScrollRect before Pool filling.
        /// </summary>
        private void Awake()
        {
            int vItemCount = listContainer.childCount;
            // Starts with all existing pages active, through the max setter.
            max = vItemCount;
        }

        /// <summary>
        /// Select next choice.
        /// </summary>
        public void Next()
        {
            if (!canMove)
                return;
            int vItemCount = listContainer.childCount;
            _currentIndex = _currentIndex + 1;
            // Staying on the last page still resets the timer and restarts the easing toward the
            // same x.
            if ((_currentIndex >= vItemCount) || (_currentIndex >= max))
            {
                _currentIndex = max - 1;
            }
            if (beforeSliderMove != null)
                beforeSliderMove();
            // Resets the auto-slide countdown so an automatic step doesn't follow a move right
            // away.
            timerSlide = timeBetweenSlide;
            SetPositionContainer();
        }

        /// <summary>
        /// Select last choice.
        /// </summary>
        public void Previous()
        {
            if (!canMove)
                return;
            _currentIndex = _currentIndex - 1;
            if (_currentIndex < 0)
                _currentIndex = 0;
            if (beforeSliderMove != null)
                beforeSliderMove();
            timerSlide = timeBetweenSlide;
            SetPositionContainer();
        }

        /// <summary>
        /// Select choice by id.
        /// </summary>
        /// <param name="id">id => id wants</param>
        public void Select(int id)
        {
            if (!canMove)
                return;
            int vItemCount = listContainer.childCount;
            // Out-of-range ids are ignored rather than clamped, and the auto-slide timer is not
            // reset here.
            if (id < 0 || id >= vItemCount || id >= max)
                return;
            _currentIndex = id;
            if (beforeSliderMove != null)
                beforeSliderMove();
            SetPositionContainer();
        }

        /// <summary>
        /// Select choice by id with toggle button UI
        /// </summary>
        /// <param name="value">value => selected</param>
        public void SelectWithToggle(bool value)
        {
            if (!canMove)
                return;
            if (value == true)
            {
                // Ignores the event raised by Set's own isOn = true, so the page it placed isn't
                // animated to a second time.
                if (stopEventOneTime)
                {
                    stopEventOneTime = false;
                    return;
                }
                if (UnityEngine.EventSystems.EventSystem.current != null
                    && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
                {
                    string key = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name;
                    // The selected object is matched to a nav dot by name; its sibling index is
                    // the page id.
                    Transform t = navDots.Find(key);
                    if (t != null)
                    {
                        int id = t.GetSiblingIndex();
                        Select(id);
                    }
                }
            }
        }

        /// <summary>
        /// Set choice by id.
        /// </summary>
        /// <param name="id">id => id wants</param>
        public void Set(int id)
        {
            if (!canMove)
                return;
            // Skips the easing: the container is placed straight away, and id is used without a
            // range check.
            stopEventOneTime = true;
            _currentIndex = id;
            endSlotPosX = -listContainer.transform.GetChild(currentIndex).localPosition.x;
            Vector3 _anchoredPosition = listContainer.GetComponent<RectTransform>().anchoredPosition;
            listContainer.GetComponent<RectTransform>().anchoredPosition = new Vector3(endSlotPosX, _anchoredPosition.y, _anchoredPosition.z);
            if (navDots != null)
            {
                UnityEngine.EventSystems.EventSystem vEvent = GameObject.Find("EventSystem").GetComponent<UnityEngine.EventSystems.EventSystem>();

                vEvent.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(vEvent));
                if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                {
                    navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                }
            }
        }
        #endregion
        #region PRIVATE
        /// <summary>
        /// Called in Update to slide choices.
        /// </summary>
        /// <param name="_slideFx">_slideFx => move choices or not</param>
        private void SetPositionContainer(bool _slideFx = true)
        {
            Vector3 _anchoredPosition = listContainer.GetComponent<RectTransform>().anchoredPosition;
            startSlotPosX = _anchoredPosition.x;
            endSlotPosX = -listContainer.transform.GetChild(currentIndex).localPosition.x;
            // Easing starts at 0.2 rather than 0, so a move takes 0.8 × transitionDuration seconds
            // (0.8 s at the default 1.0).
            startTime = 0.2f;
            startSlideFx = _slideFx;
            // With no easing, the callback and dot selection happen here, since Update will not
            // reach its arrival branch; the container isn't moved by this method.
            if (!_slideFx)
            {
                if (sliderClamped != null)
                    sliderClamped();

                if (navDots != null)
                {
                    UnityEngine.EventSystems.EventSystem vEvent = GameObject.Find("EventSystem").GetComponent<UnityEngine.EventSystems.EventSystem>();
                    vEvent.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(vEvent));
                    if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                    {
                        navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                    }
                }
            }
            if (currentIndex == max - 1)
            {
                reverseSlide = true;
            }
            else if (currentIndex == 0)
            {
                reverseSlide = false;
            }
        }

        /// <summary>
        /// Check if move is in progress.
        /// </summary>
        /// <value>If move end return false.</value>
        public bool isMoving
        {
            get
            {
                return (startSlideFx || mIsDrag);
            }
        }

        /// <summary>
        /// Called by Unity update.
        /// </summary>
        private void Update()
        {
            // A drag takes priority: it stops easing and auto-slide until OnEndDrag clears
            // mIsDrag.
            if (mIsDrag)
            {
                mTimeDuration += Time.deltaTime;
            }
            else if (startSlideFx)
            {
				startTime += (Time.deltaTime / transitionDuration);
                // Mathf.SmoothStep clamps its parameter to 0..1, so once startTime reaches 1
                // xPosition is exactly endSlotPosX and the exact comparison below ends the move.
                float xPosition = Mathf.SmoothStep(startSlotPosX, endSlotPosX, Mathf.SmoothStep(0.0f, 1.0f, startTime));
                Vector3 _anchoredPosition = listContainer.GetComponent<RectTransform>().anchoredPosition;
                listContainer.GetComponent<RectTransform>().anchoredPosition = new Vector3(xPosition, _anchoredPosition.y, _anchoredPosition.z);

                if (xPosition == endSlotPosX)
                {
                    if (sliderClamped != null)
                        sliderClamped();
                    startSlideFx = false;
                    // Pairs with the LockMenu in OnEndDrag, so the menu stays locked until the
                    // easing ends.
                    if (lockMenuWhenMove)
                        MenuManager.Instance.UnlockMenu();

                    if (navDots != null)
                    {
                        UnityEngine.EventSystems.EventSystem vEvent = GameObject.Find("EventSystem").GetComponent<UnityEngine.EventSystems.EventSystem>();

                        vEvent.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(vEvent));
                        if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                        {
                            navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                        }
                    }
                }
            }
            else if (autoSlideOn)
            {
                // Runs only when no drag or move is in progress, so the countdown pauses during
                // those.
                timerSlide -= Time.deltaTime;
                if (timerSlide <= 0)
                {
                    timerSlide = timeBetweenSlide;
                    if (!reverseSlide)
                    {
                        Next();
                    } else
                    {
                        Previous();
                    }
                }
            }
        }

        /// <summary>
        /// Unity callback call when manually move have begun.
        /// </summary>
        /// <param name="eventData">eventData => pointer data</param>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;
            // Takes its positions from Input.mousePosition rather than from eventData.
            mStartDragPosition = Input.mousePosition;
            mlastPosition = mStartDragPosition;
            mIsDrag = true;
            mTimeDuration = 0.0f;
        }

        /// <summary>
        /// Unity callback call when manually move have begun.
        /// </summary>
        /// <param name="eventData">eventData => pointer data</param>
        public void OnDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;
            Vector3 lCurrentPosition = Input.mousePosition;

            // Positive when the pointer moved left; the container is moved by the same amount in
            // the same direction.
            float deltaDrag = mlastPosition.x - lCurrentPosition.x;

            lCurrentPosition = listContainer.GetComponent<RectTransform>().anchoredPosition;
            lCurrentPosition.x -= deltaDrag;
            listContainer.GetComponent<RectTransform>().anchoredPosition = lCurrentPosition;

            // Each step adds only the movement since the last event, so the clamp below doesn't
            // build up an offset.
            mlastPosition = Input.mousePosition;
            // Clamp between the first and the last page; needs max of at least 1.
            float xMin = -listContainer.transform.GetChild(max - 1).localPosition.x;
            // The first page gives the largest allowed x and the last page the smallest.
            float xMax = -listContainer.transform.GetChild(0).localPosition.x;
            Vector3 lDrag = listContainer.GetComponent<RectTransform>().anchoredPosition;
            if (lDrag.x > xMax)
            {
                listContainer.GetComponent<RectTransform>().anchoredPosition = new Vector3(xMax, lDrag.y, lDrag.z);
            }
            else if (lDrag.x < xMin)
            {
                listContainer.GetComponent<RectTransform>().anchoredPosition = new Vector3(xMin, lDrag.y, lDrag.z);
            }
        }

        /// <summary>
        /// Unity callback call when manually move have ended.
        /// </summary>
        /// <param name="eventData">eventData => pointer data</param>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;
            Vector3 lCurrentPosition = Input.mousePosition;
            mIsDrag = false;

            // Measured from where the drag started; a positive value (pointer moved left) goes to
            // the next page.
            float deltaDrag = mStartDragPosition.x - lCurrentPosition.x;
            float slideSpeed = Mathf.Abs(deltaDrag) / mTimeDuration;


            // Either a fast swipe or a long one changes page. For example, 200 px in 0.4 s is 500
            // px/s, which is at least 350, so the page changes even though 200 is under 400; a
            // slower, shorter drag eases back to the current page.
            if (slideSpeed >= scrollSensibilityAutoSlide || Mathf.Abs(deltaDrag) >= offsetStartAutoSlide)
            {
                // Locks the menu only when a page change begins; Update unlocks it when the easing
                // ends.
                if (lockMenuWhenMove)
                    MenuManager.Instance.LockMenu();
                if (deltaDrag > 0)
                {
                    Next();
                }
                else
                {
                    Previous();
                }
            }
            else
            {
                SetPositionContainer();
            }
        }
        #endregion
        #endregion
    }
}
