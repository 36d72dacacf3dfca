using System;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of up to five weapons dropped by a quest drop event; their buttonState 9 makes a press
    /// show the weapon popup of the auto quest result page.
    /// </summary>
    public class LootWeaponDropVH : BaseVH
    {
        public ButtonWeaponList[] icons;

        public override void CollectViews()
        {
            base.CollectViews();
            icons = Views<ButtonWeaponList>(5);
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(LootWeaponDropModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            ShowWeapons(icons, ((LootWeaponDropModel)model).datas);
        }
    }
}
