/*
 * Generic two-button confirmation popup shared by many screens. Callers set its title, body and
 * button labels, then wire the left, right and close buttons. The Set methods replace a button's
 * listeners; the Add methods append to them, so Set followed by Add runs both actions in that
 * order. Leave resets the close callback, interactability and close-button visibility, so the next
 * caller starts from the default state. BackTrigger routes the back action through the close
 * button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupGeneral : Popup
    {
        public TMP_Text title;
        public TMP_Text content;
        public Button buttonRight;
        public Text textButtonRight;
        public Button buttonLeft;
        public Text textButtonLeft;
        public Button closeButton;

        public override void Awake()
        {
            // nameID is assigned before base.Awake runs.
            nameID = MenuManager.POPUP_GENERAL;

            base.Awake();

            // By default the close button just hides this popup.
            SetCallbackClose(Close);
        }

        public override void Leave()
        {
            base.Leave();

            // Callers may have replaced the close action or disabled buttons; all of that is
            // restored when the popup leaves.
            SetCallbackClose(Close);

            buttonLeft.interactable = true;
            buttonRight.interactable = true;
            closeButton.interactable = true;

            closeButton.gameObject.SetActive(true);
        }

        public void SetCallbackLeft(Callback cbk)
        {
            buttonLeft.onClick.RemoveAllListeners();
            // The callback is wrapped in a delegate because onClick takes a parameterless
            // UnityAction.
            buttonLeft.onClick.AddListener(delegate { cbk(); });
        }

        public void AddCallbackLeft(Callback cbk)
        {
            buttonLeft.onClick.AddListener(delegate { cbk(); });
        }

        public void SetCallbackRight(Callback cbk)
        {
            buttonRight.onClick.RemoveAllListeners();
            buttonRight.onClick.AddListener(delegate { cbk(); });
        }

        public void AddCallbackRight(Callback cbk)
        {
            buttonRight.onClick.AddListener(delegate { cbk(); });
        }

        /// <summary>
        /// These overloads capture value when the listener is added, so the callback always
        /// receives that same bool.
        /// </summary>
        public void SetCallbackLeft(Callback_OperationDone cbk, bool value)
        {
            buttonLeft.onClick.RemoveAllListeners();
            buttonLeft.onClick.AddListener(delegate { cbk(value); });
        }

        public void AddCallbackLeft(Callback_OperationDone cbk, bool value)
        {
            buttonLeft.onClick.AddListener(delegate { cbk(value); });
        }

        public void SetCallbackRight(Callback_OperationDone cbk, bool value)
        {
            buttonRight.onClick.RemoveAllListeners();
            buttonRight.onClick.AddListener(delegate { cbk(value); });
        }

        public void AddCallbackRight(Callback_OperationDone cbk, bool value)
        {
            buttonRight.onClick.AddListener(delegate { cbk(value); });
        }

        public void SetCallbackClose(Callback cbk)
        {
            // BackTrigger invokes the close button's onClick, so registering BackTrigger there
            // would make each call invoke itself again without end.
            if (cbk == BackTrigger)
            {
                Utility.LogError("You cannot set BackTrigger as close button callback");
                return;
            }

            // With no close button this does nothing.
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(delegate { cbk(); });
            }
        }

        public void AddCallbackClose(Callback cbk)
        {
            if (cbk == BackTrigger)
            {
                Utility.LogError("You cannot set BackTrigger as close button callback");
                return;
            }
            closeButton.onClick.AddListener(delegate { cbk(); });
        }

        public void AddCallbackClose(Callback_OperationDone cbk, bool value)
        {
            closeButton.onClick.AddListener(delegate { cbk(value); });
        }

        /// <summary>
        /// Left is the affirmative button and right the negative one, with "YES" and "NO" as the
        /// default labels.
        /// </summary>
        public void SetInfos(string title, string content, string leftButton = "YES", string rightButton = "NO")
        {
            this.title.text = title;
            this.content.text = content;
            textButtonRight.text = rightButton;
            textButtonLeft.text = leftButton;
        }

        public void Close()
        {
            Singleton<MenuManager>.Instance.HidePopup(this);
        }

        public override void BackTrigger()
        {
            // The back action is ignored while the popup is not ready or is locked.
            if (!isReady || isLocked())
                return;

            // Back acts exactly like pressing the close button, and only when that button is
            // visible and enabled.
            if (closeButton.gameObject.activeSelf && closeButton.interactable)
                closeButton.onClick.Invoke();
        }
    }
}
