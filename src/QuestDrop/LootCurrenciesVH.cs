using System;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of currency rewards: the model's action fills the row's reward icons.
    /// </summary>
    public class LootCurrenciesVH : BaseVH
    {
        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(LootCurrenciesModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            LootCurrenciesModel loots = (LootCurrenciesModel)model;
            if (loots.action != null)
            {
                loots.action(root.gameObject, root.childCount);
            }
        }
    }
}
