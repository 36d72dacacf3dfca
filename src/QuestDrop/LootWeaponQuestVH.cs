using System;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of up to five weapons looted in the quest, each with its one-more bonus, e.g. "+3".
    /// </summary>
    public class LootWeaponQuestVH : BaseVH
    {
        public ButtonWeaponList[] icons;

        public override void CollectViews()
        {
            base.CollectViews();
            icons = Views<ButtonWeaponList>(5);
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(LootWeaponQuestModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            LootWeaponQuestModel loots = (LootWeaponQuestModel)model;
            ShowWeapons(icons, loots.datas);
            // Bounded by both lists, so weapons beyond the five icons get no bonus text.
            for (int i = 0; i < icons.Length && i < loots.datas.Count; i++)
            {
                // A oneMore list shorter than datas gives 0, which hides the text; it is still
                // set, to "+0".
                int oneMore = i < loots.oneMore.Count ? loots.oneMore[i] : 0;
                icons[i].oneMoreFeatureText.gameObject.SetActive(oneMore > 0);
                icons[i].oneMoreFeatureText.text = "+" + oneMore;
            }
        }
    }
}
