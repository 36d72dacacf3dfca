/*
 * Keeps the mercenary definition table loaded from the game's cloud storage and answers questions
 * about evolution chains built from next_evo links. LoadAttributes fetches the stored value and
 * SetCharacters parses it into the characters list. Every lookup method then searches that list,
 * so they depend on a successful load first. Chains are walked forward through next_evo, and
 * backward by finding the entry whose next_evo points at the current id. LockUnlockMercenary sends
 * a server batch and copies the returned lock flag into the player's mercenary list.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;
using CotcSdk;
using System;
using BraneBex;
using Fabric.Crashlytics;

namespace BraneBex
{
    public class CharacterManager : Singleton<CharacterManager>
    {
        /// <summary>
        /// One row of the definition table, filled by JsonMapper matching each JSON key to the
        /// property of the same name. In the walks below, a next_evo of 0 or equal to the row's own
        /// merc_id ends the chain.
        /// </summary>
        public class Character
        {
			public int merc_id {get;set;}
			public int starter_character {get;set;}
			public int faction {get;set;}
			public int merc_rarity {get;set;}
			public int merc_power {get;set;}
			public int class_id {get;set;}
			public string merc_evo {get;set;}
			public int next_evo {get;set;}
			public int merc_base_hp {get;set;}
			public int merc_base_atk {get;set;}
			public int merc_base_spd {get;set;}
			public int merc_skill_id1 {get;set;}
			public int merc_skill_id2 {get;set;}
			public int skill_size {get;set;}
            public string asset_bundle {get;set;}
			public int m_weapon_family1 {get;set;}
			public int m_weapon_family2 {get;set;}
			public string weapon_code {get;set;}
			public float merc_base_proc_value
			{ get; set; }
			public int skill2_timing { get; set; }
			public int merc_levitation { get; set; }
            public int merc_cost { get; set; }
        }
		
        /// <summary>
        /// Replaced only when SetCharacters parses without error, so a failed parse leaves the
        /// earlier list (or null) in place.
        /// </summary>
        public List<Character> characters;
		public float yScrollListPosition;

        public override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// cbk gets false when the fetch fails and the parse result when it succeeds, so true means
        /// the list was actually replaced; a null cbk is allowed.
        /// </summary>
        public void LoadAttributes(Callback_OperationDone cbk)
        {
            Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCUserKeysStorage.CHARACTERS)
                .Catch(ex =>
                {
                    CotcException e = (CotcException)ex;
                    Utility.LogError("Failed to login: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                    if (cbk != null)
                    {
                        cbk.Invoke(false);
                    }
                })
                .Done(result =>
                {
                    // The stored value sits under result["result"][key] and SetCharacters expects
                    // it to be a JSON string.
                    bool dataParsed = SetCharacters(result["result"][CotCUserKeysStorage.CHARACTERS]);

                    if (cbk != null)
                    {
                        cbk.Invoke(dataParsed);
                    }
                });
        }

        /// <summary>
        /// Any exception, whether from the string cast or from deserializing, triggers
        /// WaitForConnection, is logged and reported to Crashlytics under the current environment's
        /// name, and makes the method return false.
        /// </summary>
        public bool SetCharacters(Bundle _datas)
        {
			try
			{
                characters = JsonMapper.ToObject<List<Character>>((string)_datas);
				return true;
			}
			catch(Exception ex)

            {
                Singleton<GameManager>.Instance.WaitForConnection(null);
				Utility.LogError("Error :" + ex.Message);
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Characters", "Parse Error " + ex.Message, ex.StackTrace);
                return false;
			}
		}

        public void LockUnlockMercenary(int mercenaryId)
        {
            // The menu stays locked while the request runs and is unlocked only in the Done
            // handler below.
            Singleton<MenuManager>.Instance.LockMenu();

            Bundle data = Bundle.CreateObject();
            data["mercenaryID"] = mercenaryId;
        data["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run("lockUnlockMercenary", data)
				.Catch(ex =>
	           {
					CotcException e = (CotcException)ex;
					Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
                    // On failure the player goes through WaitForConnection, whose callback then
                    // opens the Support popup.
                    Singleton<GameManager>.Instance.WaitForConnection(delegate
                        {
                       Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name,false, null); });
					Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Lock Unlock Merc", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
               })
				.Done(result =>
				{
                Singleton<MenuManager>.Instance.UnlockMenu();

                // Only code 200 updates local state: the user's mercenary with this ID takes the
                // server's isLocked value, and the menu content is refreshed to show it; any other
                // code goes to WaitForConnection with no callback.
                if (result["code"] == 200)
                {
                    Singleton<PersistentDatasManager>
                        .Instance.mUserMercenaries
                        .Find(Item => Item.ID == mercenaryId).isLocked = result["isLocked"];
                        Singleton<MenuManager>.Instance.UpdateContent();
                    }
                    else
                    {
                        Singleton<GameManager>.Instance.WaitForConnection(null );
                    }
                });
        }
		
		
        /// <summary>
        /// get the maximum evolution for characterId
        /// </summary>
        public string GetMaxEvo(int characterId)
        {
            Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterId);
            if (character == null)
            {
                return "base";
            }
            string maxEvo = "base";
            int loopSafe = 10;

            while (character != null)
            {
                maxEvo = character.merc_evo;

                if (character.next_evo == character.merc_id)
                {
                    break;
                }
                
                // If next_evo names no entry (for example 0), Find returns null and the loop ends,
                // keeping the last label found; ten hops at most.
                character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == character.next_evo);
                loopSafe--;
                if(loopSafe <= 0)
                {
                    Utility.LogError("Mercenary evo error");
                    break;
                }
            }
            return maxEvo;
        }
		
        /// <summary>
        /// The list always starts with characterId itself, even if it is unknown. It then walks
        /// forward from the chain's base and adds each id it has not seen yet, stopping at a
        /// next_evo of 0 or less, a self-link, or a missing entry.
        /// </summary>
        public List<int> GetAllEvoIds(int characterId)
        {         
            List<int> list = new List<int>() { characterId };
            Character character = GetBaseEvo(characterId);
            if (character != null)
            {
                if (!list.Contains(character.merc_id))
                {
                    list.Add(character.merc_id);
                }

                while (character.next_evo > 0 && character.next_evo != character.merc_id)
                {
                    character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == character.next_evo);

                    if (character != null)
                    {
                        if (!list.Contains(character.merc_id))
                        {
                            list.Add(character.merc_id);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return list;
        }
		
        /// <summary>
        /// get the maximum evolution for Items.characterId
        /// </summary>
        public Character GetCharacterMaxEvo(int characterId)
        {
            Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterId);
            if (character == null)
            {
                return null;
            }

            int loopSafe = 10;
            while (character.next_evo != 0)
            {
                if (character.next_evo == character.merc_id)
                {
                    break;
                }
                Character nextCharacter = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == character.next_evo);
                if (nextCharacter == null)
                {
                    break;
                }
                character = nextCharacter;
                loopSafe--;
				if(loopSafe <= 0)
				{
					Utility.LogError("Mercenary evo error");
					break;
				}
            }

            return character;
        }

        /// <summary>
        /// get the base evolution for  Items.characterId
        /// </summary>
        public Character GetBaseEvo(int characterId)
        {
            Character baseCharacter = characters.Find(Item => Item.merc_id == characterId);
            Character prevCharacter = GetPreviousEvo(characterId);
            int loopSafe = 10;
            while (prevCharacter != null && loopSafe > 0)
            {
                baseCharacter = prevCharacter;
                prevCharacter = characters.Find(Item => Item.next_evo == prevCharacter.merc_id);
                loopSafe--;
            }

            // The counter only reaches 0 after ten backward hops, so this logs when a chain has
            // that many predecessors, even if the walk ended on the tenth.
            if (loopSafe == 0)
            {
                Utility.LogError("Mercenary configuration error: " + characterId);
            }
            return baseCharacter;
        }

        /// <summary>
        /// return the previous Evo of the requested Evo
        /// </summary>
        public Character GetPreviousEvo(int characterId)
        {
            // List.Find returns the first entry whose next_evo equals the id, so if several rows
            // point to the same id, only the earliest in the list counts.
            return characters.Find(Item => Item.next_evo == characterId);
        }


        /// <summary>
        /// Compute the maximum stats of a mercenary depending on its furthest evolution
        /// </summary>
        public Bundle GetMaxStats(int characterId)
        {
            Bundle charStats = Bundle.CreateObject();
            charStats["ATK"] = 0;
            charStats["HP"] = 0;
            
            Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterId);
            if (character == null)
            {
                return charStats;
            }

            // first level stats
            charStats["ATK"] = character.merc_base_atk + 39 * (int)Singleton <PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryGainPerLevelUp"][character.class_id - 1]["merc_atk_increase"];
            charStats["HP"] = character.merc_base_hp + 39 * (int)Singleton<PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryGainPerLevelUp"][character.class_id - 1]["merc_hp_increase"];

            int loopSafe = 10;
            while (character.next_evo != 0)
            {
                if (character.next_evo == character.merc_id)
                {
                    break;
                }

                // Each further evolution multiplies the running total by 1.2 and floors it, then
                // adds 39 times the new stage's class gain; its own merc_base values are not used.
                // Continuing the example with a gain of 5 gives floor(295 × 1.2) = 354, and 354 +
                // 195 = 549.
                int atk = Mathf.FloorToInt((float)charStats["ATK"] * 1.2f);
                int hp = Mathf.FloorToInt((float)charStats["HP"] * 1.2f);

                character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == character.next_evo);

                // Because the multiplied values are only written after the next row is found, a
                // missing next_evo leaves the stats of the last found stage unscaled.
                if (character == null)
                {
                    break;
                }

                charStats["ATK"] = atk + 39 * (int)Singleton <PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryGainPerLevelUp"][character.class_id - 1]["merc_atk_increase"];
                charStats["HP"] = hp + 39 * (int)Singleton<PersistentDatasManager>.Instance.mMercenaryXpLevelUpConfig["MercenaryGainPerLevelUp"][character.class_id - 1]["merc_hp_increase"];

                loopSafe--;
                if (loopSafe <= 0)
                {
                    Utility.LogError("Mercenary evo error");
                    break;
                }
            }
            return charStats;
        }
    }
}
