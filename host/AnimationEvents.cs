// The animation events that the game's clips carried (Unity's part: the clips are art, not code). When an
// animator is told to play a state, trigger or parameter value listed here, the clip "ends" on the next
// frame and its event calls the method on the receiving component, as Unity would.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BraneBex;

namespace GameHost
{
	public static class AnimationEvents
	{
		// receiver type, the receiver's Animator field (or "field[i]"; null: the receiver is on the animator's own
		// object, as Unity sends a clip's events), what is played (and the value, if a
		// parameter; "Entry" is the default state, played when the animator's object comes on), event method
		// (and its int argument, "Method(n)"); several rows for one play send their events in table order
		static readonly (Type receiver, string animator, string played, object value, string method)[] events =
		{
			(typeof(FightMenu2), "bandStart", "IsOn", true, "LaunchFight"),
			// The pack draw: each stage's clip reports its end; stage 2 (the reveal, replayed for each draw)
			// fades to the card (stage 3) on the way.
			(typeof(PackDrawAnim), "groupAnims[0]", "Entry", null, "GroupAnimEnded(0)"),
			(typeof(PackDrawAnim), "groupAnims[1]", "Entry", null, "GroupAnimEnded(1)"),
			(typeof(PackDrawAnim), "groupAnims[2]", "Entry", null, "GroupAnimFadeEnded"),
			(typeof(PackDrawAnim), "groupAnims[2]", "Entry", null, "GroupAnimEnded(2)"),
			(typeof(PackDrawAnim), "groupAnims[2]", "NewTirage", true, "GroupAnimFadeEnded"),
			(typeof(PackDrawAnim), "groupAnims[2]", "NewTirage", true, "GroupAnimEnded(2)"),
			// The evolution: the focus, reveal and reveal-ended clips chain into each other.
			(typeof(CharacterEvolveConfirm), "animator", "FOCUS", true, "AnimFocusEnded"),
			(typeof(CharacterEvolveConfirm), "animator", "REVEAL", true, "AnimRevealEnded"),
			(typeof(CharacterEvolveConfirm), "animator", "REVEAL_ENDED", true, "AnimIsEnded"),
			// The forge: the focus clip runs on through the reveal to the stats; each level-up clip reports its end.
			(typeof(ForgeMenu), "animator", "FOCUS", true, "AnimFocusEnded"),
			(typeof(ForgeMenu), "animator", "FOCUS", true, "AnimRevealHideFXOre"),
			(typeof(ForgeMenu), "animator", "FOCUS", true, "AnimRevealEnded"),
			(typeof(ForgeMenu), "animator", "FOCUS", true, "AnimShowStatsEnded"),
			(typeof(ForgeMenu), "animator", "LEVELUP", true, "AnimLevelUpEnded"),
			// A fighter's plain attack (FightMenu2.StartSimpleAttack): the slot's move forward and back, and
			// each hit's effect, whose clip is on the FX object (its SlotFightFxAnimControl hears it).
			(typeof(SlotFightCutItem), "movementAnim", "Scale", true, "NotifyScaleReached"),
			(typeof(SlotFightCutItem), "movementAnim", "UnScale", true, "NotifyUnScaleEnded"),
			(typeof(SlotFightFxAnimControl), null, "Hit_Common", true, "NotifyEndSkillAnimation"),
			// The featured-weapon chest opening (PopupFullChestReward): the weapon's, then each reward's clip.
			(typeof(AnimationCallback), "animator", "woodWeapon", true, "OnAnimationEnded"),
			(typeof(AnimationCallback), "animator", "goldWeapon", true, "OnAnimationEnded"),
			(typeof(AnimationCallback), "animator", "woodItem", true, "OnAnimationEnded"),
			(typeof(AnimationCallback), "animator", "goldItem", true, "OnAnimationEnded"),
			// A tower gates loop's drop, revealed one by one (PopupTowerGatesEnded.ShowNextLoot).
			(typeof(AnimationCallback), "animator", "SHOW_LOOT", true, "OnAnimationEnded"),
		};

		public static void Register()
		{
			Animator.played = Played;
		}

		static void Played(Animator animator, string name, object value)
		{
			foreach (var e in events.Where(e => e.played == name && Equals(e.value, value)))
				foreach (Component receiver in (e.animator == null ? animator.GetComponents<Component>() : animator.GetComponentsInParent<Component>(true)).Where(c => e.receiver.IsInstanceOfType(c)))
				{
					if (e.animator != null)
					{
						string[] fieldName = e.animator.Split('[', ']');
						FieldInfo field = e.receiver.GetField(fieldName[0], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
						object held = field?.GetValue(receiver);
						if (held is Array array) held = array.Length > int.Parse(fieldName[1]) ? array.GetValue(int.Parse(fieldName[1])) : null;
						if (held == null || (Animator)held != animator) continue;
					}
					string[] method = e.method.Split('(', ')');
					object[] args = method.Length > 1 ? new object[] { int.Parse(method[1]) } : null;
					EngineLoop.Post(() => receiver.GetType().GetMethod(method[0], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(receiver, args));
				}
		}
	}
}
