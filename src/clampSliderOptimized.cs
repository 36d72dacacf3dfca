using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Horizontal carousel: pages are laid out at multiples of prefab width, and page i sits under
    /// the viewport when the container x is -width * i. Drag, buttons, nav toggles and the auto
    /// timer all converge on _currentIndex and a smoothed slide in Update.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class clampSliderOptimized : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Container
        /// </summary>
        public Transform listContainer;

        /// <summary>
        /// Index actuel
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// Can move or not
        /// </summary>
        public bool canMove = true;

        /// <summary>
        /// Prefab object à snap
        /// </summary>
        public RectTransform prefab;

        /// <summary>
        /// Le slide est finishé callback
        /// </summary>
        public Callback sliderClamped;

        /// <summary>
        /// Le slide est interrompu pour faire l'animation callback
        /// </summary>
		public Callback beforeSliderMove;

        /// <summary>
        /// Parent object des toggle slide
        /// </summary>
        public Transform navDots;

        /// <summary>
        /// CURRENT INDEX
        /// </summary>
        public int currentIndex
        {
            get
            {
                return _currentIndex;
            }
        }

        /// <summary>
        /// To ignore event to get call back by editor
        /// </summary>
        private bool stopEventOneTime = false;

        /// <summary>
        /// max nb element in slider
        /// </summary>
        private int _max = 1;
        public int max
        {
            set
            {
                // Setting max shows the first max nav dots and container pages and hides the rest,
                // e.g. max = 3 with 5 children leaves children 3 and 4 inactive. navDots must be
                // assigned for this to touch the pages too.
                _max = value;

                // update nav dot actif / setActive
                if (navDots != null)
                {
                    for (int i = 0; i < navDots.childCount; i++)
                    {
                        // Reads the property getter, which returns the value just stored above.
                        if (i < max)
                        {
                            // nav dot actif
                            navDots.transform.GetChild(i).gameObject.SetActive(true);

                            // container element actif
                            if (i < listContainer.childCount)
                                listContainer.GetChild(i).gameObject.SetActive(true);
                        }
                        else
                        {
                            // nav dot desactif
                            navDots.transform.GetChild(i).gameObject.SetActive(false);

                            // container element desactif
                            if (i < listContainer.childCount)
                                listContainer.GetChild(i).gameObject.SetActive(false);
                        }
                    }
                }
            }

            get { return _max; }
        }

        /// <summary>
        /// When set, a released swipe locks the menu through MenuManager and the end of the slide
        /// in Update unlocks it.
        /// </summary>
        public bool lockMenuWhenMove = false;

        void Awake()
        {
        }

        /// <summary>
        /// Timer pour lancer le slide entre les menu
        /// </summary>
        private float timerSlide = 0f;

        /// <summary>
        /// Time entre chaque slide si autoSlideOn = true
        /// </summary>
        public float timeBetweenSlide = 3f;

        /// <summary>
        /// Si actif alors le slide s'active tout seul toutes les timeBetweenSlide secondes
        /// </summary>
        [Tooltip("Si actif alors le slide s'active tout seul toutes les timeBetweenSlide secondes")]
        public bool autoSlideOn = false;

        /// <summary>
        /// Si en mode boucle, il faut pouvoir repartir en arriere
        /// </summary>
        private bool reverseSlide = false;

        /// <summary>
        /// Temps de transition entre chaque menu
        /// </summary>
        [Tooltip("Temps du slide entre objet")]
        public float transitionDuration = 1f;

        /// <summary>
        /// Drag distance in pixels needed to start the auto slide when the drag is released
        /// </summary>
        [Tooltip("size in pixel for auto slide begin when release drag")]
        public float offsetStartAutoSlide = 400f;

        /// <summary>
        /// Force to set the swipe sensibility (define if going next or back)
        /// </summary>
        [Tooltip("Scroll sensibility force slide (measure in pixel / time)")]
        public float scrollSensibilityAutoSlide = 350f;

        //BEGIN Next FUNCTION /-------------------------------------------------------------------------------/

        public void Next()
        {
            // Next, Previous and Select all fire beforeSliderMove before the position target
            // changes, so listeners see the old index.
            if (!canMove)
                return;

            // iterate +1
            ++_currentIndex;

            // check if max
            if (_currentIndex >= max)
            {
                // Clamps rather than wraps: Next on the last page re-snaps to that page and still
                // raises both callbacks.
                _currentIndex = max - 1;
            }

            if (beforeSliderMove != null)
                beforeSliderMove();

            // reinit timer
            timerSlide = timeBetweenSlide;

            // set position
            SetPositionContainer();
        }

        //END Next FUNCTION /---------------------------------------------------------------------------------/

        //BEGIN Previous FUNCTION /-------------------------------------------------------------------------------/

        public void Previous()
        {
            if (!canMove)
                return;

            // iterate -1
            --_currentIndex;

            // check if min
            if (_currentIndex < 0)
            {
                // Previous on the first page stays at 0 but still restarts the slide toward page
                // 0.
                _currentIndex = 0;
            }

            if (beforeSliderMove != null)
                beforeSliderMove();

            // reinit timer
            timerSlide = timeBetweenSlide;

            // set position
            SetPositionContainer();
        }

        //END Previous FUNCTION /---------------------------------------------------------------------------------/

        //BEGIN Select FUNCTION /-------------------------------------------------------------------------------/

        public void Select(int id)
        {
            if (!canMove)
                return;

            // Out-of-range ids are ignored silently, with no callback.
            if (id < 0 || id >= max)
                return;

            _currentIndex = id;

            if (beforeSliderMove != null)
                beforeSliderMove();

            SetPositionContainer();
        }

        /// <summary>
        /// Bound to nav-dot toggle events. Only a toggle turning on counts, and the page is found
        /// by matching the selected object's name to a child of navDots, so dot names must be
        /// unique.
        /// </summary>
        public void SelectWithToggle(bool value)
        {
            if (!canMove)
                return;

            if (!value)
                return;

            // Set turns the active dot on itself, which raises this handler once; the flag
            // swallows that echo so it does not start a slide.
            if (stopEventOneTime)
            {
                stopEventOneTime = false;
                return;
            }

            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
            {
                string toggleName = EventSystem.current.currentSelectedGameObject.name;
                Transform go = navDots.Find(toggleName);
                if (go != null)
                {
                    int id = go.GetSiblingIndex();
                    Select(id);
                }
            }
        }

        //END Select FUNCTION /---------------------------------------------------------------------------------/

        //BEGIN Set FUNCTION /-------------------------------------------------------------------------------/

        public void Set(int id)
        {
            // Jumps to a page with no animation and no callbacks. id is not range-checked, and
            // navDots.GetChild throws if it has no such child.
            if (!canMove)
                return;

            stopEventOneTime = true;
            _currentIndex = id;

            // Example: width 800 and id 2 give x = -1600.
            endSlotPosX = -prefab.rect.width * id;

            Vector3 currentPos = listContainer.GetComponent<RectTransform>().localPosition;
            listContainer.GetComponent<RectTransform>().localPosition = new Vector3(endSlotPosX, currentPos.y, currentPos.z);

            // set focus on selectable
            if (navDots != null)
            {
                var eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();
                eventSystem.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(eventSystem));
                if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                {
                    navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                }
            }
        }
        //END Set FUNCTION /---------------------------------------------------------------------------------/

        /// <summary>
        /// Position X de depart du slide
        /// </summary>
        private float startSlotPosX;

        /// <summary>
        /// Position X d'arrivee du slide
        /// </summary>
        private float endSlotPosX;

        /// <summary>
        /// Progression du slide
        /// </summary>
        private float startTime;

        private void SetPositionContainer(bool _slideFx = true)
        {
            Vector3 currentPos = listContainer.GetComponent<RectTransform>().localPosition;

            startSlotPosX = currentPos.x;
            endSlotPosX = -prefab.rect.width * currentIndex;

            // The slide starts from a fixed 0.2 of progress rather than 0, so part of the
            // transition is skipped.
            startTime = 0.2f;

            startSlideFx = _slideFx;

            // Without the effect the callback and focus fire at once, but the container is not
            // moved here.
            if (!_slideFx)
            {
                if (sliderClamped != null)
                    sliderClamped();

                // set focus on selectable
                if (navDots != null)
                {
                    var eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();
                    eventSystem.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(eventSystem));
                    if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                    {
                        navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                    }
                }
            }

            // Ping-pong for auto slide: reaching the last page reverses direction, reaching the
            // first resumes forward.
            if (currentIndex == (max - 1))
            {
                reverseSlide = true;
            }
            else if (currentIndex == 0)
            {
                reverseSlide = false;
            }
        }

        public bool isMoving
        {
            get
            {
                return startSlideFx || mIsDrag;
            }
        }

        /// <summary>
        /// Le slide est en cours
        /// </summary>
        private bool startSlideFx = false;

        /// <summary>
        /// Nb secondes timer du slide
        /// </summary>
        private float mTimeDuration = 0f;

        /// <summary>
        /// Detection d'un drag en cours
        /// </summary>
        private bool mIsDrag = false;

        /// <summary>
        /// Position de base d'un click
        /// </summary>
        private Vector3 mStartDragPosition;

        /// <summary>
        /// store last touch
        /// </summary>
        private Vector3 mlastPosition = new Vector3();

        void Update()
        {
            if (mIsDrag)
            {
                mTimeDuration += Time.deltaTime;
            }

            // Lance le slide sur X
            else if (startSlideFx)
            {
                startTime += Time.deltaTime / transitionDuration;
                // Progress is smoothed twice, easing in and out more steeply than one SmoothStep.
                // Once startTime reaches 1 moveX equals endSlotPosX exactly, which the equality
                // test below relies on.
                float moveX = Mathf.SmoothStep(startSlotPosX, endSlotPosX, Mathf.SmoothStep(0f, 1f, startTime));

                Vector3 currentPos = listContainer.GetComponent<RectTransform>().localPosition;
                listContainer.GetComponent<RectTransform>().localPosition = new Vector3(moveX, currentPos.y, currentPos.z);

                // Completion ends the effect, unlocks the menu if it was locked, and moves
                // selection to the active dot so its toggle shows the page.
                if (moveX == endSlotPosX)
                {
                    // callback événement
                    if (sliderClamped != null)
                        sliderClamped();

                    startSlideFx = false;

                    if (lockMenuWhenMove)
                        MenuManager.Instance.UnlockMenu();

                    // set focus on selectable
                    if (navDots != null)
                    {
                        var eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();
                        eventSystem.SetSelectedGameObject(navDots.GetChild(currentIndex).gameObject, new BaseEventData(eventSystem));
                        if (navDots.GetChild(currentIndex).GetComponent<Toggle>() != null)
                        {
                            navDots.GetChild(currentIndex).GetComponent<Toggle>().isOn = true;
                        }
                    }
                }
            }

            else if (autoSlideOn)
            {
                // The auto timer only runs when neither a drag nor a slide is in progress, and
                // every manual Next or Previous restarts it.
                timerSlide -= Time.deltaTime;
                if (timerSlide <= 0f)
                {
                    timerSlide = timeBetweenSlide;
                    if (!reverseSlide)
                    {
                        Next();
                    }
                    else
                    {
                        Previous();
                    }
                }
            }
        }

        #region IBeginDragHandler implementation

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;

            // Positions come from Input.mousePosition in screen pixels, not from eventData.
            mStartDragPosition = Input.mousePosition;
            mlastPosition = mStartDragPosition;
            mIsDrag = true;
            // Drag duration accumulates in Update and is used for swipe speed on release.
            mTimeDuration = 0f;
        }
        #endregion

        #region IDragHandler implementation

        public void OnDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;

            Vector3 currentMousePosition = Input.mousePosition;

            // The container follows the pointer by the delta since the last event, not since drag
            // start.
            float dragX = mlastPosition.x - currentMousePosition.x;
            currentMousePosition = listContainer.GetComponent<RectTransform>().localPosition;
            currentMousePosition.x -= dragX;
            listContainer.GetComponent<RectTransform>().localPosition = currentMousePosition;

            mlastPosition = Input.mousePosition;

            // On force le retour elastique si on a depasse la limite (en echelle elastic)
            float limitMax = prefab.rect.width * (max - 1);
            Vector3 currentPos = listContainer.GetComponent<RectTransform>().localPosition;

            // Only the positive side is clamped: x is capped at width * (max - 1). Dragging past
            // the last page is left unclamped here and snaps back on release.
            if (currentPos.x > limitMax)
            {
                listContainer.GetComponent<RectTransform>().localPosition = new Vector3(limitMax, currentPos.y, currentPos.z);
            }
        }

        #endregion

        #region IEndDragHandler implementation

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!canMove)
                return;

            Vector3 endPosition = Input.mousePosition;
            mIsDrag = false;

            float _diffPos = (mStartDragPosition.x - endPosition.x);
            // Speed is pixels per second over the whole drag. A release in the same frame as the
            // begin leaves mTimeDuration at 0, making the speed infinite, or NaN for zero
            // distance, which fails the test.
            float _speed = Mathf.Abs(_diffPos) / mTimeDuration;

            // On check si la distance est sufisente pour le "snappy" sinon on rebascule a la position d'origine
            if (_speed >= scrollSensibilityAutoSlide || (Mathf.Abs(_diffPos) >= offsetStartAutoSlide))
            {
                if (lockMenuWhenMove)
                    MenuManager.Instance.LockMenu();

                // Moving the pointer left gives a positive difference and goes to the next page.
                if (_diffPos > 0f)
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
                // reset pos
                SetPositionContainer(true);
            }
        }

        #endregion
    }
}
