/*
 * Holds a parameterless callback and a visibility flag that starts true.
 */
using System;

namespace BraneBex.QuestDrop {
    public class RaidBossModel : BaseModel
    {
        public Action callback;
        public bool isVisible = true;
        public RaidBossModel()
        {
        }
    }
}
