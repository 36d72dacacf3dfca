using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
public class TowerGatesItemReward : MonoBehaviour
{
    public TMPro.TMP_Text quantityText;
    public Image icon;
    /// <summary>
    /// Shows the drop rate of a mercenary or weapon reward.
    /// </summary>
    public TMPro.TMP_Text dropRateText;

    /// <summary>
    /// Quantities over 999 use k with up to two decimals in the current culture, e.g. 1500 shows "x
    /// 1.5k".
    /// </summary>
    public void UpdateContent(string what, long quantity)
    {
        if (Utility.iconSpriteMapping.ContainsKey(what))
        {
            icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[what]);
            quantityText.enabled = true;
            dropRateText.enabled = false;

            if(quantity > 999)
            {
                quantityText.text = "x " + (quantity / 1000d).ToString("0.##", Utility.GetCurrentCultureInfo())  + "k";
            }
            else
            {
                quantityText.text = "x " + quantity;
            }
        }
        else
        {
            Utility.LogError("TowerGatesItemReward Try Display " + what);
        }
    }

    /// <summary>
    /// dropRate is a fraction, e.g. 0.125 shows "12.5%".
    /// </summary>
    public void UpdateContent(Sprite sprite, float dropRate)
    {
        icon.sprite = sprite;
        dropRateText.enabled = true;
        dropRateText.text = (dropRate * 100f).ToString("G3", Utility.GetCurrentCultureInfo()) + "%";
    }
}
}
