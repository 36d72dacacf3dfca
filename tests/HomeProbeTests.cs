using GameHost;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
	public class HomeProbeTests
	{
		readonly ITestOutputHelper output;
		public HomeProbeTests(ITestOutputHelper output) { this.output = output; }

		[Fact]
		public void Probe()
		{
			Player.AtHome();
			output.WriteLine(Game.Show());
			Assert.Contains("menu: HomeMenu", Game.Show());
		}
	}
}
