// Starts the game as the host does, on a data folder of its own, and acts through the screens' handlers.
using System;
using System.IO;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public static class Player
	{
		// A device opening the game; a new data folder is a new device.
		public static string Start(string dataFolder = null)
		{
			dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "branebex-test-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("BRANEBEX_DATA", dataFolder);
			EngineLoop.Reset();
			GameServer.Reset();
			Game.Boot();
			Game.Wait();
			return dataFolder;
		}

		// A new player at the home screen. For now the tutorial is marked done on the device before the start
		// screen (the tutorial's own path is issue 8's to join): the player has no mercenary yet.
		public static string AtHome()
		{
			string dataFolder = Start();
			Game.Tap("Login.OnClickPlayAsGuest");
			Game.Wait();
			PlayerPrefs.SetInt("tuto_step", 13);
			Game.Tap("CheckFileMenu.GotToHome");
			Game.Wait();
			Game.Tap("PopupLegals.Accept");
			Game.Wait();
			return dataFolder;
		}
	}
}
