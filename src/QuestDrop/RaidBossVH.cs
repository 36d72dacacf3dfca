using System;
using UnityEngine.UI;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row of the raid boss found during the quest: hidden until the model is made visible, its
    /// button runs the model's callback.
    /// </summary>
    public class RaidBossVH : BaseVH
    {
        public Button button;
        private RaidBossModel current;

        public override void CollectViews()
        {
            base.CollectViews();
            button = root.GetComponentInChildren<Button>(true);
            if (button == null)
            {
                button = View<Button>("BUTTON");
            }
            // Reads the row's current model when pressed, since rows are updated in place.
            button.onClick.AddListener(() =>
            {
                if (current != null && current.callback != null)
                    current.callback();
            });
        }

        public override bool CanPresentModelType(Type modelType)
        {
            return modelType == typeof(RaidBossModel);
        }

        public override void UpdateViews(BaseModel model)
        {
            current = (RaidBossModel)model;
            root.gameObject.SetActive(current.isVisible);
        }
    }
}
