/*
 * Header of one chapter in an accordion list. A tap toggles the accordion element on its container
 * ChapterItem, and a long press opens ChapterDescription for this chapter. Both are ignored until
 * the tutorial reaches Captain_character. After a toggle, the bonus slot is shown only while
 * collapsed, and only when the first daily rush names specific quests rather than "all".
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using TMPro;

namespace BraneBex
{
public class ChapterHeaderItem : MonoBehaviour
{
    /// <summary>
    /// Used without a null check in the press handlers, so it must be assigned before any press.
    /// </summary>
    public ChapterItem container
    {
        get { return _container; }
        set { _container = value; }
    }

    public int chapterId
	{
		get { return _chapterId; }
		set { _chapterId = value; }
	}

    #region Private Members

    private ChapterItem _container;
    public TMP_Text chapterTitle;
    public Image icon;
	public GameObject slotBonus;
	private int _chapterId;

    #endregion

    #region Methods

    public void Awake()
    {
    }

    /// <summary>
    /// OnStartTransition runs even when the element is not interactable; the state flip itself is
    /// deferred to SwitchState.
    /// </summary>
    public void OnPressed()
    {
        if ((int)TutorialManager.GetStep() < (int)TutorialManager.eTUTO_STEP.Captain_character) return;

		// Order is important to avoid problem with size of layout
		_container.OnStartTransition();
				
		UIAccordionElement elt = _container.GetComponent<UIAccordionElement>();
		if(elt.interactable)
			StartCoroutine(SwitchState());
	}

	private IEnumerator SwitchState()
	{
        // Order is important to avoid problem with size of layout
		yield return new WaitForEndOfFrame();

		UIAccordionElement accordeonElt = _container.GetComponent<UIAccordionElement>();
		// The flip happens at the end of the frame, after OnStartTransition has been applied.
		accordeonElt.isOn = !accordeonElt.isOn;

		EventManager.DailyRush dailyRush = null;
		if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count != 0)
		{
			dailyRush = Singleton<EventManager>.Instance.mDailyRush[0];
		}

		if (dailyRush != null && dailyRush.quest_id[0] != "all")
		{
			this.slotBonus.SetActive(!accordeonElt.isOn);
		}
    }

    public void OnLongPressed()
    {
        if ((int)TutorialManager.GetStep() < (int)TutorialManager.eTUTO_STEP.Captain_character) return;

        // The static ID must be set before ShowMenu so that ChapterDescription.Enter reads this
        // chapter.
        ChapterDescription.ID = chapterId;
        Singleton<MenuManager>.Instance.ShowMenu(typeof(ChapterDescription).Name);
    }

    #endregion
}
}
