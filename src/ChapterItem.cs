using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// UI Component to signal scrollRect, for a list of chapterItem.
    /// </summary>
    public class ChapterItem : MonoBehaviour {
        #region ATTRIBUTES
        #region PUBLIC
        /// <summary>
        /// Header of the chapterItem.
        /// </summary>
        ChapterHeaderItem _header;
        /// <summary>
        /// questItems in the chapterItem.
        /// </summary>
        public QuestItem[] questItem;
        /// <summary>
        /// Event for run events transition.
        /// </summary>
        UIAccordionElement _uiAccordionElement;
        #endregion
        #region PRIVATE

        #endregion
        #endregion

        #region METHODS
        #region PUBLIC 
        /// <summary>
        /// Header row of this chapter; set from outside.
        /// </summary>
        public ChapterHeaderItem header
        {
            get
            {
                return _header;
            }
            set
            {
                _header = value;
            }
        }

        /// <summary>
        /// Number of chapter.
        /// </summary>
        public int iChapter
        {
            // Index into QuestManager.Instance.mUserQuests; it must be set before a transition
            // starts.
            get;
            set;
        }

        public UIAccordionElement uiAccordionElement
        {
            get
            {
                return _uiAccordionElement;
            }
        }
        #endregion
        #region PRIVATE
        /// <summary>
        /// Called at creation of instance before game start.
        /// </summary>
        public void Awake()
        {
            // Requires a UIAccordionElement on the same object; the callbacks are hooked up in
            // Awake so they exist before any transition.
            _uiAccordionElement = GetComponent<UIAccordionElement>();
            _uiAccordionElement.finishedCallback = OnFinishedTransition;
            _uiAccordionElement.startCallback = OnStartTransition;
        }

        /// <summary>
        /// Called when game start.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Event method call to notify user about new quest added.
        /// </summary>
        public void OnFinishedTransition()
        {
            // After a chapter closes, every action button is hidden so none stays clickable in the
            // folded area.
            if (!_uiAccordionElement.isOn)
            {
                // questItem must not be longer than the quests of chapter iChapter, or indexing
                // quests[i] fails.
                for (int i = 0; i < questItem.Length; i++)
                {
                    questItem[i].action.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Event method call to notify user about new quest added.
        /// </summary>
        public void OnStartTransition()
        {
            // Both branches apply the same rule: a quest's action shows only when it is the first
            // one or the one before it is completed.
            if (!_uiAccordionElement.isOn)
            {
                for (int i = 0; i < questItem.Length; i++)
                {
                    /// <summary>
                    /// Notify user about new quest added.
                    /// </summary>
                    if (!QuestManager.Instance.mUserQuests[iChapter].quests[i].isCompleted)
                    {
                        // The notification is only ever switched on here, never off, so a
                        // completed quest keeps a badge set earlier.
                        questItem[i].notification.SetActive(true);
                    }
                    // Quests unlock in order; the first is always available.
                    if (i > 0)
                    {
                        if (QuestManager.Instance.mUserQuests[iChapter].quests[i - 1].isCompleted)
                        {
                            questItem[i].action.gameObject.SetActive(true);
                        } else
                        {
                            questItem[i].action.gameObject.SetActive(false);
                        }
                    } else
                    {
                        questItem[i].action.gameObject.SetActive(true);
                    }
                }
            } else
            {
                for (int i = 0; i < questItem.Length; i++)
                {
                    /// <summary>
                    /// Notify user about new quest added.
                    /// </summary>
                    if (!QuestManager.Instance.mUserQuests[iChapter].quests[i].isCompleted)
                    {
                        questItem[i].notification.SetActive(true);
                    }
                    if (i > 0)
                    {
                        if (QuestManager.Instance.mUserQuests[iChapter].quests[i - 1].isCompleted)
                        {
                            questItem[i].action.gameObject.SetActive(true);
                        }
                        else
                        {
                            questItem[i].action.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        questItem[i].action.gameObject.SetActive(true);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
