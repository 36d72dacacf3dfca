/*
 * Looks up sprites by name in an inspector-assigned array, returning the first non-null match, or
 * null when the array is unset or no name matches.
 */
using UnityEngine.UI;
using UnityEngine;

namespace BraneBex
{
    public class SpriteRefManager : Singleton<SpriteRefManager>
    {
        public Sprite[] spriteRef;

        public override void Awake()
        {
            base.Awake();

        }

        public Sprite GetSprite(string name)
        {
            if(spriteRef == null)
            {
                return null;
            }

            foreach(Sprite s in spriteRef)
            {
                if(s != null && s.name == name)
                {
                    return s;
                }
            }

            return null;
        }
    }

}
