using System;
using UnityEngine.UI;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of the auto quest result showing the won runs over the played runs, e.g. "3/5".
    /// </summary>
    public class VictoriesVH : BaseVH
    {
        public Text victories;

        public override void CollectViews()
        {
            base.CollectViews();
            victories = View<Text>("VICTORIES");
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(VictoriesModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            QuestManager.ActualQuest quest = Singleton<QuestManager>.Instance.mActualQuest;
            victories.text = quest.nbQuestWin + "/" + quest.nbQuest;
        }
    }
}
