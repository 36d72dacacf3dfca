/*
 * Displays one combatant in a fight slot: its portrait, its faction art, status and passive
 * pictos, and a life slider on a 0–1 scale that moves toward a target value. SetLife turns raw HP
 * into a target fraction and a signed fill speed, and the UpdateLife coroutine moves the slider
 * toward that target each frame. Attack, PassiveSkillFX and WeMustDie are coroutines that poll
 * private flags, which the Notify methods set, and Attack hands the turn back to fightMenu at its
 * end. Awake needs mercLife and movementAnim. FirstInit needs slotFx and must run before Init or
 * Attack, because they use the animators it looks up.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

namespace BraneBex
{

	public class SlotFightCutItem : MonoBehaviour
	{
		public Image mercSprite;
		public Slider mercLife;
		[Tooltip("Coef multiplicateur pour le remplissage de la jauge. 1 = 1 seconde pour remplir ou vider la jauge")]
		public float speedIncLife = 1;
		/// <summary>
		/// Raw HP that maps to a full slider and the divisor in SetLife. UpdateInfos sets it from
		/// initialHP, and SetLife can raise it.
		/// </summary>
		public long initialLifeValue = 1;

		public FightMenu2 fightMenu { get; set; }

		public Image factionStroke1;
		public Image factionBase1;
		public Image factionPicto1;

		public Image factionStroke2;
		public Image factionBase2;
		public Image factionPicto2;

		public GameObject pictoBuffHPStats;
		public GameObject pictoBuffATKStats;
		public GameObject pictoBuffSPDStats;

		public GameObject pictoDebuffHPStats;
		public GameObject pictoDebuffATKStats;
		public GameObject pictoDebuffSPDStats;

		public GameObject pictoPassiveImmuneDisable;
		public GameObject pictoPassiveImmuneMC;
		public GameObject pictoPassiveImmuneTechSkill;
		public GameObject pictoPassiveImmunePoison;
		public GameObject pictoPassiveReduceDmg;
		public GameObject pictoPassiveRecoverHP;
		public GameObject pictoPassiveBuff;

		public GameObject pictoReducePhysicalDamage;
		public GameObject pictoReduceMagicalDamage;

		public GameObject pictoFreezed;
		public GameObject pictoPoison;
		public GameObject pictoPConfusion;
		public GameObject pictoMindControl;

		public GameObject pictoPassiveImmuneDebuffHP;
		public GameObject pictoPassiveImmuneDispell;

		public bool isBoss;
		/// <summary>
		/// Set by UpdateInfos and read only by UpdateColor for bosses.
		/// </summary>
		int faction = 0;

		/// <summary>
		/// Sign sets the slider's direction. It stays 0 until the first SetLife, so until then
		/// UpdateLife cannot move the slider.
		/// </summary>
		private float coeffSpeed = 0;
		public TMP_Text textPoints { get; set; }

		public Color greenLife;
		public Color redLife;
		private Image colorLifeImage;

		private bool notifyScaleReached = false;

		public Animator movementAnim;
		private bool notifyEndSkillActivation = false;
		/// <summary>
		/// True from the start of Attack until NotifyUnScaleEnded. WeMustDie will not begin its
		/// fade while it is set.
		/// </summary>
		private bool startAttack = false;

		/// <summary>
		/// Target slider value as a fraction of initialLifeValue, from 0 up to maxValue (1).
		/// </summary>
		public float lifeToValue { get; set; }

		/// <summary>
		/// Fraction of the bar lost by the latest decrease in SetLife.
		/// </summary>
		public float lastDamage { get; set; }

		private GameObject carapace;

		private CanvasGroup canvasGroup;

		public Animator fxAnim { get; set; }

		public Animator fxFreeze { get; set; }
		public GameObject fxFocus { get; set; }

		public Animator hitPointsAnimator { get; set; }

		public Animator buffDebuffTextAnimator { get; set; }
		public TMP_Text buffDebuffText { get; set; }

		public Animator fxMovementAnim { get; set; }

		private bool stopPoisonFX = false;
		/// <summary>
		/// SetLife sets this when a hidden (dead) slot gets life back, to end the WeMustDie and
		/// PoisonFx loops early.
		/// </summary>
		public bool quitCoroutine { get; set; }

		public IEnumerator updateLifeCoroutine;
		/// <summary>
		/// Lets WeMustDie run once per life. Only Init clears it.
		/// </summary>
		public bool havePlayMustDie = false;

		/// <summary>
		/// Fraction of maxValue that the slider must reach before WeMustDie starts its fade.
		/// </summary>
		public float valueTriggeredDeathAnim { get; set; }

		private bool notifyEndSkillAction = false;
		private bool notifyEndSimpleAttackAction = false;
		private bool notifyUnScaleEnded = false;

		public Transform slotFx { get; set; }

		public int internalID = -1;
		//--------------------------------------------------------------------------------------
		public void Awake()
		{
			quitCoroutine = false;
			// The fill image takes the colors set by UpdateColor. The canvas group fades
			// non-mercenary slots in WeMustDie.
			colorLifeImage = mercLife.fillRect.GetComponent<Image>();
			canvasGroup = this.movementAnim.GetComponent<CanvasGroup> ();
			lifeToValue = 1;
			lastDamage = 0;
			pictoBuffATKStats.SetActive (false);
			pictoBuffHPStats.SetActive (false);
			pictoBuffSPDStats.SetActive (false);
			pictoDebuffATKStats.SetActive (false);
			pictoDebuffHPStats.SetActive (false);
			pictoDebuffSPDStats.SetActive (false);
			pictoPassiveBuff.SetActive (false);
			pictoPassiveImmuneDisable.SetActive (false);
			pictoPassiveImmuneMC.SetActive (false);
			pictoPassiveImmunePoison.SetActive (false);
			pictoPassiveImmuneTechSkill.SetActive (false);
			pictoPassiveRecoverHP.SetActive (false);
			pictoPassiveReduceDmg.SetActive (false);
			pictoReducePhysicalDamage.SetActive (false);
			pictoReduceMagicalDamage.SetActive (false);
			pictoPoison.SetActive (false);
			pictoFreezed.SetActive (false);
			pictoPConfusion.SetActive (false);
			pictoMindControl.SetActive (false);
			pictoPassiveImmuneDebuffHP.SetActive (false);
			pictoPassiveImmuneDispell.SetActive (false);
		}
		//------------------------------------------------------------------------
		public void FirstInit()
		{
			// All paths are relative to slotFx, so slotFx must be assigned before this call.
			hitPointsAnimator = slotFx.Find ("HIT_PTS").GetComponent<Animator> ();
			textPoints = slotFx.Find ("HIT_PTS").GetComponentInChildren<TMP_Text> ();

			buffDebuffTextAnimator = slotFx.Find("SCALE/FX_SKILL/TEXT_BUFF_DEBUFF").GetComponent<Animator> ();
			buffDebuffText = buffDebuffTextAnimator.GetComponent<TMP_Text> ();

			fxMovementAnim = slotFx.Find ("SCALE").GetComponent<Animator> ();
			fxAnim = slotFx.Find ("SCALE/FX_SKILL").GetComponent<Animator> ();
			// Gives the FX animator's event relay a link back, so its animation events reach this
			// item's Notify methods.
			fxAnim.GetComponent<SlotFightFxAnimControl> ().mercenaryControl = this;

			fxFreeze = slotFx.Find ("SCALE/PERMANENT_FX_SKILL/FX_FREEZE").GetComponent<Animator> ();
			fxFocus = slotFx.Find ("SCALE/PERMANENT_FX_SKILL/FX_FOCUS_01").gameObject;
			carapace = slotFx.Find ("SCALE/PERMANENT_FX_SKILL/CARAPACE").gameObject;
		}

		//--------------------------------------------------------------------------------------
		public void Init()
		{
			lifeToValue = 1;
			lastDamage = 0;
			pictoBuffATKStats.SetActive (false);
			pictoBuffHPStats.SetActive (false);
			pictoBuffSPDStats.SetActive (false);
			pictoDebuffATKStats.SetActive (false);
			pictoDebuffHPStats.SetActive (false);
			pictoDebuffSPDStats.SetActive (false);
			pictoPassiveBuff.SetActive (false);
			pictoPassiveImmuneDisable.SetActive (false);
			pictoPassiveImmuneMC.SetActive (false);
			pictoPassiveImmunePoison.SetActive (false);
			pictoPassiveImmuneTechSkill.SetActive (false);
			pictoPassiveRecoverHP.SetActive (false);
			pictoPassiveReduceDmg.SetActive (false);
			pictoReducePhysicalDamage.SetActive (false);
			pictoReduceMagicalDamage.SetActive (false);
			pictoPoison.SetActive (false);
			pictoFreezed.SetActive (false);
			pictoPConfusion.SetActive (false);
			pictoMindControl.SetActive (false);
			pictoPassiveImmuneDebuffHP.SetActive (false);
			pictoPassiveImmuneDispell.SetActive (false);

			stopPoisonFX = false;
			this.canvasGroup.alpha = 1;
			// True means the slot is resting at its unscaled position.
			notifyUnScaleEnded = true;

			movementAnim.SetTrigger("Reset_Immediate");

			fxFocus.SetActive (false);
			fxFreeze.SetBool ("Freeze", false);
			fxFreeze.SetTrigger ("Reset_Immediate");
			hitPointsAnimator.SetTrigger ("Reset_Immediate");

			buffDebuffTextAnimator.SetTrigger ("Reset_Immediate");

			fxAnim.SetTrigger ("Reset_Immediate");

			// The slider always works in normalized units, so a full bar is 1 whatever the raw HP.
			mercLife.maxValue = 1;
			mercLife.value = mercLife.maxValue;
			startAttack = false;
			UpdateColor ();
			carapace.SetActive (false);
			Color t_color = new Color (1, 1, 1, 1);
			this.mercSprite.color = t_color;
			movementAnim.SetTrigger ("Reset_Immediate");
			
			mercLife.gameObject.SetActive (true);			
			// The portrait stays empty until UpdateInfos assigns one.
			mercSprite.sprite = null;
			quitCoroutine = false;
			havePlayMustDie = false;
		}
		//--------------------------------------------------------------------------------------
		public IEnumerator UpdateLife()
		{
			// Uses its own Time.time delta between iterations. The loop lasts as long as the
			// component is enabled.
			float lastTime = Time.time;
			float deltaTime = 0;
			while(this.enabled)
			{
				deltaTime = Time.time - lastTime;
				// Example: slider at 1, lifeToValue 0.4, coeffSpeed -1, speedIncLife 1. Each frame
				// subtracts deltaTime, so the bar takes about 0.6 s, and the clamp below stops it
				// exactly at 0.4 so the equality check then goes idle.
				if (lifeToValue != mercLife.value)
				{
					mercLife.value += speedIncLife * coeffSpeed * deltaTime;

					UpdateColor();
					if(coeffSpeed > 0)
					{
						if (mercLife.value > lifeToValue)
						{
							mercLife.value = lifeToValue;
						}
					}
					else
					{
						if (mercLife.value < lifeToValue)
						{
							mercLife.value = lifeToValue;
						}
					}
				}
				lastTime = Time.time;
				yield return null;
			}
		}
		//--------------------------------------------------------------------------------------
		public IEnumerator WeMustDie(bool isMercenary)
		{
			// A second call while the first is running or done leaves at once.
			if (havePlayMustDie) {
				yield break;
			}

			quitCoroutine = false;
			havePlayMustDie = true;

			float lastTime = Time.time;
			float deltaTime = 0;
			// Example: valueTriggeredDeathAnim 0 with maxValue 1 waits until the bar has drained
			// fully.
			float val = valueTriggeredDeathAnim * mercLife.maxValue;
			// Waits until the attack animation has finished, the bar has drained far enough, and
			// fightMenu reports the next turn.
			while (startAttack || mercLife.value > val || !fightMenu.getNotifyNextTurn) {
				yield return null;
			}
			// Safety cap of 10 seconds of fading.
			float limitTime = 10f;
			Color color = new Color(1, 1, 1, 1);
			float minAlpha = 0f;
			// Mercenaries darken toward a grey of 0.2 and keep full opacity. Other slots fade
			// their whole canvas group to 0.
			if (isMercenary)
			{
				minAlpha = 0.2f;
			}
			float alpha = 1;
			// At 2 per second, fading from 1 to 0.2 takes about 0.4 s, and fading to 0 takes 0.5
			// s.
			float speedCoef = 2;
			
			while (alpha > minAlpha && limitTime > 0 && !quitCoroutine) {
				deltaTime = Time.time - lastTime;
				limitTime -= deltaTime;
				alpha -= speedCoef * deltaTime;
				if (isMercenary) {
					color.r = color.g = color.b = alpha;
					color.a = 1;
					mercSprite.color = color;
				} else {
					this.canvasGroup.alpha = alpha;
				}
				lastTime = Time.time;
				yield return null;
			}
			// A revival from SetLife ended the fade, so full visibility is restored and no death
			// state is applied.
			if (quitCoroutine) {
				canvasGroup.alpha = 1;
				mercLife.gameObject.SetActive (true);
				color.r = color.g = color.b = color.a = 1;
				mercSprite.color = color;
				yield break;
			}
			// Hides the slider only when the target life really is zero. Otherwise the slider
			// stays shown.
			if (lifeToValue <= 0) {
				color.a = 1;
				color.r = color.g = color.b = minAlpha;
				if (mercLife.gameObject.activeSelf) {
					mercLife.gameObject.SetActive (false);
				}
			} else {
				color.a = 1;
				if (!mercLife.gameObject.activeSelf) {
					mercLife.gameObject.SetActive (true);
				}
			}
			// Makes a running PoisonFx stop without overwriting the death color.
			stopPoisonFX = true;
			if (isMercenary) {
				mercSprite.color = color;
			} else {
				this.canvasGroup.alpha = minAlpha;
			}
		}
		//--------------------------------------------------------------------------------------
		public IEnumerator PoisonFx()
		{
			// Starts at a green tint and raises red and blue by deltaTime each frame, so it
			// returns to white in about 0.7–1 s. Alpha is copied from the sprite so that it does
			// not undo a fade.
			Color color = new Color (0.3f, 1, 0, 1);
			while (color.b < 1 && !quitCoroutine && !stopPoisonFX) {
				color.r += Time.deltaTime;
				color.b += Time.deltaTime;
				color.a = this.mercSprite.color.a;
				this.mercSprite.color = color;
				yield return null;
			}
			if (!stopPoisonFX) {
				color.r = color.b = 1;
				this.mercSprite.color = color;
			}
		}

		//--------------------------------------------------------------------------------------
		public void UpdateColor()
		{
			// Non-boss example: 0.2 is below 0.25 × 1, so the bar is red. Bosses are colored by
			// faction, and a faction other than 1–3 leaves the color unchanged.
			if (!isBoss)
			{
				if (mercLife.value < 0.25f * mercLife.maxValue)
				{
					colorLifeImage.color = redLife;
				}
				else
				{
					colorLifeImage.color = greenLife;
				}
			}
			else
			{
				if(faction == 1)
				{
					colorLifeImage.color = new Color (0.95f, 0.95f, 0.05f);
				}
				else if (faction == 2)
				{
					colorLifeImage.color = new Color (0.5f, 0.95f, 0.2f);
				}
				else if (faction == 3)
				{
					colorLifeImage.color = new Color (0.85f, 0.1f, 0.1f);
				}
			}
		}
		//--------------------------------------------------------------------------------------
		public IEnumerator PassiveSkillFX(int pSkillFamily)
		{
			// Waits for the activation animation to report its end through SlotFightFxAnimControl,
			// and only then shows the picto.
			fxAnim.SetTrigger ("Activate");
			notifyEndSkillActivation = false;
			while (!notifyEndSkillActivation) {
				yield return null;
			}
			// Families 2 and 3 share the buff picto. Values outside 1–10 show nothing.
			switch (pSkillFamily) {
			case 1:
				pictoPassiveReduceDmg.SetActive (true);
				break;
			case 2:
				pictoPassiveBuff.SetActive (true);
				break;
			case 3:
				pictoPassiveBuff.SetActive (true);
				break;
			case 4:
				pictoPassiveRecoverHP.SetActive (true);
				break;
			case 5:
				pictoPassiveImmunePoison.SetActive (true);
				break;
			case 6:
				pictoPassiveImmuneMC.SetActive (true);
				break;
			case 7:
				pictoPassiveImmuneTechSkill.SetActive (true);
				break;
			case 8:
				pictoPassiveImmuneDisable.SetActive (true);
				break;
			case 9:
				pictoPassiveImmuneDebuffHP.SetActive (true);
				break;
			case 10:
				pictoPassiveImmuneDispell.SetActive (true);
				break;
			}
		}
		//--------------------------------------------------------------------------------------
		public IEnumerator Attack(QuestManager.ActualSubQuestAttack attackDescription)
		{
			// Sequence: scale in, optionally cast a skill, optionally make a simple attack, scale
			// out, then pass the turn. Each step waits on a flag set through a Notify method, so a
			// step whose notification never arrives stalls the sequence.
			startAttack = true;
			notifyUnScaleEnded = false;
			this.movementAnim.SetTrigger ("Scale");
			fxMovementAnim.SetTrigger ("Scale");
			notifyScaleReached = false;
			while (!notifyScaleReached) {
				yield return null;
			}

			//On joue les skills lancées sur les mercenaires
			if (attackDescription.skills.Count > 0) {
				// Only the first skill entry is looked at.
				int iSkill = 0;
				if (attackDescription.skills[iSkill].isSuccess) {
					fightMenu.DisplayBanskill(attackDescription);
					// Skill families 25 and 27 play the carapace animation instead of the generic
					// activation.
					if (attackDescription.skills[iSkill].familyID == 25 || attackDescription.skills[iSkill].familyID == 27) {
						fxAnim.SetTrigger ("Carapace");
					} else {
						fxAnim.SetTrigger ("Activate");
					}

					notifyEndSkillActivation = false;
					while (!notifyEndSkillActivation) {
						yield return null;
					}
					notifyEndSkillAction = false;
					// The skill runs as a coroutine on this component and reports its end through
					// NotifyEndSkillAction.
					StartCoroutine (fightMenu.StartSkill (attackDescription));
					while(!notifyEndSkillAction)
					{
						yield return null;
					}
				}
			}

			// The simple attack only plays when the description lists targets.
			if (attackDescription.attackTargets != null && attackDescription.attackTargets.Count != 0) {
				notifyEndSimpleAttackAction = false;
				StartCoroutine(fightMenu.StartSimpleAttack(attackDescription));
				while (!notifyEndSimpleAttackAction)
				{
					yield return null;
				}
			}

			//On reviens en position initiale

			notifyUnScaleEnded = false;
			this.movementAnim.SetTrigger ("UnScale");
			fxMovementAnim.SetTrigger ("UnScale");

			// startAttack stays true after this point until NotifyUnScaleEnded is called.
			yield return new WaitForSeconds (fightMenu.endAttackAnimationWaitTime);
			fightMenu.NotifyNextTurn ();
		}
		/// <summary>
		/// Each of these setters releases a matching wait loop in Attack or PassiveSkillFX.
		/// </summary>
		public void NotifyScaleReached()
		{
			notifyScaleReached = true;
		}
		public void NotifyEndSkillActivation()
		{
			notifyEndSkillActivation = true;
		}
		/// <summary>
		/// Passed straight to fightMenu. No local state changes.
		/// </summary>
		public void NotifyEndSkillAnimation()
		{
			fightMenu.NotifyEndSkillAnimation ();
		}
		public void NotifyEndSkillAction()
		{
			notifyEndSkillAction = true;
		}
		public void NotifyEndSimpleAttackAction()
		{
			notifyEndSimpleAttackAction = true;
		}
		public void NotifyUnScaleEnded()
		{
			// Clearing this lets a pending WeMustDie go ahead.
			startAttack = false;
			notifyUnScaleEnded = true;
		}

		public void UpdateInfos(QuestManager.ActualSubQuestCharacters character)
		{
			// Looks up the character definition whose merc_id equals characterID.
			CharacterManager.Character characterManagerKey = Singleton<CharacterManager>.Instance.characters.Find (delegate(CharacterManager.Character Item) {
				return Item.merc_id == character.characterID;
			});
			faction = characterManagerKey.faction;
			// Bosses use one faction picto and the full portrait. Other slots fill both faction
			// sets and use the cut portrait. D5 pads the id, so 42 becomes "00042".
			if (!isBoss) {
				this.factionPicto1.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_" + characterManagerKey.faction);
				this.factionBase1.sprite = Singleton<ResourceManager> .Instance.GetSprite ("PICTO_FACTION_SLOTS_" + characterManagerKey.faction);
				this.factionStroke1.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_STROKE_" + characterManagerKey.faction);

				this.factionPicto2.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_" + characterManagerKey.faction);
				this.factionBase2.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_SLOTS_" + characterManagerKey.faction);
				this.factionStroke2.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_STROKE_" + characterManagerKey.faction);
				this.mercSprite.sprite = Singleton<ResourceManager> .Instance.GetSprite ("character_cut_" + characterManagerKey.merc_id.ToString ("D5"));
			} else {
				this.factionPicto1.sprite = Singleton<ResourceManager>.Instance.GetSprite ("PICTO_FACTION_" + characterManagerKey.faction);
				this.mercSprite.sprite = Singleton<ResourceManager> .Instance.GetSprite ("character_" + characterManagerKey.merc_id.ToString ("D5"));
			}

			this.mercLife.maxValue = 1;
			// Double division, so 300 HP of 1200 gives 0.25.
			this.mercLife.value = (float)((double)character.HP / (double)character.initialHP);

			// Target and slider start equal, so UpdateLife stays idle until SetLife.
			this.lifeToValue = this.mercLife.value;
			this.initialLifeValue = character.initialHP;
			this.canvasGroup.alpha = 1;
			this.UpdateColor ();
			this.internalID = character.internalID;
		}
		//------------------------------------------------------------------
		public void SetLife(long value, bool setMaxValueToValue = false)
		{
			bool haveToActive = true;
			float valueTo = 0;
			// Lets healing above the maximum raise the maximum. Example: value 1500 with initial
			// 1200 gives a new maximum of 1500 and valueTo 1.
			if (setMaxValueToValue && value > this.initialLifeValue) {
				this.initialLifeValue = value;
			}
			valueTo = (float)((double)value / (double)this.initialLifeValue);
			if (setMaxValueToValue) {
				// If the bar is already full and stays full, the slider is set directly with no
				// fill animation.
				if (this.mercLife.value >= this.mercLife.maxValue && valueTo >= this.mercLife.maxValue) {
					haveToActive = false;
				}
				lastDamage = 0;
			}

			this.lifeToValue = valueTo;
			// Negative HP shows as an empty bar.
			if (lifeToValue < 0)
			{
				lifeToValue = 0;
			}
			if (haveToActive)
			{
				// Example: slider at 0.8 and value 300 of 1200 gives 0.25, so coeffSpeed is -1 and
				// lastDamage is 0.55.
				if (lifeToValue - mercLife.value < 0)
				{
					coeffSpeed = -mercLife.maxValue;
					lastDamage = mercLife.value - lifeToValue;
				}
				else
				{
					coeffSpeed = mercLife.maxValue;
				}
			}
			else
			{
				mercLife.value = valueTo;
			}

			// At zero HP the focus and freeze effects are cleared. A positive value on a slot
			// whose slider is hidden revives it: the death and poison loops are stopped and full
			// visibility is restored.
			if (value <= 0) {
				fxFocus.SetActive (false);
				fxFreeze.SetBool ("Freeze", false);
			} else if (!mercLife.gameObject.activeSelf) {
				quitCoroutine = true;
				this.canvasGroup.alpha = 1;
				mercLife.gameObject.SetActive (true);
				this.mercSprite.color = new Color (1, 1, 1, 1);
			}
		}
		public void FadeAlphaCarapace()
		{
			StartCoroutine (CoroutineFadeAlphaCarapace ());
		}
		IEnumerator CoroutineFadeAlphaCarapace()
		{
			Color color = new Color (1, 1, 1, 1);
			Image img = carapace.GetComponent<Image> ();
			carapace.SetActive (true);

			// Alpha drops by 0.05 every 0.05 s, about 20 steps or roughly one second, and then the
			// carapace is hidden.
			float timeStep = 0.05f;
			var waitForSecs = new WaitForSeconds (timeStep);

			while (color.a > 0.0f)
			{
				img.color = color;
				color.a -= (timeStep);
				yield return waitForSecs;
			}
			carapace.SetActive (false);
		}
	}
}
