using GameHost;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void ANewPlayerLandsOnLogin()
		{
			Player.Start();
			Assert.StartsWith("menu: Login", Game.Show());
		}
	}
}
