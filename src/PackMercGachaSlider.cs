/*
 * Base MonoBehaviour for the pack sliders, holding the shared detail widgets and the ClampSlider.
 * Awake connects the slider's callbacks to the virtual hooks, which do nothing here and are filled
 * in by subclasses.
 */
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using I2.Loc;
using Fabric;
using TMPro;


namespace BraneBex
{
	public class PackMercGachaSlider : MonoBehaviour
	{
		public Image[] mercFull;
		public Image pictoFaction;
		public Text factionName;
		public Image pictoJob;
		public Text jobName;
		public Text mercName;
		public Transform powerStars;
		public Text ATK;
		public Text HP;
		public Text SPD;
		public GameObject   skill1;
		public GameObject   skill2;
		public Text   skill1Title;
		public Text   skill2Title;
		public Animator levitationAnimator;
		public ClampSlider clampSlider;
		public Text timeLeft;

		public void Awake()
		{
			if(clampSlider != null)
			{
				// Awake runs before any Start, so a subclass can replace these delegates in Start,
				// as PackEdgeGachaSlider does.
				clampSlider.sliderClamped = UpdateContent;
				clampSlider.beforeSliderMove = BeforeMoveToNext;
			}
		}

		public virtual void Start()
		{
			
		}

		public virtual void UpdateStats(){}

		public virtual void UpdateImage(Image merc, int index)
		{

		}

		public virtual void UpdateContent()
		{

		}

		public virtual void BeforeMoveToNext()
		{
			
		}


    }
}
