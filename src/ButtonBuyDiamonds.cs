/*
 * A shop button that passes its sku to the BuyDiamonds menu's Buy method and then hides its
 * optional count container.
 */
using UnityEngine;
using UnityEngine.UI;
using BraneBex;


namespace BraneBex
{
  public class ButtonBuyDiamonds : MonoBehaviour
  {
    public string sku = string.Empty;
    public Text nbDiamondsOnIcon;
    public Text price;
    public TMPro.TMP_Text nbBought;
    public TMPro.TMP_Text nbMax;
    public GameObject nbContainer;

    #region Button Callbacks

    public void Buy()
    {
      BuyDiamonds script = (BuyDiamonds)MenuManager.Instance.GetMenu(typeof(BuyDiamonds).Name);
      script.Buy(sku);
      // nbContainer is optional and is checked for null.
      if (nbContainer != null)
      {
        nbContainer.SetActive(false);
      }
    }

    #endregion

  }
}
