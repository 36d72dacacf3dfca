/*
 * Raid boss version of the fight screen built on FightMenu2. Enter changes the global
 * Time.timeScale and sets fight state 9, and Leave restores the time scale. Once the fight is
 * ready, Update handles state 9 a single time: it shows a strength multiplier, combined with
 * ATKBonus, over every mercenary, then moves to state 8. ActiveFXBonus recalculates ATKBonus from
 * the boss's rising-break and combo data. StartTurn updates the turn counter, and
 * PrepareToResultPhase picks a fled, defeated or victory ending.
 */
using System.Collections;
using CotcSdk;
using I2.Loc;
using UnityEngine;

namespace BraneBex
{
	public class RaidBossFight : FightMenu2
	{
		public static string scene = "Page_RAID_BOSS_FIGHT";

		public GameObject turnContainer;

		public TMPro.TMP_Text nbTurns;

		public GameObject fledContainer;

		public GameObject risingBreak;

		public TMPro.TMP_Text risingBreakText;

		public GameObject comboBonus;

		public TMPro.TMP_Text comboText;

		public float timeATKBonusAnim = 2f;

		/// <summary>
		/// Product of the rising-break and combo multipliers; 1 means no bonus.
		/// </summary>
		private float ATKBonus = 1f;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
			comboBonus.SetActive(value: false);
			risingBreak.SetActive(value: false);
		}

		public override void Enter()
		{
			base.Enter();
			fledContainer.SetActive(value: false);
			turnContainer.SetActive(value: false);
			mFightState = 9;
			// Time.timeScale is global and also scales WaitForSeconds, so it is restored to 1 in
			// Leave.
			Time.timeScale = fightSpeed;
		}

		public override void Leave()
		{
			base.Leave();
			Time.timeScale = 1f;
		}

		protected override IEnumerator StartTurn(QuestManager.FightTurnDescription fightTurnDescription)
		{
			// The turn counter hidden in Enter is revealed only while the fight state is 2.
			if (mFightState == 2 && !turnContainer.activeSelf)
			{
				turnContainer.SetActive(value: true);
			}
			// Shows the action index counting from 1, so index 0 displays "1".
			nbTurns.text = string.Empty + (mCurrentActionIndex + 1);
			yield return StartCoroutine(base.StartTurn(fightTurnDescription));
		}

		protected override void PrepareToResultPhase()
		{
			base.PrepareToResultPhase();
			if (!haveWin)
			{
				QuestManager.ActualSubQuestCharacters actualSubQuestCharacters = Singleton<RaidBossManager>.Instance.mRaidBossFight.resultCharacters.Find((QuestManager.ActualSubQuestCharacters Item) => Item.HP > 0);
				// A loss with a surviving ally at action index 5 is shown as the boss fleeing; any
				// other loss shows the defeated text.
				if (actualSubQuestCharacters != null && mCurrentActionIndex == 5)
				{
					fledContainer.SetActive(value: true);
					bosses[1].movementAnim.SetTrigger("BossFled");
					Singleton<SoundManager>.Instance.PlaySingle(SFXLostFight);
				}
				else
				{
					phaseText.text = LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_DEFEATED");
					Singleton<SoundManager>.Instance.PlaySingle(SFXLostFight);
				}
			}
			else if (resultEnemies[0].HP > 0)
			{
				fledContainer.SetActive(value: true);
				bosses[1].movementAnim.SetTrigger("BossFled");
				Singleton<SoundManager>.Instance.PlaySingle(SFXLostFight);
			}
			else
			{
				phaseText.text = LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_VICTORY");
				Singleton<SoundManager>.Instance.PlaySingle(SFXWinFight);
			}
		}

		protected override IEnumerator ActiveFXBonus()
		{
			yield return new WaitForSeconds(1f);
			// Selects the boss entry whose ID and firstGamerID match the current RaidBossDetails.
			Bundle bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().Find((Bundle Item) => Item["ID"] == RaidBossDetails.bossID && Item["firstGamerID"] == RaidBossDetails.ownerID);
			ATKBonus = 1f;
			// The rising-break bonus applies only while the break end date is later than the
			// server time.
			if (bossObject["breakEndDate"] > Singleton<GameManager>.Instance.mServerTime)
			{
				risingBreak.SetActive(value: true);
				ATKBonus = Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["rib_atk_bonus"];
				risingBreakText.text = LocalizationManager.GetTermTranslation("UI/TEXT_ATTACK") + " x" + Utility.FloatToString(ATKBonus, 1);
				yield return new WaitForSeconds(timeATKBonusAnim);
				risingBreak.SetActive(value: false);
			}
			float comboATKBonus = 1f;
			// If the combo is at or above the maximum it gets the 100 bonus, at or above half the
			// maximum the 50 bonus, otherwise 1. For example, with a maximum of 100, a combo of 60
			// gets combo_50_atk_bonus.
			if (bossObject["combo"].AsInt() >= Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"].AsInt())
			{
				comboATKBonus = Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_100_atk_bonus"].AsFloat();
			}
			else if (bossObject["combo"].AsFloat() >= Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_max_value"].AsFloat() * 0.5f)
			{
				comboATKBonus = Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["combo_50_atk_bonus"].AsFloat();
			}
			// For example, a break bonus of 1.5 and a combo bonus of 2 give ATKBonus 3.
			ATKBonus *= comboATKBonus;
			if (comboATKBonus > 1f)
			{
				comboBonus.SetActive(value: true);
				comboText.text = LocalizationManager.GetTermTranslation("UI/TEXT_ATTACK") + " x" + Utility.FloatToString(comboATKBonus, 1);
				yield return new WaitForSeconds(timeATKBonusAnim);
			}
			comboBonus.SetActive(value: false);
			risingBreak.SetActive(value: false);
		}

		public override void Update()
		{
			base.Update();
			if (!mIsReady)
			{
				return;
			}
			if (mFightState == 9)
			{
				// The key uses lastAttackStrength + 1, so strength 0 reads "strength_atk_bonus_1".
				// For example, 1.2 × ATKBonus 1.5 gives 1.8. The value is shown only when it is
				// above 1.
				float num = Singleton<RaidBossManager>.Instance.mRaidBossEvent["bonus_config"]["strength_atk_bonus_" + (Singleton<RaidBossManager>.Instance.lastAttackStrength + 1)] * ATKBonus;
				if (num > 1f)
				{
					foreach (SlotFightCutItem mercenary in mercenaries)
					{
						mercenary.textPoints.text = "ATK \nx" + Utility.FloatToString(num, 1);
						mercenary.hitPointsAnimator.SetTrigger("ShowHitPoints");
					}
				}
				// Moving to state 8 makes this display happen once per entry into state 9.
				mFightState = 8;
			}
		}
	}
}
