/*
 * Model holding a list of character scroll-list entries.
 */
using System.Collections.Generic;

namespace BraneBex.QuestDrop
{
	public class LootMercDropModel : BaseModel
	{
        public List<CharacterScrollRectAdapter.sCharacterDatas> datas;
	}
}
