using System;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of up to five dropped characters; pressing one shows its details popup on the auto quest
    /// result page.
    /// </summary>
    public class LootMercDropVH : BaseVH
    {
        public ButtonCharacterList[] icons;

        public override void CollectViews()
        {
            base.CollectViews();
            icons = Views<ButtonCharacterList>(5);
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(LootMercDropModel);
        }

        /// <summary>
        /// Icons past the row's data are hidden, which pads a short last row.
        /// </summary>
        public override void UpdateViews(BaseModel model)
        {
            LootMercDropModel drops = (LootMercDropModel)model;
            for (int i = 0; i < icons.Length; i++)
            {
                if (i < drops.datas.Count)
                {
                    CharacterManager.Character character = drops.datas[i].globalCharacter;
                    icons[i].globalCharacter = character;
                    // State 13 runs onPressedCallback, set after UpdateInfos since an empty
                    // character clears it.
                    icons[i].UpdateInfos(character, false, false, true, true, false, 13);
                    icons[i].onPressedCallback = () =>
                    {
                        AutoQuestResultPageDrop page = (AutoQuestResultPageDrop)Singleton<MenuManager>.Instance.GetMenu(typeof(AutoQuestResultPageDrop).Name);
                        if (page != null && character != null)
                            page.ShowPopupCharacter(character);
                    };
                    icons[i].makeItActive = drops.datas[i].makeItActive;
                    icons[i].canPress = true;
                    icons[i].gameObject.SetActive(true);
                }
                else
                {
                    icons[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
