using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Base of every panel MenuManager shows: pages, popups, header and footer. A menu registers
    /// itself with MenuManager under nameID. MenuManager drives the transitions: it calls Enter,
    /// sets IsOpen, waits for the animator to reach "OPEN_n" or "CLOSED_n" (n = the
    /// TransitionIndex parameter), then calls Leave. The animation events Unity would fire from
    /// those clips (AnimationOpenStarted/Ended, AnimationClosedStarted/Ended) are fired here when
    /// IsOpen changes, so a transition completes within a frame.
    /// </summary>
    public class Menu : MonoBehaviour
    {
        /// <summary>
        /// The Inspector's default; Awake replaces it with the class name unless a subclass set
        /// its own id first.
        /// </summary>
        public string nameID = "MENU_DEFAULT";
        public Animator animator;
        public Canvas _canvas;
        /// <summary>
        /// Kept active while hidden (RegisterMenu and the transitions honour it).
        /// </summary>
        public bool AlwaysActive;
        /// <summary>
        /// The menu BackTrigger returns to; MenuManager.ShowMenu sets it.
        /// </summary>
        public string lastMenu = string.Empty;
        /// <summary>
        /// Whether the end of the open animation hides MenuManager's loading sprite.
        /// </summary>
        public bool showHideLoading = true;

        /// <summary>
        /// False from Enter until the open animation ends, and again once closing starts. Button
        /// handlers ignore input while it is false.
        /// </summary>
        public bool isReady { get; set; }

        /// <summary>
        /// MenuManager waits for this before opening the menu, and sets it once the menu is
        /// closed.
        /// </summary>
        public bool IsClosed { get; set; } = true;

        private bool isOpen;
        private bool locked;

        private const string k_TransitionIndex = "TransitionIndex";

        /// <summary>
        /// Stands for the animator's open flag: setting it plays the "OPEN_n" or "CLOSED_n" state
        /// and fires the matching animation events.
        /// </summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (value == isOpen)
                {
                    return;
                }

                isOpen = value;

                if (value)
                {
                    animator.Play("OPEN_" + animator.GetInteger(k_TransitionIndex));

                    // Enter and Focus run before the open events, as they would with a clip.
                    if (gameObject.activeInHierarchy)
                    {
                        StartCoroutine(OpenAnimationEvents());
                    }
                    else
                    {
                        AnimationOpenStarted();
                        AnimationOpenEnded();
                    }
                }
                else
                {
                    animator.Play("CLOSED_" + animator.GetInteger(k_TransitionIndex));
                    AnimationClosedStarted();
                    AnimationClosedEnded();
                }
            }
        }

        private IEnumerator OpenAnimationEvents()
        {
            yield return null;

            // A close that came meanwhile cancels the open.
            if (isOpen)
            {
                AnimationOpenStarted();
                AnimationOpenEnded();
            }
        }

        public virtual void Awake()
        {
            if (string.IsNullOrEmpty(nameID) || nameID == "MENU_DEFAULT")
            {
                nameID = GetType().Name;
            }

            if (animator == null)
            {
                animator = GetComponent<Animator>();

                if (animator == null)
                {
                    animator = gameObject.AddComponent<Animator>();
                }
            }

            if (_canvas == null)
            {
                _canvas = GetComponent<Canvas>();

                if (_canvas == null)
                {
                    _canvas = gameObject.AddComponent<Canvas>();
                }
            }
        }

        /// <summary>
        /// Registration waits for Start so that every object of the scene, MenuManager included,
        /// is awake; RegisterMenu then leaves the menu active only if AlwaysActive.
        /// </summary>
        public virtual void Start()
        {
            Singleton<MenuManager>.Instance.RegisterMenu(this);
        }

        public virtual void Update()
        {
        }

        public virtual void Enter()
        {
            isReady = false;
        }

        public virtual void Leave()
        {
            isReady = false;
        }

        /// <summary>
        /// Back key or back button. A plain menu (header, footer) has nowhere to go.
        /// </summary>
        public virtual void BackTrigger()
        {
        }

        public virtual void UpdateContent()
        {
        }

        /// <summary>
        /// Called with false when a popup covers the menu and true when it is on top again.
        /// Input is gated by Lock and isReady, so the base has nothing to do.
        /// </summary>
        public virtual void Focus(bool _focus)
        {
        }

        public void Lock()
        {
            locked = true;
        }

        public virtual void Unlock()
        {
            locked = false;
        }

        public bool isLocked()
        {
            return locked;
        }

        public virtual void AnimationOpenStarted()
        {
        }

        public virtual void AnimationOpenEnded()
        {
            isReady = true;

            if (showHideLoading)
            {
                Singleton<MenuManager>.Instance.HideLoadingSprite();
            }
        }

        public virtual void AnimationClosedStarted()
        {
            isReady = false;
        }

        public virtual void AnimationClosedEnded()
        {
        }

        /// <summary>
        /// Makes every button of the menu usable again. forceActive is part of the signature the
        /// callers use; all buttons are set either way.
        /// </summary>
        public virtual void ActiveButtons(bool forceActive = false)
        {
            SetButtonsInteractable(true);
        }

        public virtual void InactiveButtons(bool forceActive = false)
        {
            SetButtonsInteractable(false);
        }

        private void SetButtonsInteractable(bool interactable)
        {
            foreach (Button button in GetComponentsInChildren<Button>())
            {
                button.interactable = interactable;
            }
        }
    }
}
