using System;
using UnityEngine;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of the achievements reached: the model's action fills the row's lines, under the title
    /// held by its first child.
    /// </summary>
    public class MissionsVH : BaseVH
    {
        public GameObject title;

        public override void CollectViews()
        {
            base.CollectViews();
            title = root.childCount > 0 ? root.GetChild(0).gameObject : View<Transform>("TITLE").gameObject;
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(MissionsModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            MissionsModel missions = (MissionsModel)model;
            if (missions.action != null)
            {
                missions.action(root.gameObject, title);
            }
        }
    }
}
