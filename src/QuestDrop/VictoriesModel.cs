/*
 * Model adding nothing to the base title, visual size and cached type.
 */
using UnityEngine;

namespace BraneBex.QuestDrop
{
    public class VictoriesModel : BaseModel
    {
    }
}
