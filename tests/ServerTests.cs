// The game server stand-in: stored state survives a restart, and the store only sells what was paid.
using System;
using System.IO;
using CotcSdk;
using CotcSdk.InappPurchase;
using CotcSdk.Server;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class ServerTests
	{
		readonly string data = Path.Combine(Path.GetTempPath(), "branebex-test-" + Guid.NewGuid().ToString("N"));
		readonly Gamer gamer;

		// A fresh server on a data folder of its own, and a new player logged in through the client API.
		public ServerTests()
		{
			Environment.SetEnvironmentVariable("BRANEBEX_DATA", data);
			EngineLoop.Reset();
			GameServer.Reset();
			gamer = Answer(new Cloud().LoginAnonymously());
		}

		// Runs frames until the server's answer arrives; a refusal is thrown.
		static T Answer<T>(Promise<T> promise)
		{
			bool settled = false;
			T value = default(T);
			Exception error = null;
			promise.Done(v => { value = v; settled = true; }, e => { error = e; settled = true; });
			for (int i = 0; i < 10 && !settled; i++) EngineLoop.RunFrame();
			Assert.True(settled, "no answer");
			if (error != null) throw error;
			return value;
		}

		[Fact]
		public void ABatchsEffectSurvivesAReload()
		{
			Bundle answer = Answer(gamer.Batches.Run("selectStarter", Bundle.CreateObject("characterID", 1)));
			Assert.Equal(200, answer["code"].AsInt());

			GameServer.Reset();

			Assert.True(File.Exists(Path.Combine(data, "server.json")));
			CotcSdk.Server.Player stored = GameServer.Instance.FindPlayer(gamer.GamerId);
			Assert.Equal(1, stored.Data["starter"].AsInt());
			Assert.Equal(508, Answer(gamer.Batches.Run("selectStarter", Bundle.CreateObject("characterID", 2)))["code"].AsInt());
		}

		[Fact]
		public void APurchaseIsRefusedUnlessMarkedPaid()
		{
			var billing = new GameObject("billing").AddComponent<CotcInappPurchaseGameObject>();
			var product = new ProductInfo(GameServer.Instance.FindProduct("crown_diamonds_1").Clone());

			var refused = Assert.Throws<CotcException>(() => Answer(billing.LaunchPurchase(gamer, product)));
			Assert.Equal(ErrorCode.Canceled, refused.ErrorCode);
			Assert.Throws<CotcException>(() => Answer(gamer.Store.ValidateReceipt(StoreType.GooglePlay, product.ProductId, product.Price, product.Currency, "crown_diamonds_1:forged")));

			GameServer.MarkPaid("crown_diamonds_1:paid");
			PurchasedProduct bought = Answer(billing.LaunchPurchase(gamer, product));
			long before = GameServer.Instance.FindPlayer(gamer.GamerId).Balance["diamonds"].AsLong();
			Answer(gamer.Store.ValidateReceipt(StoreType.GooglePlay, bought.CotcProductId, bought.PaidPrice, bought.PaidCurrency, bought.Receipt));

			Assert.Equal("crown_diamonds_1:paid", bought.Receipt);
			Assert.Equal(before + 60, GameServer.Instance.FindPlayer(gamer.GamerId).Balance["diamonds"].AsLong());
		}
	}
}
