using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Tower gates fight screen: FightMenu2 in its own scene. TowerGatesManager and the tower gates
	/// popups load it and call ShowTowerGatesFight; the result popups come from FightMenu2.
	/// </summary>
	public class TowerGatesFight : FightMenu2
	{
		public static string scene = "Page_TOWER_GATES_FIGHT";

		public override void Awake()
		{
			// Set before base.Awake so FightMenu2 keeps this name instead of its own.
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Leave()
		{
			base.Leave();
			// A fight may have sped the game up; other screens run at normal speed.
			Time.timeScale = 1f;
		}
	}
}
