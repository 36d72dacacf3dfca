/*
 * Model carrying a callback that takes a GameObject and an integer.
 */
using UnityEngine;
using System;

namespace BraneBex.QuestDrop
{
    public class LootCurrenciesModel : BaseModel
    {
        public Action<GameObject, int> action;
    }
}
