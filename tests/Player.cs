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
	}
}
