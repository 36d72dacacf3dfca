/*
 * Drives one character tile in the game's mercenary lists: it fills the icon, level, rarity, class
 * and faction pictograms, badges and an optional life or XP bar from a mercenary record, and turns
 * taps and long presses into menu actions. Every UpdateInfos overload turns its source (owned
 * mercenary id, quest entry, castle opponent, attack target or catalogue character) into a
 * Mercenary and passes it to the Mercenary overload, which falls back on ResetInfos when there is
 * nothing to show. The integer state, set by that overload, selects what OnPressed and
 * OnLongPressed do, mostly by fetching a menu from MenuManager and handing it user_mercenary_id,
 * globalCharacter.merc_id or the stored castle ids. SetLife and UpdateColor keep the bar and its
 * colour in step with combat values, and MatchSkillActivate runs a blinking text coroutine.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System;
using System.Linq;
using CotcSdk;
using System.Collections.Generic;

namespace BraneBex
{
    using Character = CharacterManager.Character;
    using Mercenary = PersistentDatasManager.Mercenary;

    /// <summary>
    /// Extends LongPressEventTrigger, whose longPressTriggered flag lets OnPointerUp tell a short
    /// tap from a long press.
    /// </summary>
    public class ButtonCharacterList : LongPressEventTrigger
    {
        /// <summary>
        /// Checked by both OnPressed and OnLongPressed; every call of the Mercenary UpdateInfos
        /// overload that gets past its null check sets it back to true.
        /// </summary>
        public bool canPress = true;
        public TMP_Text levelCentered = null;
        public GameObject zoneLevelCentered = null;
        public TMP_Text costCentered = null;
        public GameObject zoneCostCentered = null;
        public Animator animZoneCentered = null;
        public Image icon = null;
        public Animator zonePictoNew = null;
        public GameObject zonePictoTeam = null;
        public Text teamID = null;
        public GameObject zonePictoLocked = null;
        public Image factionPrimaireSmallStroke = null;
        public Image factionPrimaireSmallPicto = null;
        public Image professionPicto = null;

        /// <summary>
        /// Raised from OnPointerUp only on a plain tap, when no long press fired and no drag is in
        /// progress, so scrolling a list does not count as a press.
        /// </summary>
        public UnityEvent onPress = new UnityEvent();

        /// <summary>
        /// Catalogue entry for the shown mercenary, cached by UpdateInfos and searched for again
        /// only when the mercenary's characterID differs; the press handlers read its merc_id for
        /// the details menus.
        /// </summary>
        public Character globalCharacter = null;
        /// <summary>
        /// Data currently shown; the quest, castle, target and Character overloads fill it with a
        /// freshly built object rather than the stored user mercenary.
        /// </summary>
        public Mercenary mercenary = null;
        /// <summary>
        /// Owned-mercenary id passed to most menus; -1 marks an empty tile, which ResetInfos
        /// restores and the long-press default branch tests before opening details.
        /// </summary>
        public int user_mercenary_id = -1;

        public GameObject zoneInfo1Line = null;
        public Slider info1LineLifeSlider = null;
        public Text info1LineLife = null;
        public Text info1LineXP = null;
        public GameObject slotInfo1LineXP = null;
        public GameObject slotinfo1LineLife = null;
        public GameObject levelUp = null;
        public GameObject disableOverlay = null;
        public GameObject selectOverlay = null;

        /// <summary>
        /// Selects the action of OnPressed and OnLongPressed; each UpdateInfos call overwrites it
        /// with buttonState, and ResetInfos leaves it untouched.
        /// </summary>
        public int state = 0;
        /// <summary>
        /// Team slot index handed to TeamsMenu.SelectOneMercenary in press state 8.
        /// </summary>
        public int slotID = -1;

        /// <summary>
        /// Backing field of makeItActive; OnPressed ignores taps while it is false, while
        /// OnLongPressed does not consult it.
        /// </summary>
        private bool _makeItActive = true;

        public Image colorLifeImage = null;
        public Image colorLifeShadow = null;

        /// <summary>
        /// Life bar colours chosen by UpdateColor: red below a quarter of the maximum, green
        /// otherwise.
        /// </summary>
        public Color redLife;
        public Color greenLife;

        public Color redShadow;
        public Color greenShadow;

        public TMP_Text oneMoreFeatureText = null;

        public GameObject edgeTag = null;

        /// <summary>
        /// Castle battle team and opponent ids, stored by the castle opponent overload and replayed
        /// to ShowCastleBattleOpponent in long-press state 12.
        /// </summary>
        private int cbTeamID = 0;
        private int cbOppoID = 0;

        /// <summary>
        /// Fallback action run by press state 13, the press default branch, and the long-press
        /// default branch when no owned mercenary id is set; ResetInfos clears it.
        /// </summary>
        public Callback onPressedCallback = null;

        /// <summary>
        /// Handle of the running DisplayMatchSkill coroutine, kept so MatchSkillActivate can stop
        /// it before starting another; the bool below also ends the coroutine's loop.
        /// </summary>
        private IEnumerator coroutineMatchSkill = null;
        private bool stopCoroutine = false;

        public Text matchSkillText = null;

        /// <summary>
        /// Setting it, even to its current value, runs OnActive or OnInactive, which toggle the
        /// overlays only when their active state differs.
        /// </summary>
        public bool makeItActive
        {
            get
            {
                return _makeItActive;
            }
            set
            {
                _makeItActive = value;
                if (value)
                {
                    OnActive();
                }
                else
                {
                    OnInactive();
                }
            }
        }

        /// <summary>
        /// Hides the dim overlay; the selection overlay is left as it is.
        /// </summary>
        protected void OnActive()
        {
            if (disableOverlay != null && disableOverlay.activeSelf)
            {
                disableOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the dim overlay and clears any selection highlight, so a disabled tile does not
        /// look selected.
        /// </summary>
        protected void OnInactive()
        {
            if (disableOverlay != null && !disableOverlay.activeSelf)
            {
                disableOverlay.SetActive(true);
            }

            if (selectOverlay.activeSelf)
            {
                selectOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Finds the profession pictogram by its child path when the inspector left it empty, and
        /// starts with the centred animator disabled and the cost zone hidden.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (professionPicto == null)
            {
                professionPicto = transform.Find("BG/INFO_JOB/PICTO").GetComponent<Image>();
            }

            animZoneCentered.enabled = false;
            zoneCostCentered.SetActive(false);
        }

        /// <summary>
        /// Runs the base handler before testing its longPressTriggered flag.
        /// </summary>
        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);

            if (!longPressTriggered && !eventData.dragging)
            {
                onPress.Invoke();
            }
        }

        /// <summary>
        /// Does nothing until the tutorial reaches END_TUTO, since the enum comparison rejects
        /// every earlier step; then, if the tile is pressable and active, dispatches on state.
        /// States 5 and 10 do nothing, and state 13 and any unlisted value (for example 12, 14, 17
        /// or 19) run onPressedCallback when one is set.
        /// </summary>
        public virtual void OnPressed()
        {
            TutorialManager.eTUTO_STEP tuto_step = TutorialManager.GetStep();
            if (tuto_step < TutorialManager.eTUTO_STEP.END_TUTO)
            {
                return;
            }

            if (canPress && _makeItActive)
            {
                // Menu-opening cases fetch their target from MenuManager by name, either a
                // MenuManager constant or the type name, and cast it, so the registered menu must
                // be of that type.
                switch (state)
                {
                    // Opens the owned mercenary's details and closes any popup the list sits in.
                    case 0:
                        CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu.ShowUserMercenary(user_mercenary_id);
                        MenuManager.Instance.HidePopup();
                        break;
                    case 1:
                        TeamsMenu teamsMenu = (TeamsMenu)MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU);
                        teamsMenu.SetMercenary(user_mercenary_id);
                        break;
                    case 2:
                        WeaponDetailsMenu weaponDetailsMenu = (WeaponDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                        weaponDetailsMenu.SetOwnerMercenary(user_mercenary_id);
                        break;
                    // The sell menu's AddRemoveMercenary result decides the highlight: true shows
                    // selectOverlay and false hides it, so the overlay follows whether the
                    // mercenary is now picked.
                    case 3: // list from list sell
                        CharactersListSellMenu charactersListSellMenu = (CharactersListSellMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_SELL);
                        if (charactersListSellMenu.AddRemoveMercenary(user_mercenary_id))
                        {
                            selectOverlay.SetActive(true);
                        }
                        else
                        {
                            selectOverlay.SetActive(false);
                        }
                        break;
                    // Stores the id on GameManager for CharacterEvolveConfirm to read, then shows
                    // that menu by its type name.
                    case 4: // evolution from list
                        GameManager.Instance.userMercenaryIdToEvolve = user_mercenary_id;
                        MenuManager.Instance.ShowMenu(typeof(CharacterEvolveConfirm).Name);
                        break;
                    case 5:
                        break;
                    // Same toggle-and-highlight pattern as the sell list, against the team
                    // selection menu; states 18 and 20 repeat it for raid boss and tower gate
                    // teams.
                    case 6: // list from list select / 
                        CharactersListSelect charactersListSelect = (CharactersListSelect)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_SELECT);
                        if (!charactersListSelect.AddRemoveMercenaryToTeam(user_mercenary_id))
                        {
                            selectOverlay.SetActive(false);
                        }
                        else
                        {
                            selectOverlay.SetActive(true);
                        }
                        break;
                    case 7:
                        WeaponDetailsMenu weaponDetailsMenuSelectOwner = (WeaponDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
                        weaponDetailsMenuSelectOwner.ShowSelectOwner();
                        break;
                    // Records the chosen mercenary on the characters list menu, then tells
                    // TeamsMenu which slot it fills through slotID.
                    case 8:
                        CharactersListMenu charactersListMenu = (CharactersListMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_MENU);
                        charactersListMenu.userMercenaryId = user_mercenary_id;
                        TeamsMenu teamsMenuSelectOne = (TeamsMenu)MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU);
                        teamsMenuSelectOne.SelectOneMercenary(slotID);
                        break;
                    // Only clears the highlight.
                    case 9:
                        selectOverlay.SetActive(false);
                        break;
                    case 10:
                        break;
                    // Opens the catalogue character's details with the extra true flag; long-press
                    // state 11 does the same.
                    case 11:
                        CharacterDetailsMenu characterDetailsMenu11Simple = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu11Simple.ShowGlobalCharacter(globalCharacter.merc_id, true);
                        break;
                    case 13:
                        if (onPressedCallback != null)
                        {
                            onPressedCallback();
                        }
                        break;
                    // Flags the details menu as reached from a pack purchase before showing the
                    // character; long press in state 15 does the same.
                    case 15:
                        CharacterDetailsMenu characterDetailsMenu15 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu15.comeFromBuyPack = true;
                        characterDetailsMenu15.ShowGlobalCharacter(globalCharacter.merc_id);
                        break;
                    case 18: // list from list raid boss select
                        CharactersListRaidBossSelect charactersListRaidBossSelect = (CharactersListRaidBossSelect)MenuManager.Instance.GetMenu(typeof(CharactersListRaidBossSelect).Name);
                        if (!charactersListRaidBossSelect.AddRemoveMercenaryToTeam(user_mercenary_id))
                        {
                            selectOverlay.SetActive(false);
                        }
                        else
                        {
                            selectOverlay.SetActive(true);
                        }
                        break;
                    case 20: // list from list tower gates select
                        TowerGatesSelectTeam towerGatesSelectTeam = (TowerGatesSelectTeam)MenuManager.Instance.GetMenu(typeof(TowerGatesSelectTeam).Name);
                        if (!towerGatesSelectTeam.AddRemoveMercenaryToTeam(user_mercenary_id))
                        {
                            selectOverlay.SetActive(false);
                        }
                        else
                        {
                            selectOverlay.SetActive(true);
                        }
                        break;
                    case 16:
                        CharacterDetailsMenu characterDetailsMenu16 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu16.ShowGlobalCharacter(globalCharacter.merc_id, true, true);
                        break;
                    default:
                        if (onPressedCallback != null)
                        {
                            onPressedCallback();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Applies canPress and the same tutorial gate as OnPressed but not makeItActive, so a
        /// dimmed tile, for example one whose life reached zero through SetLife, can still open
        /// details on long press.
        /// </summary>
        public void OnLongPressed()
        {
            if (canPress)
            {
                TutorialManager.eTUTO_STEP tuto_step = TutorialManager.GetStep();
                if (tuto_step < TutorialManager.eTUTO_STEP.END_TUTO)
                {
                    return;
                }


                // Mostly opens detail views: states 10, 11, 13, 15 and 16 show the catalogue
                // character, 12 shows the castle opponent from cbOppoID and cbTeamID, 17 goes
                // through the score attack warning, and 21 does nothing.
                switch (state)
                {
                    case 10:
                        CharacterDetailsMenu characterDetailsMenu10Simple = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu10Simple.ShowGlobalCharacter(globalCharacter.merc_id, true);
                        break;
                    case 11:
                        CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu.ShowGlobalCharacter(globalCharacter.merc_id, true);
                        break;
                    case 12:
                        CharacterDetailsMenu characterDetailsMenuCastle = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenuCastle.ShowCastleBattleOpponent(cbOppoID, cbTeamID);
                        MenuManager.Instance.HidePopup();
                        break;
                    case 13:
                        CharacterDetailsMenu characterDetailsMenu13 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu13.ShowGlobalCharacter(globalCharacter.merc_id);
                        break;
                    case 15:
                        CharacterDetailsMenu characterDetailsMenu15 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu15.comeFromBuyPack = true;
                        characterDetailsMenu15.ShowGlobalCharacter(globalCharacter.merc_id);
                        break;
                    case 16:
                        CharacterDetailsMenu characterDetailsMenu16 = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                        characterDetailsMenu16.ShowGlobalCharacter(globalCharacter.merc_id, true, true);
                        break;
                    case 17:
                        // score attack
                        Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(delegate
                        {
                            CharacterDetailsMenu characterDetailsMenuLeader = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                            characterDetailsMenuLeader.ShowUserMercenary(user_mercenary_id);
                            MenuManager.Instance.HidePopup();
                        });
                        break;
                    case 21:
                        break;
                    // Any other state shows the owned mercenary when an id is set, and otherwise
                    // runs onPressedCallback if one exists.
                    default:
                        {
                            if (user_mercenary_id != -1)
                            {
                                CharacterDetailsMenu characterDetailsMenuLeader = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
                                characterDetailsMenuLeader.ShowUserMercenary(user_mercenary_id);
                                MenuManager.Instance.HidePopup();
                            }
                            else
                            {
                                if (onPressedCallback != null)
                                {
                                    onPressedCallback();
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the tile to its empty look: drops the mercenary, id and callback, hides the
        /// badges and info zones, clears the icon and stops the match-skill blink. state, slotID
        /// and globalCharacter are kept, so the next UpdateInfos can reuse the cached character.
        /// </summary>
        public void ResetInfos()
        {
            mercenary = null;
            onPressedCallback = null;
            user_mercenary_id = -1;

            if (zonePictoTeam.gameObject.activeSelf)
            {
                zonePictoTeam.gameObject.SetActive(false);
            }
            if (levelUp != null && levelUp.activeSelf)
            {
                levelUp.SetActive(false);
            }
            if (zoneInfo1Line != null && zoneInfo1Line.activeSelf)
            {
                zoneInfo1Line.SetActive(false);
            }
            if (zoneLevelCentered.activeSelf)
            {
                zoneLevelCentered.SetActive(false);
            }
            if (zoneCostCentered.activeSelf)
            {
                zoneCostCentered.SetActive(false);
            }
            icon.sprite = null;
            if (zonePictoLocked.gameObject.activeSelf)
            {
                zonePictoLocked.gameObject.SetActive(false);
            }
            if (zonePictoNew.gameObject.activeSelf)
            {
                zonePictoNew.gameObject.SetActive(false);
            }
            MatchSkillActivate(0);
            if (oneMoreFeatureText != null)
            {
                oneMoreFeatureText.gameObject.SetActive(false);
            }
            if (edgeTag != null)
            {
                edgeTag.SetActive(false);
            }
        }

        /// <summary>
        /// Central fill routine that the other overloads call. It records the mercenary and
        /// buttonState, resets on null, then sets badges, pictograms, level, icon, the optional
        /// life or XP bar and the raid edge tag, and ends by making the tile active and pressable.
        /// inList is not read here.
        /// </summary>
        public void UpdateInfos(Mercenary _mercenary, bool infos2Lines = false, bool infos1Lines = false, bool inList = true, bool displayIcon = true, bool displayXP = false, int buttonState = 0)
        {
            mercenary = _mercenary;
            // state is set before the null check, so an empty tile still carries the caller's
            // buttonState.
            state = buttonState;
            if (mercenary == null)
            {
                ResetInfos();
                return;
            }
            if (oneMoreFeatureText != null)
            {
                oneMoreFeatureText.gameObject.SetActive(false);
            }
            user_mercenary_id = mercenary.ID;
            // Stops any match-skill blink left from the tile's previous content, since a tile can
            // be filled again with another mercenary.
            MatchSkillActivate(0);
            if (zonePictoTeam != null)
            {
                zonePictoTeam.gameObject.SetActive(false);
            }
            if (zonePictoNew != null)
            {
                // The new badge shows only when the record is flagged new, state is not 21, and
                // the id is absent from PersistentDatasManager.mMercenariesNotNew, so a mercenary
                // already marked there drops the badge even while isNew is still set.
                if ((mercenary.isNew > 0) && state != 21)
                {
                    if (Singleton<PersistentDatasManager>.Instance.mMercenariesNotNew.Contains(user_mercenary_id))
                    {
                        if (zonePictoNew.gameObject.activeSelf)
                        {
                            zonePictoNew.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        if (!zonePictoNew.gameObject.activeSelf)
                        {
                            zonePictoNew.gameObject.SetActive(true);
                        }
                    }
                }
                else if (zonePictoNew.gameObject.activeSelf)
                {
                    zonePictoNew.gameObject.SetActive(false);
                }
            }
            if (levelUp != null && levelUp.activeSelf)
            {
                levelUp.SetActive(false);
            }
            if (zonePictoLocked != null)
            {
                // Touches the locked badge only when its active state differs from isLocked.
                if (zonePictoLocked.gameObject.activeSelf != mercenary.isLocked)
                {
                    zonePictoLocked.gameObject.SetActive(mercenary.isLocked);
                }
            }

            // Keeps the cached catalogue entry when it already matches characterID, skipping the
            // search through CharacterManager.characters.
            if (globalCharacter != null && globalCharacter.merc_id == mercenary.characterID)
            {

            }
            else
            {
                globalCharacter = Singleton<CharacterManager>.Instance.characters.Find(delegate (Character Item) { return Item.merc_id == mercenary.characterID; });
            }

            // Sprite names are built from catalogue fields, e.g. rarity 3 gives
            // PICTO_RARITY_STROKE_3. Each pictogram is reloaded from ResourceManager only when it
            // is empty or its current sprite name differs, so refilling with a similar mercenary
            // avoids new lookups.
            string spriteRarity = "PICTO_RARITY_STROKE_" + globalCharacter.merc_rarity;

            if (factionPrimaireSmallStroke.sprite != null && factionPrimaireSmallStroke.sprite.name != spriteRarity)
            {
                factionPrimaireSmallStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite(spriteRarity);
            }
            else
            {
                if (factionPrimaireSmallStroke.sprite == null)
                    factionPrimaireSmallStroke.sprite = Singleton<ResourceManager>.Instance.GetSprite(spriteRarity);
            }

            string profession = "PICTO_JOB_" + globalCharacter.class_id;

            if (professionPicto != null && professionPicto.sprite != null && profession != professionPicto.sprite.name)
            {
                professionPicto.sprite = Singleton<ResourceManager>.Instance.GetSprite(profession);
            }
            else
            {
                if (professionPicto.sprite == null)
                    professionPicto.sprite = Singleton<ResourceManager>.Instance.GetSprite(profession);
            }

            string factionClass = "PICTO_FACTION_" + globalCharacter.faction;
            if (factionPrimaireSmallPicto.sprite != null && factionPrimaireSmallPicto.sprite.name != factionClass)
            {
                factionPrimaireSmallPicto.sprite = Singleton<ResourceManager>.Instance.GetSprite(factionClass);
            }
            else
            {
                if (factionPrimaireSmallPicto.sprite == null)
                    factionPrimaireSmallPicto.sprite = Singleton<ResourceManager>.Instance.GetSprite(factionClass);
            }

            // The level zone is always shown and the cost zone hidden, while costCentered still
            // receives merc_cost.
            levelCentered.text = "" + mercenary.level;
            if (!zoneLevelCentered.activeSelf)
            {
                zoneLevelCentered.SetActive(true);
            }
            zoneCostCentered.SetActive(false);
            costCentered.text = "" + globalCharacter.merc_cost;

            if (displayIcon)
            {
                // Icon names pad characterID to five digits: 42 becomes character_icon_00042. With
                // displayIcon false the image is cleared instead.
                string ressourceName = "character_icon_" + mercenary.characterID.ToString("D5");
                icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(ressourceName);
            }
            else
            {
                icon.sprite = null;
            }

            // infos1Lines shows the single-line bar, which is a life bar or, with displayXP, an XP
            // bar for the current level; infos2Lines only hides that zone, and with neither flag
            // the XP slot is hidden as well.
            if (infos1Lines)
            {
                if (!zoneInfo1Line.activeSelf)
                {
                    zoneInfo1Line.SetActive(true);
                }
                info1LineLife.text = mercenary.HP + "/" + mercenary.HP;
                info1LineLifeSlider.maxValue = mercenary.HP;
                info1LineLifeSlider.value = mercenary.HP;

                // In XP mode the same slider is reused: fixed blue colours replace the life
                // colours, and its range becomes the XP span of the current level.
                if (displayXP)
                {
                    if (!slotInfo1LineXP.transform.parent.gameObject.activeSelf)
                    {
                        slotInfo1LineXP.transform.parent.gameObject.SetActive(true);
                    }
                    if (!slotInfo1LineXP.activeSelf)
                    {
                        slotInfo1LineXP.SetActive(true);
                    }

                    info1LineXP.text = mercenary.XP.ToString();
                    if (!slotinfo1LineLife.activeSelf)
                    {
                        slotinfo1LineLife.SetActive(true);
                    }
                    colorLifeImage.color = new Color(0.18f, 0.75f, 0.81f, 1f);
                    colorLifeShadow.color = new Color(0f, 0.3f, 0.45f, 1f);

                    // Rarity names are indexed from zero, so merc_rarity 1 reads rarityName[0];
                    // its lowercase form plus _evo_xp picks the base value from the XP config.
                    string rarityName = Utility.rarityName[globalCharacter.merc_rarity - 1].ToLower();
                    float XPBase = (int)Singleton<PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryXpLevelBase"][0][rarityName + "_evo_xp"];
                    // XP needed to reach a level grows with its square: n0 = (level-1)^2 * base
                    // and n1 = level^2 * base. With base 100 at level 3, n0 = 400 and n1 = 900, so
                    // the bar spans 500 and an XP of 650 shows as 250 of 500.
                    float n0 = (mercenary.level - 1) * (mercenary.level - 1) * XPBase;
                    float n1 = mercenary.level * mercenary.level * XPBase;
                    info1LineLifeSlider.maxValue = n1 - n0;
                    info1LineLifeSlider.value = mercenary.XP - n0;
                }
                else
                {
                    if (slotInfo1LineXP.transform.parent.gameObject.activeSelf)
                    {
                        slotInfo1LineXP.transform.parent.gameObject.SetActive(false);
                    }
                    if (!slotinfo1LineLife.activeSelf)
                    {
                        slotinfo1LineLife.SetActive(true);
                    }
                    if (slotInfo1LineXP != null && slotInfo1LineXP.activeSelf)
                    {
                        slotInfo1LineXP.SetActive(false);
                    }
                }

                if (info1LineLife != null && !info1LineLife.gameObject.activeSelf)
                {
                    info1LineLife.gameObject.SetActive(true);
                }
                if (!info1LineLifeSlider.gameObject.activeSelf)
                {
                    info1LineLifeSlider.gameObject.SetActive(true);
                }
            }
            else
            {
                if (infos2Lines)
                {
                    if (zoneInfo1Line.activeSelf)
                    {
                        zoneInfo1Line.SetActive(false);
                    }
                }
                else
                {
                    if (zoneInfo1Line != null && zoneInfo1Line.activeSelf)
                    {
                        zoneInfo1Line.SetActive(false);
                    }
                    if (slotInfo1LineXP != null && slotInfo1LineXP.activeSelf)
                    {
                        slotInfo1LineXP.SetActive(false);
                    }
                }
            }

            // UpdateColor is skipped in XP mode so it does not overwrite the blue XP colours with
            // the red and green life colours.
            if (!displayXP)
            {
                UpdateColor();
            }

            // The edge tag shows when a raid boss event is loaded and the merc_id of this
            // character's base evolution, not its own, is in the event's edge_config mercenary_id
            // list.
            if (edgeTag != null)
            {
                if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
                {
                    Character evo = Singleton<CharacterManager>.Instance.GetBaseEvo(globalCharacter.merc_id);
                    int edgeBoss = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().FindIndex(Item => Item == evo.merc_id);
                    if (edgeBoss == -1)
                    {
                        edgeTag.SetActive(false);
                    }
                    else
                    {
                        edgeTag.SetActive(true);
                    }
                }
                else
                {
                    edgeTag.SetActive(false);
                }
            }

            // Each fill re-enables the tile, which hides the dim overlay through the makeItActive
            // setter.
            makeItActive = true;
            canPress = true;
        }

        /// <summary>
        /// Builds a new Mercenary from a quest entry: combat stats and the leader flag come from
        /// the entry, progression fields from the matching owned mercenary when found, else level 1
        /// with no weapon and zero XP. The life text is hidden after the fill.
        /// </summary>
        public void UpdateInfos(QuestManager.ActualSubQuestCharacters mercenaryInQuest, bool infos2Lines, bool infos1Lines, bool inList, bool displayIcon, bool displayXP, int buttonState)
        {
            if (mercenaryInQuest == null)
            {
                ResetInfos();
                return;
            }

            mercenary = new Mercenary();
            Mercenary userMerc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == mercenaryInQuest.ID);

            mercenary.ATK = mercenaryInQuest.ATK;
            mercenary.HP = mercenaryInQuest.HP;
            mercenary.characterID = mercenaryInQuest.characterID;
            mercenary.ID = mercenaryInQuest.ID;
            mercenary.isLeader = mercenaryInQuest.isLeader;
            mercenary.isLocked = false;
            mercenary.isNew = 0;
            mercenary.SPD = mercenaryInQuest.SPD;
            if (userMerc != null)
            {
                mercenary.level = userMerc.level;
                mercenary.userWeaponID = userMerc.userWeaponID;
                mercenary.XP = userMerc.XP;
                mercenary.XPNextLevelUp = userMerc.XPNextLevelUp;
                mercenary.XPPreviousLevelUp = userMerc.XPPreviousLevelUp;
            }
            else
            {
                mercenary.level = 1;
                mercenary.userWeaponID = -1;
                mercenary.XP = 0;
                mercenary.XPNextLevelUp = 0;
                mercenary.XPPreviousLevelUp = 1;
            }

            UpdateInfos(mercenary, infos2Lines, infos1Lines, inList, displayIcon, displayXP, buttonState);
            if (info1LineLife.gameObject.activeSelf)
            {
                info1LineLife.gameObject.SetActive(false);
            }

            makeItActive = true;
        }

        /// <summary>
        /// Shows a castle battle opponent: the opponent and team ids are kept for long-press state
        /// 12, the opponent's weapon id fills userWeaponID and the XP fields are zeroed. The locked
        /// badge is hidden again after the fill.
        /// </summary>
        public void UpdateInfos(CastleBattleManager.CastleBattleOpponent opponent, int oppoTeamID, bool infos2Lines = false, bool infos1Lines = false, bool inList = true, bool displayIcon = true, bool displayXP = false, int buttonState = 0)
        {
            if (opponent == null)
            {
                ResetInfos();
                return;
            }
            cbOppoID = opponent.ID;
            cbTeamID = oppoTeamID;

            mercenary = new Mercenary();
            mercenary.ATK = opponent.ATK;
            mercenary.HP = opponent.HP;
            mercenary.characterID = opponent.characterID;
            mercenary.ID = opponent.ID;
            mercenary.isLeader = opponent.isLeader;
            mercenary.isLocked = false;
            mercenary.isNew = 0;
            mercenary.level = opponent.level;
            mercenary.SPD = opponent.SPD;
            mercenary.userWeaponID = opponent.weapon.weaponID;
            mercenary.XP = 0;
            mercenary.XPNextLevelUp = 0;
            mercenary.XPPreviousLevelUp = 0;

            UpdateInfos(mercenary, infos2Lines, infos1Lines, inList, displayIcon, displayXP, buttonState);

            makeItActive = true;
            if (zonePictoLocked.activeSelf)
            {
                zonePictoLocked.SetActive(false);
            }
        }

        /// <summary>
        /// Shows an attack target the same way as a quest entry, taking the leader flag from the
        /// owned mercenary when there is one. Unless infos2Lines is set, the bar is then rescaled
        /// to the target's buffHP with the current HP clamped at zero, e.g. buffHP 1200 and HP -30
        /// give 0 of 1200; the life text, level, cost, lock and level-up markers are hidden.
        /// </summary>
        public void UpdateInfos(QuestManager.AttackTargets target, bool infos2Lines, bool infos1Lines, bool inList, bool displayIcon, bool displayXP, int buttonState)
        {
            if (target == null)
            {
                ResetInfos();
                return;
            }

            mercenary = new Mercenary();
            Mercenary userMerc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == target.ID);

            mercenary.ATK = target.ATK;
            mercenary.HP = target.HP;
            mercenary.characterID = target.characterID;
            mercenary.ID = target.ID;
            mercenary.SPD = target.SPD;
            if (userMerc != null)
            {
                mercenary.level = userMerc.level;
                mercenary.userWeaponID = userMerc.userWeaponID;
                mercenary.XP = userMerc.XP;
                mercenary.XPNextLevelUp = userMerc.XPNextLevelUp;
                mercenary.XPPreviousLevelUp = userMerc.XPPreviousLevelUp;
                mercenary.isLeader = userMerc.isLeader;
                mercenary.isLocked = false;
                mercenary.isNew = 0;
            }
            else
            {
                mercenary.level = 1;
                mercenary.userWeaponID = -1;
                mercenary.XP = 0;
                mercenary.XPNextLevelUp = 0;
                mercenary.XPPreviousLevelUp = 1;
                mercenary.isLeader = false;
                mercenary.isLocked = false;
                mercenary.isNew = 0;
            }

            UpdateInfos(mercenary, infos2Lines, infos1Lines, inList, displayIcon, displayXP, buttonState);

            makeItActive = true;
            if (infos2Lines)
            {

            }
            else
            {
                info1LineLifeSlider.maxValue = target.buffHP;
                int minLife = (int)target.HP;
                if (minLife < 0)
                {
                    minLife = 0;
                }
                info1LineLifeSlider.value = minLife;
                info1LineLife.gameObject.SetActive(false);
            }
            levelUp.SetActive(false);
            zoneLevelCentered.SetActive(false);
            zoneCostCentered.SetActive(false);
            zonePictoLocked.SetActive(false);
        }
        /// <summary>
        /// Shows a catalogue character with no owned instance: a level 1 Mercenary carrying only
        /// its characterID goes through the main fill, and a null character resets the tile.
        /// </summary>
        public void UpdateInfos(Character character, bool infos2Lines = false, bool infos1Lines = false, bool inList = true, bool displayIcon = true, bool displayXP = false, int buttonState = 0)
        {
            mercenary = new Mercenary();
            mercenary.isNew = 0;
            mercenary.isLocked = false;
            if (character != null)
            {
                mercenary.characterID = character.merc_id;
            }
            else
            {
                mercenary.characterID = 0;
            }
            mercenary.level = 1;

            if (character != null)
            {
                UpdateInfos(mercenary, infos2Lines, infos1Lines, inList, displayIcon, displayXP, buttonState);
            }
            else
            {
                ResetInfos();
            }
        }

        /// <summary>
        /// Looks up the owned mercenary by id; when the lookup yields null, the main overload
        /// resets the tile.
        /// </summary>
        public void UpdateInfos(int userMercenaryId, bool infos2Lines = false, bool infos1Lines = false, bool inList = true, bool displayIcon = true, bool displayXP = false, int buttonState = 0)
        {
            mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == userMercenaryId);
            UpdateInfos(mercenary, infos2Lines, infos1Lines, inList, displayIcon, displayXP, buttonState);
        }

        /// <summary>
        /// Moves the life bar to value, optionally making value the new maximum first, dims the
        /// tile once value is zero or below and re-enables it otherwise, then recolours. For
        /// example with a maximum of 400, SetLife(80) turns the bar red and SetLife(0) dims the
        /// tile.
        /// </summary>
        public void SetLife(long value, bool setMaxValueToValue = false)
        {
            if (setMaxValueToValue)
            {
                info1LineLifeSlider.maxValue = (float)value;
            }

            info1LineLifeSlider.value = value;

            if (value <= 0)
            {
                makeItActive = false;
            }
            else
            {
                makeItActive = true;
            }
                      
            UpdateColor();
        }

        /// <summary>
        /// Does nothing without colorLifeImage. The threshold is a quarter of the slider maximum:
        /// with maxValue 200, a value of 49 is red and 50 is green. A value of zero or less also
        /// hides the slider, and a positive one shows it again.
        /// </summary>
        public void UpdateColor()
        {
            if (colorLifeImage != null)
            {
                if (info1LineLifeSlider.value < 0.25 * info1LineLifeSlider.maxValue)
                {
                    colorLifeImage.color = redLife;
                    colorLifeShadow.color = redShadow;

                }
                else
                {
                    colorLifeImage.color = greenLife;
                    colorLifeShadow.color = greenShadow;
                }

                if (info1LineLifeSlider.value <= 0)
                {
                    if (info1LineLifeSlider.gameObject.activeSelf)
                    {
                        info1LineLifeSlider.gameObject.SetActive(false);
                    }
                }
                else
                {

                    if (!info1LineLifeSlider.gameObject.activeSelf)
                    {
                        info1LineLifeSlider.gameObject.SetActive(true);
                    }
                }
            }

        }

        /// <summary>
        /// nb above zero starts a blink whose colour depends on nb; zero or less stops it and hides
        /// the text. Any running coroutine is stopped first so only one animates matchSkillText at
        /// a time.
        /// </summary>
        public void MatchSkillActivate(int nb)
        {
            if (matchSkillText == null)
                return;

            if (coroutineMatchSkill != null)
                StopCoroutine(coroutineMatchSkill);

            if (nb > 0)
            {
                matchSkillText.enabled = true;
                stopCoroutine = false;
                coroutineMatchSkill = DisplayMatchSkill(nb);
                StartCoroutine(coroutineMatchSkill);
            }
            else
            {
                coroutineMatchSkill = null;
                stopCoroutine = true;
                matchSkillText.enabled = false;
            }
        }

        /// <summary>
        /// The colour is white for nb 1 and red for any other value. timer starts at 0, so the
        /// first frame flips direction to fading out for 1 second; later flips alternate between
        /// 1.5 seconds of fading in and 1 second of fading out, with alpha moving by Time.deltaTime
        /// each frame.
        /// </summary>
        IEnumerator DisplayMatchSkill(int nb)
        {
            matchSkillText.enabled = true;
            Color color;
            if (nb == 1)
                color = new Color(1, 1, 1, 1);
            else
                color = new Color(1, 0.2f, 0.2f, 1);

            float timer = 0;
            bool direction = true;

            // The flag ends the loop only while the coroutine still runs; after StopCoroutine the
            // final statement never executes, which is why MatchSkillActivate disables the text
            // itself.
            while (!stopCoroutine)
            {
                timer -= Time.deltaTime;
                if (timer <= 0)
                {
                    timer = (float)(1);
                    direction = !direction;
                    if (direction == true)
                        timer += (float)(0.5f);
                }
                if (direction)
                    color.a += Time.deltaTime;
                else
                    color.a -= Time.deltaTime;
                matchSkillText.color = color;
                yield return null;
            }

            matchSkillText.enabled = false;
        }
    }
}
