/*
 * Switches a UI Text's color between NormalColor and HoverColor as the pointer enters and leaves
 * it. Awake caches the Text that RequireComponent guarantees, and both pointer handlers rely on
 * that. The text keeps its own initial color until the first pointer exit sets NormalColor.
 */
namespace BraneBex
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    
    [RequireComponent(typeof(Text))]
    public class TextButtonTransition : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IEventSystemHandler
    {
        private Text _text;
        public Color NormalColor = Color.white;
        public Color HoverColor = Color.black;

        public TextButtonTransition()
        {
        }

        public void Awake()
        {
            this._text = base.GetComponent<Text>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            this._text.color = this.HoverColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            this._text.color = this.NormalColor;
        }
    }
}
