/*
 * Runs a slider of featured mercenaries for the current raid boss event, driven by the id list in
 * the event's "edge_config". Before the slider moves, BeforeMoveToNext loads the full-size sprite
 * for the current index. Once the slider clamps, UpdateStats fills in name, job, faction, stats,
 * skills, stars and ATK multipliers for that index, then clears the sprite at the previous index.
 * OpenEdgeIcones and CloseEdgeIcones show and clear a grid with one icon per event mercenary.
 * Every method reads Singleton<RaidBossManager>.Instance.mRaidBossEvent each time it runs, and the
 * slider hides itself when that event is null.
 */
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using I2.Loc;
using Fabric;
using TMPro;
using System;


namespace BraneBex
{
	public class PackEdgeGachaSlider : PackMercGachaSlider
	{
		/// <summary>
		/// UpdateStats writes indices 0 to 3 unconditionally, so at least four entries are needed:
		/// 0 holds the rarity multiplier alone, and 1 to 3 hold it scaled by atk_bonus_2,
		/// atk_bonus_5 and atk_bonus_10.
		/// </summary>
		public TMP_Text[]   edgeBonus;
		public TMP_Text     edgeBaseATK;
		public GameObject   edgeIconesContainer;
		public ButtonCharacterList[]   edgeIcones;
		/// <summary>
		/// Indexed in step with edgeIcones by OpenEdgeIcones, so it needs at least as many entries
		/// as icons that get filled.
		/// </summary>
		public TMP_Text[]   edgeIconesBonus;

		public override void Start()
		{
			base.Start();

			edgeIconesContainer.SetActive(false);
			// Base Awake runs before Start and points sliderClamped at UpdateContent; this
			// replaces it, so clamping only refreshes stats and skips the tutorial-step visibility
			// check.
			clampSlider.sliderClamped = UpdateStats;
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// The slider bound is the smaller of the image count and the id count; for
				// example, 5 images and 3 ids give max 3.
				int tmpMax = Math.Min(mercFull.Length, (int)Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().Count);
				clampSlider.max = tmpMax;
				UpdateStats();

				System.DateTime end = BraneBex.Utility.FromUnixTime((long)Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_end_date"]);
				System.DateTime start = BraneBex.Utility.FromUnixTime((long)Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_start_date"]);
				if(timeLeft != null)
				{
					// Shows month/day without year or zero padding, for example "3/5 - 3/12".
					timeLeft.text = start.Month+"/"+start.Day+" - "+end.Month+"/"+end.Day;
				}
			}
		}

		public override void UpdateStats()
		{
			CharacterManager.Character mercMax = null;
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// Recomputed on every call from the current event, and the method returns early
				// when the index is at or past the bound, so the previous display stays as it was.
				int tmpMax = Math.Min(mercFull.Length, (int)Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().Count);
				clampSlider.max = tmpMax;
				if(tmpMax <= clampSlider.currentIndex)
					return;

				int mercId = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"][clampSlider.currentIndex];
				mercMax = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
				if (mercMax != null)
				{
					// D2 pads the id to two digits, so 7 gives the term
					// "Mercenaries/merc_name_07".
					mercName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_"+mercMax.merc_id.ToString("D2"));
					if(pictoJob != null)
					{
						pictoJob.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_"+mercMax.class_id);
					}
					if(pictoFaction != null)
					{
						pictoFaction.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_"+mercMax.faction);
					}
					if(factionName != null)
					{
						factionName.text = LocalizationManager.GetTermTranslation("faction_"+mercMax.faction);
					}
					if(jobName != null)
					{
						jobName.text = LocalizationManager.GetTermTranslation("class_"+mercMax.class_id);
					}
					Bundle tmpBundle = Singleton<CharacterManager>.Instance.GetMaxStats(mercMax.merc_id);
					// "N00" formats with group separators and no decimals in the culture from
					// Utility, for example 12345 as "12,345" in en-US.
					ATK.text = tmpBundle["ATK"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());
					HP.text = tmpBundle["HP"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());
					SPD.text = mercMax.merc_base_spd.ToString();
					if(mercMax.merc_skill_id1 != 0)
					{
						skill1.SetActive(true);
						skill1Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_"+mercMax.merc_skill_id1);
					}
					else
					{
						skill1.SetActive(false);
					}
					if(mercMax.merc_skill_id2 != 0)
					{
						skill2.SetActive(true);
						skill2Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_"+mercMax.merc_skill_id2);
					}
					else
					{
						skill2.SetActive(false);
					}

					if(powerStars != null)
					{
						// Child i is active only when i < merc_power; for example, power 3 with
						// five children turns on children 0 to 2.
						for(var i = powerStars.childCount - 1; i >= 0; i--)
						{
							var child = powerStars.GetChild(i);
							if(i < mercMax.merc_power)
								child.gameObject.SetActive(true);
							else
								child.gameObject.SetActive(false);	
						}
					}
					if(mercMax.merc_levitation == 1)
					{
						levitationAnimator.enabled = true;
					}
					else
					{
						levitationAnimator.enabled = false;
					}

					// Rarity 2, 3 or 4 takes its multiplier from edge_config, falling back to 1
					// when the key is absent; any other rarity keeps 10.
					float edgeBonusATK = 10f;
					if(mercMax.merc_rarity == 2)
					{
						edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["rare_attack_multiplier"].AsFloat(1f);
					}
					else if(mercMax.merc_rarity == 3)
					{
						edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["epic_attack_multiplier"].AsFloat(1f);
					}
					else if(mercMax.merc_rarity == 4)
					{
						edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["leg_attack_multiplier"].AsFloat(1f);
					}

					// Each tier label is the tier bonus times the rarity multiplier; for example,
					// atk_bonus_5 = 1.5 with multiplier 2 formats 3 with one decimal place.
					edgeBonus[3].text = "x" + Utility.FloatToString(Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["atk_bonus_10"].AsFloat(1f) * edgeBonusATK, 1);
					edgeBonus[2].text = "x" + Utility.FloatToString(Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["atk_bonus_5"].AsFloat(1f) * edgeBonusATK, 1);
					edgeBonus[1].text = "x" + Utility.FloatToString(Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["atk_bonus_2"].AsFloat(1f) * edgeBonusATK, 1);
					edgeBonus[0].text = "x" + Utility.FloatToString(edgeBonusATK, 1);

					edgeBaseATK.text = "x" + Utility.FloatToString(edgeBonusATK, 1);
				}
				// Runs even when the character lookup failed, so only the image filled by
				// BeforeMoveToNext for the new index keeps a sprite.
				mercFull[clampSlider.previousIndex].sprite = null;
			}
			else
				gameObject.SetActive(false);
		}

