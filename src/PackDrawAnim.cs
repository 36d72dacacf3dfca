/*
 * Plays the reveal sequence for characters won from a pack, one win at a time, using the wins and
 * seen flags held by the buy menu. Enter sets the count of pending wins and calls UpdateContent,
 * which takes the next unseen win and fills in its portrait, rarity pictograms, rarity text and
 * stars. Four animation groups then run in order: each group's animation events come back through
 * GroupAnimEnded, and a tap moves group 1 on to group 2. When group 2 ends, a dry-run lookup
 * decides whether to replay for the next win or wait for a tap that closes the page.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
    public class PackDrawAnim : Page
    {
        public static string scene = "Page_PACKDRAW";

        /// <summary>
        /// Four animation groups played in order: 0 opens, 1 reveals and waits for a tap, 2 shows
        /// the result and takes the NewTirage and Accepted triggers, and 3 is shown by the fade
        /// event; the loops touch indices 0 to 3, so four entries are required.
        /// </summary>
        public Animator[] groupAnims;

        public Image characterFullTop;
        public Image pictoLeft;
        public Image pictoRight;
        public Image pictoAnim3;

        /// <summary>
        /// Set when group 2 ends and no unseen win remains; from then on a tap leaves the page.
        /// </summary>
        bool isEnded = false;

        public GameObject[] rarityText;
        public GameObject[] stars;

        public GameObject BGAnim;

        /// <summary>
        /// Set when group 1 ends; the next tap hides group 1 and shows group 2.
        /// </summary>
        bool waitTap;
        /// <summary>
        /// Wins not yet consumed, counted from the end of characterIDWin, so the next index is
        /// Count - nbTirages.
        /// </summary>
        int nbTirages = 1;

        public override void Awake()
        {
            nameID = this.GetType().Name;

            base.Awake();

            characterFullTop.sprite = null;

            for(var i =0; i<4; i++)
            {
                groupAnims[i].gameObject.SetActive(false);
            }
        }

        public override void Leave()
        {
            base.Leave();

            isEnded = false;

            characterFullTop.sprite = null;

            for(var i =0; i<4; i++)
            {
                groupAnims[i].gameObject.SetActive(false);
            }
        }

        public override void Enter()
        {
            base.Enter();

            isEnded = false;

            BuyPackMenu buyPackMenu = (BuyPackMenu)MenuManager.Instance.GetMenu(MenuManager.BUY_MENU);

            // Every win starts out pending, so for three wins the first lookup begins at index 3 -
            // 3 = 0.
            nbTirages = buyPackMenu.characterIDWin.Count;

            BGAnim.SetActive(true);
            characterFullTop.enabled = true;

            // Consumes the first win and sets isReady before any group animation can report back.
            UpdateContent();

            for(var i =0; i<4; i++)
            {
                groupAnims[i].gameObject.SetActive(false);
            }
        }
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();

            // Clears Ended on group 1 so a replayed sequence does not start from its finished
            // state.
            groupAnims[1].SetBool("Ended", false);
            groupAnims[0].gameObject.SetActive(true);
        }

        /// <summary>
        /// Walks forward from index Count - nbTirages, skipping entries whose seen flag equals 1
        /// and decrementing nbTirages on each step. For example, with three wins, seen flags
        /// [1,0,0] and nbTirages 3, index 0 is skipped, index 1 is returned and nbTirages is left
        /// at 1. It returns 0 when nothing unseen remains. With modifySeenListe false the count is
        /// restored, so the call only looks ahead.
        /// </summary>
        int FindCharacterNotSeen(bool modifySeenListe = true)
        {
            BuyPackMenu buyPackMenu = (BuyPackMenu)MenuManager.Instance.GetMenu(MenuManager.BUY_MENU);
            int backupNbTirage = nbTirages;

            int iCurrentID = buyPackMenu.characterIDWin.Count - nbTirages;

            // A single win is returned directly without checking or setting its seen flag; the
            // decrement to 0 makes the next lookup return 0.
            if(buyPackMenu.characterIDWin.Count == 1 && nbTirages > 0) // only a single after a single
            {
                nbTirages--;
                return (int)buyPackMenu.characterIDWin[0];
            }

            if(nbTirages == 0)
                return 0;

            int newCharID = 0;

            bool isAlreadySeen = true;
            while(isAlreadySeen && nbTirages > 0)
            {
                iCurrentID = buyPackMenu.characterIDWin.Count - nbTirages;
                if(buyPackMenu.charactersSeen[iCurrentID] == (Bundle) 1)
                    isAlreadySeen = true;
                else
                    isAlreadySeen = false;

                nbTirages--;
            }

            if(!isAlreadySeen)
                newCharID = (int) buyPackMenu.characterIDWin[iCurrentID];

            // Marks the last index examined, which is the returned win, or the final entry when
            // every entry was already seen.
            if(modifySeenListe)
                buyPackMenu.charactersSeen[iCurrentID] = (Bundle) 1;
            else
                nbTirages = backupNbTirage;
            

            return newCharID;
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            BuyPackMenu buyPackMenu = (BuyPackMenu)MenuManager.Instance.GetMenu(MenuManager.BUY_MENU);

            int characterID = FindCharacterNotSeen(true);

            CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
            PersistentDatasManager.Mercenary mercenary = PersistentDatasManager.Instance.mUserMercenaries.FindLast(Item => Item.characterID == characterID);

            // Returns before isReady is set, so Update and the animation callbacks stay inactive
            // for this draw.
            if (mercenary == null)
            {
                GameManager.Instance.WaitForConnection();
                Utility.LogError("Mercenary null");
                return;
            }

            characterDetailsMenu.user_mercenary_id = mercenary.ID;

            CharacterManager.Character charFind = CharacterManager.Instance.characters.Find(Item => Item.merc_id == characterID);
            // Rarity 1 maps to the pawn pictogram, 2 and 3 to the bishop, and any other value to
            // the queen.
            if (charFind.merc_rarity == 1)
            {
                pictoLeft.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_PAWN");
                pictoRight.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_PAWN");
                pictoAnim3.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_PAWN");
            }
            else if (charFind.merc_rarity == 2 || charFind.merc_rarity == 3)
            {
                pictoLeft.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_BISHOP");
                pictoRight.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_BISHOP");
                pictoAnim3.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_BISHOP");
            }
            else
            {
                pictoLeft.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_QUEEN");
                pictoRight.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_QUEEN");
                pictoAnim3.sprite = ResourceManager.Instance.GetSprite("PACK_DRAW_QUEEN");
            }

            // The ID is zero-padded to five digits, so 42 loads "character_00042".
            characterFullTop.sprite = ResourceManager.Instance.GetSprite("character_" + characterID.ToString("D5"));

            // Set the correct text.
            rarityText[0].SetActive(false);
            rarityText[1].SetActive(false);
            rarityText[2].SetActive(false);
            rarityText[3].SetActive(false);
            // Expects merc_rarity in the range 1 to 4, matching the four rarity texts.
            rarityText[charFind.merc_rarity - 1].SetActive(true);


            // Set the number of stars.
            int starsLength = stars.Length;

            // Lights the first merc_power stars; power 3 with five stars shows stars 0 to 2.
            for (var i = 0; i < starsLength; i++)
            {
                if (i < charFind.merc_power)
                {
                    stars[i].SetActive(true);
                }
                else
                {
                    stars[i].SetActive(false);
                }
            }

            // Gates Update and GroupAnimEnded until the content for this draw is in place.
            isReady = true;
        }

        public override void Update()
        {
            if (!isReady)
                return;

            if (waitTap)
            {
                if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
                {
                    characterFullTop.enabled = false;
                    groupAnims[1].gameObject.SetActive(false);
                    groupAnims[2].gameObject.SetActive(true);
                    waitTap = false;
                }
            }

            // Without this return, a tap before the last win has been revealed would leave the
            // page.
            if (!isEnded)
                return;

            if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
            {
                // Cleared first so further taps and animation events are ignored while the page
                // changes.
                isReady = false;

                BuyPackMenu buyPackMenu = (BuyPackMenu)MenuManager.Instance.GetMenu(MenuManager.BUY_MENU);
                // A single win opens that mercenary's details, using the ID stored by
                // UpdateContent; several wins go back to the buy menu and show its results popup.
                if (buyPackMenu.characterIDWin.Count == 1)
                {
                    CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                    characterDetailsMenu.comeFromBuyPack = true;

                    CharacterDetailsMenu characterDetailsMenu2 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                    characterDetailsMenu2.ShowUserMercenary(characterDetailsMenu2.user_mercenary_id);
                }
                else
                    MenuManager.Instance.ShowMenu(MenuManager.BUY_MENU);

                BuyPackMenu buyPackMenu2 = (BuyPackMenu)MenuManager.Instance.GetMenu(MenuManager.BUY_MENU);
                if(buyPackMenu2.characterIDWin.Count > 1)
                    buyPackMenu2.multiResutPopup.SetActive(true);

                groupAnims[2].SetTrigger("Accepted");
            }
        }

        void PlayNextTirage()
        {
            // Restarts group 2 and takes the next win through UpdateContent.
            groupAnims[2].SetTrigger("NewTirage");

            groupAnims[3].gameObject.SetActive(false);
            BGAnim.SetActive(true);
            UpdateContent();
        }

        /// <summary>
        /// Waits until the end of the frame before switching groups. ID 0 passes control to group
        /// 1, ID 1 arms the tap, and any higher ID looks ahead without consuming the win to choose
        /// between ending and replaying.
        /// </summary>
        IEnumerator WaitDisable(int ID)
        {
            yield return new WaitForEndOfFrame();

            if(ID < 2)
            {
                if(ID == 0)
                {
                    groupAnims[ID].gameObject.SetActive(false);
                    groupAnims[ID + 1].gameObject.SetActive(true);
                }
                else if(ID == 1)
                {
                    waitTap = true;
                }
            }
            else
            {
                int characterNotSeen = 0;
                characterNotSeen = FindCharacterNotSeen(false);
                if (characterNotSeen == 0)// if its was the last character, wait for touch input
                    isEnded = true;
                else // there is an other character to see, play next anime
                    PlayNextTirage();
            }
        }

        public void GroupAnimEnded(int ID)
        {
            // Ignored while isReady is false, for example after the closing tap or when a
            // mercenary lookup has failed.
            if(isReady)
                StartCoroutine(WaitDisable(ID));
        }

        public void GroupAnimFadeEnded()
        {
            groupAnims[3].gameObject.SetActive(true);
            BGAnim.SetActive(false);
        }

        /// <summary>
        /// The empty override replaces the base back handling, so back input does nothing on this
        /// page.
        /// </summary>
        public override void BackTrigger()
        {
        }
    }
}
