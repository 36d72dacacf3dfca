/*
 * Drives one weapon cell in the weapon lists, both its visuals and what a tap does. UpdateInfos
 * fills the icon, level, rarity stroke, "used", "locked" and "new" marks and the bonus text,
 * either from an owned weapon, from an owned weapon ID, or from a catalogue weapon wrapped as a
 * placeholder whose ID is -3. A plain tap reaches OnPointerUp, which fires onPress, while long
 * presses come through the LongPressEventTrigger base. OnPressed and OnLongPressed then pick a
 * menu from the pair of user_weapon_id and state. MatchSkillActivate starts or stops a pulsing
 * highlight on matchSkillText, and it shares coroutineMatchSkill and stopCoroutine with the
 * DisplayMatchSkill coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    public class ButtonWeaponList : LongPressEventTrigger
    {
        /// <summary>
        /// Both press handlers check this first. The catalogue overload of UpdateInfos sets it back
        /// to true.
        /// </summary>
        public bool canPress = true;
        public Image pictoJob;
        public Image icon;
        public GameObject levelCentered;
        public Text levelCenteredText;
        public GameObject pictoUsed;
        public GameObject pictoLocked;
        public Animator pictoNew;
        public GameObject disableOverlay;
        public GameObject selectOverlay;
        public Image rarityStroke;
        public Text matchSkillText;
        /// <summary>
        /// Catalogue entry for this cell. UpdateInfos finds it by userWeapon.weaponID, and the
        /// placeholder branches read its weapon_id when they open the details menu.
        /// </summary>
        public WeaponsManager.Weapon globalWeapon;
        public PersistentDatasManager.Weapon userWeapon;
        public TMP_Text oneMoreFeatureText;

        /// <summary>
        /// Keeps the running pulse enumerator so that MatchSkillActivate can stop it before it
        /// starts another one, which means only one pulse runs per button.
        /// </summary>
        IEnumerator coroutineMatchSkill;
        bool stopCoroutine = false;

        /// <summary>
        /// Negative values are not real weapons. The catalogue overload sets -3. OnLongPressed
        /// ignores -1 and -2 and shows catalogue details for -3, while OnPressed only reacts to
        /// these three values in states 9 and 13.
        /// </summary>
        public int user_weapon_id = -1;
        /// <summary>
        /// Only read in state 6, where it is passed to TeamsMenu together with the weapon ID.
        /// </summary>
        public int slotID = -1; // from 0 to 3
        /// <summary>
        /// Selects the branch in both press handlers. UpdateInfos overwrites it with buttonState,
        /// whose default of 0 matches no case in either switch of OnPressed.
        /// </summary>
        public int state = 1;
        public UnityEngine.Events.UnityEvent onPress = new UnityEngine.Events.UnityEvent();

        protected override void Awake()
        {
            base.Awake();
            // The "new" animator starts disabled. UpdateInfos only toggles its GameObject and
            // never enables the animator.
            if (pictoNew != null)
                pictoNew.enabled = false;
        }

        bool _makeItActive = true;

        /// <summary>
        /// The setter shows or hides the disable overlay at once. OnPressed refuses input while
        /// this is false, but OnLongPressed does not check it.
        /// </summary>
        public bool makeItActive
        {
            get { return _makeItActive; }
            set
            {
                _makeItActive = value;
                if (value)
                    OnActive();
                else
                    OnInactive();
            }
        }

        protected void OnActive()
        {
            disableOverlay.SetActive(false);
        }

        protected void OnInactive()
        {
            disableOverlay.SetActive(true);
            // selectOverlay is optional here, but states 3 and 5 of OnPressed use it without a
            // null check, so buttons used in those states need it assigned.
            if (selectOverlay != null)
                selectOverlay.SetActive(false);
        }

        public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            // Fires onPress only for a release that the base did not treat as a long press and
            // that did not end a drag, so scrolling a list does not count as a tap.
            if (!longPressTriggered && !eventData.dragging)
            {
                onPress.Invoke();
            }
        }

        public virtual void OnPressed()
        {
            if (!canPress)
                return;

            if (!_makeItActive)
                return;

            TutorialManager.eTUTO_STEP tutoStep = TutorialManager.GetStep();

            // block before showing team (first buy world step)
            if (tutoStep < TutorialManager.eTUTO_STEP.SHOW_DEFEAT_BIG_FIGHT)
            {
                return;
            }

            // Placeholder IDs never reach the switch below. Only state 13 (catalogue details) and
            // state 9 (loot popup, if that page exists) do anything, and every other state just
            // returns.
            if (user_weapon_id == -1 || user_weapon_id == -2 || user_weapon_id == -3) // new weapon
            {
                if(state == 13)
                {
                    WeaponDetailsMenu details = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                    details.ShowGlobalWeapon(globalWeapon.weapon_id, true, true);
                }
                else if (state == 9) // new loot  
                {
                    AutoQuestResultPageDrop autoQuestResultPageDrop = (AutoQuestResultPageDrop)Singleton<MenuManager>.Instance.GetMenu(typeof(AutoQuestResultPageDrop).Name);
                    if(autoQuestResultPageDrop != null)
                        autoQuestResultPageDrop.ShowPopupWeapon(globalWeapon);
                }
                
                return;
            }
            // States that are not listed, such as 0, 4, 7, 8 and 11, do nothing. State 12 is an
            // explicit no-op.
            switch (state)
            {
                case 1: // details
                    WeaponDetailsMenu menu = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                    menu.user_weapon_id = user_weapon_id;
                    Singleton<MenuManager>.Instance.ShowMenu(menu);
                    break;

                case 3: //select
                    WeaponsListSell sellMenu = (WeaponsListSell)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_LIST_SELL);
                    // The sell menu's return value decides the overlay, so a second tap that
                    // removes the weapon also clears the highlight.
                    if (sellMenu.AddRemoveWeapon(user_weapon_id))
                        selectOverlay.SetActive(true);
                    else
                        selectOverlay.SetActive(false);
                    break;

                case 2:
                    // The forge page lives in the Page_FUSION scene, so ForgeMenu is only looked
                    // up inside the callback that runs after the scene has loaded.
                    StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FUSION",
                            () =>
                            {
                                ForgeMenu forgeMenu = (ForgeMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(ForgeMenu).Name);
                                forgeMenu.SetWeaponForFusion(user_weapon_id);
                                Singleton<MenuManager>.Instance.ShowMenu(forgeMenu);
                            }
                        ));
                    break;

                case 5: // select for a fusion
                    WeaponsListSelectMenu weaponSelectMenu = (WeaponsListSelectMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_LIST_SELECT_MENU);
                    // if we return true, we just select the weapon as a fusion material
                    if (weaponSelectMenu.AddRemoveWeaponToFusion(user_weapon_id))
                        selectOverlay.SetActive(true);
                    else
                        selectOverlay.SetActive(false);
                    break;

                case 6:// select in team menu
                    WeaponsListMenu menu2 = (WeaponsListMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_LIST_MENU);
                    // The selection goes both to the weapon list and to the team menu, and slotID
                    // tells the team menu which mercenary slot receives the weapon.
                    menu2.PrepareSelectWeapon(user_weapon_id);

                    // Send to the team menu too
                    TeamsMenu teamMenu = (TeamsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.TEAMS_MENU);
                    teamMenu.SelectWeaponForMercenaryInTeam(slotID, user_weapon_id);
                    break;

                case 10: // select in character menu
                    CharacterDetailsMenu characterMenu = (CharacterDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                    // This state only reopens the character's weapon list. It does not pass
                    // user_weapon_id.
                    characterMenu.ShowWeaponsList();
                    break;

                case 12:
                    break;

                case 13:
                    WeaponDetailsMenu showMenu = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                    showMenu.ShowGlobalWeapon(globalWeapon.weapon_id, true, true);
                    break;
            }
        }

        public void OnLongPressed()
        {
            if (!canPress)
                return;

            TutorialManager.eTUTO_STEP tutoStep = TutorialManager.GetStep();

            // block before showing team (first buy world step)
            if (tutoStep < TutorialManager.eTUTO_STEP.SHOW_DEFEAT_BIG_FIGHT)
            {
                return;
            }

            // Long presses use the same tutorial gate as taps, but they are not blocked by
            // makeItActive.
            if (user_weapon_id == -1 || user_weapon_id == -2) // has no weapon
            {
                return;
            }
            else if (user_weapon_id == -3) // new weapon
            {
                WeaponDetailsMenu details = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                // The two flags passed to ShowGlobalWeapon depend on state: 13 passes (true,
                // true), 11 and 14 pass (true, false), 12 does nothing, and any other state passes
                // (false, false).
                switch (state)
                {
                    case 11:
                        details.ShowGlobalWeapon(globalWeapon.weapon_id, true, false);
                        break;

                    case 12:
                        break;
                    case 13:
                        details.ShowGlobalWeapon(globalWeapon.weapon_id, true, true);
                        break;
                    case 14:
                        details.ShowGlobalWeapon(globalWeapon.weapon_id, true, false);
                        break;
                    default:
                        details.ShowGlobalWeapon(globalWeapon.weapon_id, false, false);
                        break;
                }
            }
            else
            {
                // Any real weapon ID opens its details whatever the state is.
                WeaponDetailsMenu details = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                details.user_weapon_id = user_weapon_id;
                Singleton<MenuManager>.Instance.ShowMenu(details);
            }

        }


        /// <summary>
        /// MatchSkillActivate(0) runs before the null check, so any pulse is stopped even when
        /// userWeapon is null. In that case every other visual keeps what it showed before.
        /// displayXP and displayInfo1Line do not change anything in this method.
        /// </summary>
        public void UpdateInfos(PersistentDatasManager.Weapon _userWeapon, bool displayXP = false, bool displayInfo1Line = false, int buttonState = 0)
        {
            userWeapon = _userWeapon;
            MatchSkillActivate(0);

            if (userWeapon == null)
                return;

            user_weapon_id = userWeapon.ID;
            state = buttonState;
            // The "used" mark is cleared first so that a recycled button does not keep the mark
            // from a previous weapon.
            pictoUsed.SetActive(false);

            // retrieve global weapon
            globalWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == userWeapon.weaponID);

            // When no catalogue entry exists, user_weapon_id and state are already updated, but
            // only the icon is cleared and the other visuals keep their old values.
            if (globalWeapon == null)
            {
                Utility.LogError("Weapon not found");
                icon.sprite = null;
                return;
            }

            // used
            PersistentDatasManager.Mercenary merc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.userWeaponID == user_weapon_id);
            if (!(merc is null))
            {
                pictoUsed.SetActive(true);
            }

            // The weapon ID is padded to five digits, so weapon_id 42 gives "weapon_icon_00042".
            icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_icon_" + globalWeapon.weapon_id.ToString("D5"));
            icon.gameObject.SetActive(true);
            pictoLocked.SetActive(userWeapon.isLocked);
            pictoNew.gameObject.SetActive(userWeapon.isNew > 0);

            // if the weapon has ever been loaded in the session, we don't have to bring it back to the new position, even if it was flagged as new after
            if (userWeapon.isNew > 0 && Singleton<PersistentDatasManager>.Instance.mWeaponsNotNew.Contains(user_weapon_id))
                pictoNew.gameObject.SetActive(false);

            pictoJob.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + globalWeapon.class_id);

            levelCentered.SetActive(true);
            levelCenteredText.text = userWeapon.level.ToString();

            // Every refresh makes the cell active again, which hides the disable overlay set by an
            // earlier use.
            makeItActive = true;

            if (rarityStroke != null)
            {
                // Only the four listed rarity strings change the sprite. Any other value keeps the
                // stroke that was there before.
                switch (globalWeapon.weapon_rarity)
                {
                    case "rarity_01":
                        rarityStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_RARITY_STROKE_1");
                        break;
                    case "rarity_02":
                        rarityStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_RARITY_STROKE_2");
                        break;
                    case "rarity_03":
                        rarityStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_RARITY_STROKE_3");
                        break;
                    case "rarity_04":
                        rarityStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_RARITY_STROKE_4");
                        break;
                }
            }

            if (oneMoreFeatureText != null)
            {
                // Each bonus is capped separately before the two are added. For example, ATK 7
                // with a cap of 5 plus HP 2 shows "+7".
                int weaponAtk = Math.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
                int weaponHP = Math.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

                int oneMore = weaponAtk + weaponHP;
                if (oneMore > 0)
                {
                    // activeSelf is checked so that SetActive is only called when the visibility
                    // really changes.
                    if (!oneMoreFeatureText.gameObject.activeSelf)
                        oneMoreFeatureText.gameObject.SetActive(true);

                    oneMoreFeatureText.text = "+" + oneMore;
                }
                else
                {
                    if (oneMoreFeatureText.gameObject.activeSelf)
                        oneMoreFeatureText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Builds a level 1 placeholder with ID -3 and no bonus or flags, then runs the main
        /// overload on it. levelCentered is hidden afterwards because the main overload turns it
        /// on, and canPress is set to true so that catalogue cells stay pressable.
        /// </summary>
        public void UpdateInfos(WeaponsManager.Weapon weapon, bool displayXP = false, bool displayInfos1Line = false, int buttonState = 0)
        {
            userWeapon = new PersistentDatasManager.Weapon();
            userWeapon.weaponID = weapon.weapon_id;
            user_weapon_id = -3;
            userWeapon.ID = -3;
            userWeapon.isNew = 0;
            userWeapon.isLocked = false;
            userWeapon.level = 1;
            userWeapon.XP = 0f;
            userWeapon.oneMoreATK = 0;
            userWeapon.oneMoreHP = 0;

            UpdateInfos(userWeapon, displayXP, displayInfos1Line, buttonState);

            levelCentered.SetActive(false);

            canPress = true;
            makeItActive = true;
        }


        /// <summary>
        /// Find returns null for an ID the user does not own, and then the main overload only stops
        /// the pulse.
        /// </summary>
        public void UpdateInfos(int userWeaponId, bool displayXP = false, bool displayInfos1Line = false, int buttonState = 0)
        {
            userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == userWeaponId);
            UpdateInfos(userWeapon, displayXP, displayInfos1Line, buttonState);
        }


        /// <summary>
        /// Any previous pulse is stopped first. With nb of 0 or less the coroutine is stopped
        /// directly, so the cleanup after its loop never runs, and the text is therefore hidden
        /// here as well.
        /// </summary>
        public void MatchSkillActivate(int nb)
        {
            if (coroutineMatchSkill != null)
            {
                StopCoroutine(coroutineMatchSkill);
            }
            if (nb > 0)
            {
                matchSkillText.enabled = true; //Needed to have a real pointer down for the trigger event
                stopCoroutine = false;
                coroutineMatchSkill = DisplayMatchSkill(nb);
                StartCoroutine(coroutineMatchSkill);
            }
            else
            {
                coroutineMatchSkill = null;
                stopCoroutine = true;
                matchSkillText.enabled = false;//Needed to have a real pointer down for the trigger event
            }
        }

        /// <summary>
        /// An nb of 1 pulses in white. Any higher value pulses in red.
        /// </summary>
        IEnumerator DisplayMatchSkill(int nb)
        {
            matchSkillText.enabled = true;
            Color color;
            //white for extra EXP, red for 2nd effect spreader
            if (nb == 1)
            {
                color = new Color(1, 1, 1, 1);
            }
            else
            {
                color = new Color(1, 0.2f, 0.2f, 1);
            }

            // direction starts as true and flips on the first frame, so the pulse fades for 1
            // second and then brightens for 1.5 seconds (1 + 0.5). Alpha changes by Time.deltaTime
            // each frame, which is one unit per second.
            float timer = 0;
            bool direction = true;
            while (!stopCoroutine)
            {
                timer -= Time.deltaTime;

                if (timer <= 0)
                {
                    timer = 1;
                    direction = !direction;

                    //slower full opacity
                    if (direction) 
                    {
                        timer += .5f;
                    }
                }

                //increase Alpha
                if (direction)
                {
                    color.a += Time.deltaTime;
                }
                else //decrease Alpha
                {
                    color.a -= Time.deltaTime;
                }
                matchSkillText.color = color;

                yield return null;
            }
            // Runs only when the loop itself sees stopCoroutine. It leaves the text hidden and
            // fully transparent.
            matchSkillText.enabled = false;//Needed to have a real pointer down for the trigger event
            //transparent
            color.a = 0;
            matchSkillText.color = color;
        }
    }

}
