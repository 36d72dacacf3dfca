/*
 * Model holding a list of weapon scroll-list entries.
 */
using System.Collections.Generic;

namespace BraneBex.QuestDrop
{
    public class LootWeaponDropModel : BaseModel
    {
        public List<WeaponScrollRectAdapter.sWeaponDatas> datas;
    }
}