		public override void UpdateContent()
		{
			// Hidden while there is no raid boss event or the tutorial has not reached
			// GET_FIRST_RECRUIT.
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent == null || TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.GET_FIRST_RECRUIT)
			{
				gameObject.SetActive(false);
				return;
			}
			else if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null || TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.GET_FIRST_RECRUIT)
			{
				gameObject.SetActive(true);
			}
			UpdateStats();
		}

		public override void BeforeMoveToNext()
		{
			CharacterManager.Character mercMax = null;
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				int mercId = 0;
				// The id is read at the current index before the slider moves; ids of 0 or below
				// load no sprite.
				mercId = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"][clampSlider.currentIndex];
				if(mercId > 0)
				{
					mercMax = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
					if(mercMax != null)
					{
						mercFull[clampSlider.currentIndex].enabled = true;
						// D5 pads the id, so 42 requests "character_00042".
						mercFull[clampSlider.currentIndex].sprite = Singleton<ResourceManager>.Instance.GetSprite("character_"+mercMax.merc_id.ToString("D5"));
					}
				}

				clampSlider.enabled = true;
				// The slider is re-enabled with auto slide on every time, including when no sprite
				// was loaded.
				clampSlider.autoSlideOn = true;

			}
		}

		public void OpenEdgeIcones()
		{
			edgeIconesContainer.SetActive(true);

			for(int i = 0; i < edgeIcones.Length; i++)
			{
				// Every slot is hidden first, so slots past the id count, and slots whose lookup
				// returns null, stay hidden.
				edgeIcones[i].transform.parent.gameObject.SetActive(false);
			}

			CharacterManager.Character tmpHero = null;
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				int tmpLength = Math.Min(edgeIcones.Length, (int)Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().Count);
				for(int i = 0; i < tmpLength; i++)
				{
					int mercId = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"][i];
					tmpHero = null;
					tmpHero = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
					if(tmpHero != null )
					{
						float edgeBonusATK = 10f;
						if(tmpHero.merc_rarity == 2)
						{
							// The fallback here is 0, whereas UpdateStats falls back to 1 for the
							// same keys.
							edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["rare_attack_multiplier"].AsFloat(0f);
						}
						else if(tmpHero.merc_rarity == 3)
						{
							edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["epic_attack_multiplier"].AsFloat(0f);
						}
						else if(tmpHero.merc_rarity == 4)
						{
							edgeBonusATK = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["leg_attack_multiplier"].AsFloat(0f);
						}

						edgeIcones[i].transform.parent.gameObject.SetActive(true);
						edgeIcones[i].gameObject.SetActive(true);
						edgeIcones[i].UpdateInfos(tmpHero, false, false, true, true, false, 10);
						edgeIcones[i].canPress = true;
						// Every icon shows the level text "40" whatever UpdateInfos set.
						edgeIcones[i].levelCentered.text = "40";
						// Uses plain float concatenation, not FloatToString, so 1.5 shows as
						// "x1.5" in the current culture's format.
						edgeIconesBonus[i].text = "x" + edgeBonusATK;
					}
				}
			}
		}

		public void CloseEdgeIcones()
		{
			edgeIconesContainer.SetActive(false);

			for(int i = 0; i < edgeIcones.Length; i++)
			{
				// Drops the sprite each icon held, even for icons that were never filled.
				edgeIcones[i].icon.sprite = null;
			}
		}
    }
}
