using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Inspector tooltip plus the value range of a float field.
    /// </summary>
    public class RangedTooltipAttribute : PropertyAttribute
    {
        public readonly string text;
        public readonly float min;
        public readonly float max;

        public RangedTooltipAttribute(string text, float min, float max)
        {
            this.text = text;
            this.min = min;
            this.max = max;
        }
    }
}
