/*
 * Runs a slider over the mercenaries of the featured hero pack held by
 * Singleton<EventManager>.Instance.mHeroPackFeatured. It keeps the base Awake wiring, so clamping
 * calls UpdateContent, which fills the detail fields for the current index and clears the previous
 * index's sprite. BeforeMoveToNext loads the next full-size sprite and stores the pack id in user
 * data. OpenIcones fills one icon grid with the featured pack first, then the hero-of-the-day
 * list, and CloseIcones hides the grid and clears the icon sprites.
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
	public class PackHeroGachaSlider : PackMercGachaSlider
	{
		public GameObject   mercIconesContainer;
		public ButtonCharacterList[]   mercIcones;

		public override void Start()
		{
			base.Start();
			if(Singleton<EventManager>.Instance.mHeroPackFeatured != null)
			{
				// For example, 4 images and 6 featured ids give max 4.
				int tmpMax = Math.Min(mercFull.Length, Singleton<EventManager>.Instance.mHeroPackFeatured.merc_id.Count);
				clampSlider.max = tmpMax;

				DateTime end = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroPackFeatured.feat_pack_end_date);
				DateTime start = Utility.FromUnixTime(Singleton<EventManager>.Instance.mHeroPackFeatured.feat_pack_start_date);
				// Month/day range without year, for example "3/5 - 3/12".
				timeLeft.text = start.Month+"/"+start.Day+" - "+end.Month+"/"+end.Day;
			}
		}

		public override void UpdateContent()
		{
			CharacterManager.Character mercMax = null;
			if(Singleton<EventManager>.Instance.mHeroPackFeatured != null)
			{
				gameObject.SetActive(true);
				// Indexes merc_id with the slider position; the bound set in Start is what keeps
				// this inside both lists.
				int mercId = Singleton<EventManager>.Instance.mHeroPackFeatured.merc_id[clampSlider.currentIndex];
				mercMax = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
				if (mercMax != null)
				{
					mercName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_"+mercMax.merc_id.ToString("D2"));
					pictoJob.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_"+mercMax.class_id);
					pictoFaction.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_"+mercMax.faction);
					factionName.text = LocalizationManager.GetTermTranslation("faction_"+mercMax.faction);
					jobName.text = LocalizationManager.GetTermTranslation("class_"+mercMax.class_id);
					Bundle tmpBundle = Singleton<CharacterManager>.Instance.GetMaxStats(mercMax.merc_id);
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
					// Child i is active only when i < merc_power; for example, power 2 activates
					// children 0 and 1.
					for(var i = powerStars.childCount - 1; i >= 0; i--)
					{
						var child = powerStars.GetChild(i);
						if(i < mercMax.merc_power)
							child.gameObject.SetActive(true);
						else
							child.gameObject.SetActive(false);	
					}
					if(mercMax.merc_levitation == 1)
					{
						levitationAnimator.enabled = true;
					}
					else
					{
						levitationAnimator.enabled = false;
					}
				}

				// Runs even when the lookup failed, leaving only the image that BeforeMoveToNext
				// filled.
				mercFull[clampSlider.previousIndex].sprite = null;
			}
			else
				gameObject.SetActive(false);
		}

		public override void BeforeMoveToNext()
		{
			CharacterManager.Character mercMax = null;
			if(Singleton<EventManager>.Instance.mHeroPackFeatured != null)
			{
				int mercId = 0;
				mercId = Singleton<EventManager>.Instance.mHeroPackFeatured.merc_id[clampSlider.currentIndex];
				if(mercId > 0)
				{
					mercMax = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
					if(mercMax != null)
					{
						mercFull[clampSlider.currentIndex].enabled = true;
						mercFull[clampSlider.currentIndex].sprite = Singleton<ResourceManager>.Instance.GetSprite("character_"+mercMax.merc_id.ToString("D5"));
					}
				}

				// The featured pack id is written to user data each time the slider is about to
				// move, not only on the first move.
				Singleton<PersistentDatasManager>.Instance.userDatas["hero_pack_featured_id"] = Singleton<EventManager>.Instance.mHeroPackFeatured.feat_pack_id;			

				clampSlider.enabled = true;
				clampSlider.autoSlideOn = true;
			}
		}

		public void OpenIcones()
		{
			mercIconesContainer.SetActive(true);

			int i = 0;

			// Every slot starts hidden; the passes below turn on only the slots they fill.
			for(i = 0; i < mercIcones.Length; i++)
			{
				mercIcones[i].transform.parent.gameObject.SetActive(false);
			}

			CharacterManager.Character tmpHero = null;
			i = 0;
			if(Singleton<EventManager>.Instance.mHeroPackFeatured != null )
			{
				// The featured pass uses slot i for id i, so a null lookup leaves a hidden gap at
				// that slot.
				int tmpLength = Math.Min(mercIcones.Length, Singleton<EventManager>.Instance.mHeroPackFeatured.merc_id.Count);
				for(i = 0; i < tmpLength; i++)
				{
					int mercId = Singleton<EventManager>.Instance.mHeroPackFeatured.merc_id[i];
					tmpHero = null;
					tmpHero = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
					if(tmpHero != null )
					{
						mercIcones[i].transform.parent.gameObject.SetActive(true);
						mercIcones[i].gameObject.SetActive(true);
						mercIcones[i].UpdateInfos(tmpHero, false, false, true, true, false, 10);
						mercIcones[i].canPress = true;
						mercIcones[i].levelCentered.text = "40";
					}
				}
				// Pads up to slot 8 with visible but empty frames, so the hero-of-the-day entries
				// start at slot 8. For example, 3 featured ids fill slots 0 to 2, and slots 3 to 7
				// become blanks.
				for(; i < 8; i++)
				{
					mercIcones[i].transform.parent.gameObject.SetActive(true);
					mercIcones[i].gameObject.SetActive(false);
				}
			}

			if(Singleton<EventManager>.Instance.mHeroDay != null)
			{
				// If no featured pack is set, i is still 0 and the hero-of-the-day list starts at
				// slot 0.
				int tmpLength = Math.Min(mercIcones.Length - i, Singleton<EventManager>.Instance.mHeroDay.merc_id.Count);
				for(int j = 0; j < tmpLength; j++)
				{
					int mercId = Singleton<EventManager>.Instance.mHeroDay.merc_id[j];
					tmpHero = null;
					tmpHero = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);
					if(tmpHero != null )
					{
						mercIcones[i].transform.parent.gameObject.SetActive(true);
						mercIcones[i].gameObject.SetActive(true);
						mercIcones[i].UpdateInfos(tmpHero, false, false, true, true, false, 10);
						mercIcones[i].canPress = true;
						mercIcones[i].levelCentered.text = "40";
						// Slot i only advances when a character was found, so failed lookups leave
						// no gap here, and fewer than tmpLength slots may end up filled.
						i++;
					}
				}
			}
		}

		public void CloseIcones()
		{
			mercIconesContainer.SetActive(false);

			for(int i = 0; i < mercIcones.Length; i++)
			{
				// Clears every icon's sprite, including blank and unused ones.
				mercIcones[i].icon.sprite = null;
			}
		}
    }
}
