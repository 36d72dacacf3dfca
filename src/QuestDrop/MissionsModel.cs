/*
 * Model carrying a callback that takes two GameObjects.
 */
using UnityEngine;
using System;

namespace BraneBex.QuestDrop
{
    public class MissionsModel : BaseModel
    {
        public Action<GameObject, GameObject> action;
    }
}
