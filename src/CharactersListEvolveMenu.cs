/*
 * Evolution variant of the character list. It sets menuState to 4, which makes the base CreateList
 * disable characters with no next evolution, and it shows a contextual tutorial on the first
 * entry.
 */
using UnityEngine;

namespace BraneBex
{
    public class CharactersListEvolveMenu : CharactersListBaseMenu
    {
        public ContextualTutorial contextualTuto;

        public override void Awake()
        {
            // nameID is assigned before base.Awake and is also the key for the tutorial check in
            // Enter.
            nameID = MenuManager.CHARACTERS_LIST_EVOLVE;
            base.Awake();
            menuState = 4;
            showHideLoading = false;
        }

        public override void Enter()
        {
            // The tutorial is marked seen as soon as it is shown, so it appears only on the first
            // entry.
            if(!TutorialManager.Instance.HaveSeenContextualTuto(nameID))
            {
                contextualTuto.gameObject.SetActive(true);
                contextualTuto.InstantiatePrefab();
                TutorialManager.Instance.SetContextualTutoSeen(nameID);
            }
            else
            {
                contextualTuto.gameObject.SetActive(false);
            }
            base.Enter();
        }

        public override void Leave()
        {
            base.Leave();
        }

        public void HideContextualTuto()
        {
            contextualTuto.DestroyPrefab();
            contextualTuto.gameObject.SetActive(false);
        }

        
    }
}
