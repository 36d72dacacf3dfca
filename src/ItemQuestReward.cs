/*
 * Shows one reward's icon and quantity, with quantities of 1000 and above shortened to thousands.
 * A key missing from iconSpriteMapping leaves the item unchanged and is reported to Crashlytics,
 * tagged with the selected Cotc environment name.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
public class ItemQuestReward : MonoBehaviour
{
    public TMPro.TMP_Text quantityText;
    public Image icon;

    public void UpdateContent(string what, long quantity)
    {
        if (Utility.iconSpriteMapping.ContainsKey(what))
        {
            icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[what]);

            if(quantity > 999)
            {
                // Examples: 1500 shows "x 1.5k" and 1000 shows "x 1k"; 999 stays "x 999". The
                // decimal separator follows the current culture.
                quantityText.text = "x " + (quantity / 1000d).ToString("0.##", Utility.GetCurrentCultureInfo())  + "k";
            }
            else
            {
                quantityText.text = "x " + quantity;
            }            
        }
        else
        {
            Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " ItemQuestReward", "Try Display " + what, string.Empty);
        }
    }
}
}
