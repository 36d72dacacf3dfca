/*
 * Popup for choosing how many red or green stars to spend on raising a pack level, chosen by type.
 * UpdateContent resets the count and shows the stars owned. Add and Remove step the count within
 * limits, and Use sends it to the server batch "increasePackLevel", then reloads user data and
 * shows the outcome in the general popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CotcSdk;
using I2.Loc;

namespace BraneBex
{
    public class PopupUseStars : MonoBehaviour
    {
        public Text quantityText;
        /// <summary>
        /// The number of stars chosen, reset to 0 by UpdateContent and sent by Use.
        /// </summary>
        private int quantity = 0;
        public Image starSprite;
		public Text quantityOwned;

		private string _type = string.Empty;
		public string type
		{
			set
			{
				_type = value;
			}
			get
			{
				return _type;
			}
		}

		public void UpdateContent()
		{
			int maxLevel = 1;
			// Any type other than "red_star" is handled as green stars.
			if(_type == "red_star")
			{
				maxLevel = Singleton<PersistentDatasManager>.Instance.mUserProperties["hero_pack_level"];
				starSprite.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_RED_STAR");
				quantityOwned.text = ""+Singleton<PersistentDatasManager>.Instance.mUserConfig.red_star;
			}
			else
			{
				maxLevel = Singleton<PersistentDatasManager>.Instance.mUserProperties["recruit_pack_level"];
				starSprite.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_GREEN_STAR");
				quantityOwned.text = ""+Singleton<PersistentDatasManager>.Instance.mUserConfig.green_star;
			}
			quantity = 0;
			quantityText.text = "0";
		}

		public void Add()
        {
			int maxLevel = 1;
			int maxStars = 0;
			if(_type == "red_star")
			{
				maxLevel = Singleton<PersistentDatasManager>.Instance.mUserProperties["hero_pack_level"];
				maxStars = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_star;
			}
			else
			{
				maxLevel = Singleton<PersistentDatasManager>.Instance.mUserProperties["recruit_pack_level"];
				maxStars = Singleton<PersistentDatasManager>.Instance.mUserConfig.green_star;
			}
            // Raises the count only while count + 1 + pack level stays below 4. At level 1 the
            // count goes 0, 1, 2 and stops; at level 3 it stays 0.
            if(quantity + 1 + maxLevel < 4)
                quantity++;
			// Then clamped to the stars owned; for example, level 1 with one owned star caps the
			// count at 1.
			if(quantity > maxStars)
				quantity = maxStars;
            quantityText.text = ""+quantity;
        }

        public void Remove()
        {
            quantity--;
            if (quantity < 0)
                quantity = 0;
            quantityText.text = ""+quantity;
        }

        public void Cancel()
        {
            gameObject.SetActive(false);
        }
        public void Use()
        {
			// Nothing is sent when the count is 0.
			if(quantity == 0)
				return;
			CotcSdk.Bundle b = CotcSdk.Bundle.CreateObject();
			b["type"] = _type;
			b["quantity"] = quantity;
			b["token"] = Singleton<AntiCheatManager>.Instance.token;
			// On failure, the error is logged and recorded to Crashlytics with the environment
			// name, and the Support popup is shown once a connection is back.
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("increasePackLevel", b).Catch((ex) => {
				CotcSdk.CotcException cotcEx = (CotcSdk.CotcException)ex;
				Utility.LogError("Failed : " + cotcEx.ErrorCode + " (" + cotcEx.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Increase Pack Level", ""+cotcEx.ErrorCode+" "+cotcEx.Message, cotcEx.StackTrace);				
			}).Done(result =>
			{
				// Any other response code counts as failure and shows the failure message.
				if((int)result["code"] == 200)
				{
					gameObject.SetActive(false);
					// Both reloads are queued and the queue is started with the menu refresh
					// callback.
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserProperties);
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
					Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);

					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					Singleton<MenuManager>.Instance.ShowPopup(popupScript);
					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success");
					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
					popupScript.SetCallbackLeft(() =>
					{
						Singleton<MenuManager>.Instance.HidePopup(popupScript);
					});
				}
				else
				{
					// On failure only the user config is reloaded, so the owned star count shown
					// is refreshed from the server.
					Singleton<PersistentDatasManager>.Instance.loadUserConfig(Singleton<MenuManager>.Instance.UpdateContentCbk);
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					Singleton<MenuManager>.Instance.ShowPopup(popupScript);
					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Failed");
					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
					popupScript.SetCallbackLeft(() =>
					{
						Singleton<MenuManager>.Instance.HidePopup(popupScript);
					});
				}
			});
        }
    }
}
