/*
 * Model holding a list of weapon scroll-list entries alongside a list of integers.
 */
using System.Collections.Generic;

namespace BraneBex.QuestDrop
{
    public class LootWeaponQuestModel : BaseModel
    {
        public List<WeaponScrollRectAdapter.sWeaponDatas> datas;
        public List<int> oneMore;
    }
}
