/*
 * Opens and closes a result popup by setting an "IsOpen" bool and firing an "Off" trigger on the
 * Animator cached in Awake; Init, Update and OnQuit are empty virtual hooks.
 */
using UnityEngine;

namespace BraneBex
{
    public class PopupFightResultControl : MonoBehaviour
    {
        private Animator _animator;

        public Animator animator
        {
            get { return _animator; }
        }
        public void Awake()
        {
            // Awake must run before any state method, and the GameObject needs an Animator
            // component.
            _animator = GetComponent<Animator>();
        }

        public virtual void Init()
        {

        }

        public virtual void Update()
        {

        }


        public void PauseLoopEnded()
        {
            _animator.SetBool("IsOpen", true);
        }
        public virtual void OnClosingEnded()
        {
            _animator.SetTrigger("Off");
            _animator.SetBool("IsOpen", false);
        }
        /// <summary>
        /// Unlike ConfirmQuit, only clears "IsOpen" and fires no "Off" trigger.
        /// </summary>
        public virtual void Quit()
        {
            _animator.SetBool("IsOpen", false);
        }
        public virtual void ConfirmQuit()
        {
            _animator.SetTrigger("Off");
            _animator.SetBool("IsOpen", false);
        }
        public virtual void OnQuit()
        {

        }
    }
}
