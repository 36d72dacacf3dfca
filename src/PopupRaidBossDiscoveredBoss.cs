/*
 * Shows the raid boss a quest has just dropped. The character ID, HP and level come from
 * QuestManager's current quest loot, and the art and name come from CharacterManager and the
 * localization terms. When the close animation ends, control passes back to the auto quest result
 * page if MenuManager has one, otherwise to the mission rewards page.
 */
namespace BraneBex
{
	using CotcSdk;
	using Fabric.Crashlytics;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	public class PopupRaidBossDiscoveredBoss : Popup
	{
		public Image bossFull; 
		public TMP_Text bossName;
		public TMP_Text bossLevel;
		public TMP_Text bossHP;
		public Animator levitationAnimator;

		public static string scene = "Popup_RAID_BOSS_DISCOVERED_BOSS";

		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();
			// Stays off until Enter finds a character with levitation.
			levitationAnimator.enabled = false;
		}

		public override void Enter()
		{
			base.Enter();
			CharacterManager.Character Merc = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == Singleton<QuestManager>.Instance.mActualQuestLoots.lootRaidBossCharacterID);
			// For an unknown ID, this reports to Crashlytics and unlocks the menu, and the fields
			// keep whatever they showed before.
			if (Merc == null)
			{
				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Display Raid Boss Discovered", "Character not found " + Singleton<QuestManager>.Instance.mActualQuestLoots.lootRaidBossCharacterID, string.Empty);
				Singleton<MenuManager>.Instance.UnlockMenu();
				return;
			}
			// IDs are zero-padded: 7 gives the sprite "character_00007" and the term
			// "merc_name_07".
			bossFull.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Merc.merc_id.ToString("D5"));
			bossName.text = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_"+Merc.merc_id.ToString("D2"));

			float HP = Singleton<QuestManager>.Instance.mActualQuestLoots.lootRaidBossHP;
			// The stored HP value is shown as is, with "M" appended.
			bossHP.text = HP + "M";

			bossLevel.text = "" + Singleton<QuestManager>.Instance.mActualQuestLoots.lootRaidBossLevel;

			if (Merc.merc_levitation == 1)
			{
				levitationAnimator.enabled = true;
			}
			else
			{
				levitationAnimator.enabled = false;
			}
			// The menu is unlocked on this path as well as on the failure path.
			Singleton<MenuManager>.Instance.UnlockMenu();
		}

		public void close()
		{
			Singleton<MenuManager>.Instance.HidePopup(this, false, null);
		}

		public override void AnimationClosedEnded()
		{
			base.AnimationClosedEnded();
			AutoQuestResultPageDrop questResult = (AutoQuestResultPageDrop)Singleton<MenuManager>.Instance.GetMenu(nameof(AutoQuestResultPageDrop));
			if (questResult == null)
				{
				QuestResultPageDrop questResultPageDrop = (QuestResultPageDrop)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_MISSION_REWARDS);
				questResultPageDrop.ComeFromRaidBossDiscovered();
				}
			else
				{
					questResult.ComeFromRaidBossDiscovered();
				}
		}
	}
}
