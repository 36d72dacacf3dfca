/*
 * Two-step account recovery popup: first a shortcode slot, then a password slot. Enter resets to
 * the shortcode step with both submit buttons disabled. A successful CotCManager shortcode login
 * switches to the password step, and a failure calls WaitForConnection. The password button is
 * enabled only when the confirmation matches. A successful ChangePassword hides the popup and
 * shows StartMenu, and Leave clears every field.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    public class PopupRecover : Popup
    {
        public TMP_InputField shortcode;
        public Button buttonShortcode;
        public TMP_InputField password;
        public TMP_InputField confirmPassword;
        public Button buttonPassword;
        public GameObject slotShortcode;
        public GameObject slotPasswords;
        public GameObject textWarningPasswordNotMatch;
        public new static string scene = "Popup_RECOVER";

        public override void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        /// <summary>
        /// Clears all inputs so a reopened popup starts empty.
        /// </summary>
        public override void Leave()
        {
            base.Leave();
            shortcode.text = string.Empty;
            password.text = string.Empty;
            confirmPassword.text = string.Empty;
        }

        public override void Enter()
        {
            base.Enter();
            slotShortcode.SetActive(true);
            slotPasswords.SetActive(false);
            textWarningPasswordNotMatch.SetActive(false);
            buttonPassword.interactable = false;
            buttonShortcode.interactable = false;
        }

        public void LoginWithShortcode()
        {
            Singleton<CotCManager>.Instance.LoginWithShorcode(shortcode.text, LoginWithShortcodeCbk);
        }

        /// <summary>
        /// Called back by CotCManager after the shortcode login. Only a successful login reveals
        /// the password fields.
        /// </summary>
        void LoginWithShortcodeCbk(bool isSuccess)
        {
            if (isSuccess)
            {
                slotShortcode.SetActive(false);
                slotPasswords.SetActive(true);
            }
            else
            {
                Singleton<GameManager>.Instance.WaitForConnection();
            }
        }

        /// <summary>
        /// The shortcode button is enabled only while the field holds at least one character.
        /// </summary>
        public void EditingShortcode(string text)
        {
            if (text.Length > 0)
            {
                buttonShortcode.interactable = true;
            }
            else
            {
                buttonShortcode.interactable = false;
            }
        }

        /// <summary>
        /// Runs only on edits of the confirmation field. Editing the password field afterwards
        /// doesn't update the button, so ModifyPassword compares the two fields again before
        /// sending.
        /// </summary>
        public void EditingConfirmPassword(string text)
        {
            if (text.Length > 0)
            {
                if (password.text == confirmPassword.text)
                {
                    buttonPassword.interactable = true;
                    textWarningPasswordNotMatch.SetActive(false);
                }
                else
                {
                    buttonPassword.interactable = false;
                    textWarningPasswordNotMatch.SetActive(true);
                }
            }
            else
            {
                buttonPassword.interactable = false;
            }
        }

        public void ModifyPassword()
        {
            if (password.text == confirmPassword.text)
            {
                Singleton<CotCManager>.Instance.ChangePassword(password.text, ModifyPasswordCbk);
            }
            else
            {
                textWarningPasswordNotMatch.SetActive(true);
            }
        }

        /// <summary>
        /// On success the popup closes and StartMenu is shown. On failure the popup stays and
        /// WaitForConnection is called.
        /// </summary>
        void ModifyPasswordCbk(bool isSucess)
        {
            if (isSucess)
            {
                Singleton<MenuManager>.Instance.HidePopup(this);
                Singleton<MenuManager>.Instance.ShowMenu(typeof(StartMenu).Name);
            }
            else
            {
                Singleton<GameManager>.Instance.WaitForConnection();
            }
        }

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
