/*
 * Shows one tutorial page at a time in a popup by loading the prefab named by tutoArray[helpIndex]
 * as a child of tutoContainer. Enter loads the page, Next and Previous swap it with wrap-around,
 * and Leave destroys it. helpIndex is not reset, so reopening shows the last page viewed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class PopupTutorial : Popup
	{
		public static string scene = "Popup_HELP_TUTORIAL";

		private int helpIndex;

		public Transform tutoContainer;

		public string[] tutoArray;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();
			UpdateContent();
		}

		public override void Leave()
		{
			base.Leave();
			if (tutoContainer.childCount > 0)
			{
				Transform child = tutoContainer.GetChild(0);
				child.SetParent(null);
				UnityEngine.Object.Destroy(child.gameObject);
			}
		}

		public override void UpdateContent()
		{
			base.UpdateContent();
			// Adds a page without removing any; callers clear child 0 first, so one page stays in
			// the container.
			GameObject gameObject = UnityEngine.Object.Instantiate(Resources.Load("Prefabs/" + tutoArray[helpIndex]), tutoContainer, false) as GameObject;
		}

		public void Next()
		{
			if (tutoContainer.childCount > 0)
			{
				Transform child = tutoContainer.GetChild(0);
				child.SetParent(null);
				UnityEngine.Object.Destroy(child.gameObject);
				Resources.UnloadUnusedAssets();
			}
			helpIndex++;
			// Wraps forward: with 3 entries, index 2 becomes 3 and resets to 0.
			if (helpIndex >= tutoArray.Length)
			{
				helpIndex = 0;
			}
			UpdateContent();
		}

		public void Previous()
		{
			if (tutoContainer.childCount > 0)
			{
				Transform child = tutoContainer.GetChild(0);
				child.SetParent(null);
				UnityEngine.Object.Destroy(child.gameObject);
				Resources.UnloadUnusedAssets();
			}
			helpIndex--;
			if (helpIndex < 0)
			{
				// Wraps backward: index 0 becomes -1 and jumps to the last entry.
				helpIndex = tutoArray.Length - 1;
			}
			UpdateContent();
		}

		public override void BackTrigger()
		{
			// Ignores back input until the popup is ready and unlocked.
			if (!isReady || isLocked())
			{
				return;
			}
			Singleton<MenuManager>.Instance.HidePopup(this, false, null);
		}
	}
}
