// Rules of the game's own code: unix time conversions and the tutorial step order.
using System;
using BraneBex;
using Xunit;

namespace Tests
{
	public class GameRulesTests
	{
		[Theory]
		[InlineData(0L)]
		[InlineData(1500000000123L)]
		[InlineData(-86400000L)]
		public void UnixTimeRoundTrips(long ms)
		{
			Assert.Equal(ms, Utility.ToUnixTime(Utility.FromUnixTime(ms)));
			Assert.Equal(ms, Utility.ToUnixTime(Utility.FromUnixTime(ms).ToLocalTime()));
		}

		[Fact]
		public void UnixTimeZeroIsTheEpoch()
		{
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Assert.Equal(epoch, Utility.FromUnixTime(0));
			Assert.Equal(0L, Utility.ToUnixTime(epoch));
		}

		// TutorialManager is internal to the game: its step enum is read by name.
		static int Step(string name)
		{
			Type steps = typeof(Utility).Assembly.GetType("BraneBex.TutorialManager+eTUTO_STEP", true);
			return Convert.ToInt32(Enum.Parse(steps, name));
		}

		// The steps the screens compare the saved step with (>= / <), in the order the tutorial reaches them.
		[Fact]
		public void ComparedTutorialStepsFollowTheTutorialsOrder()
		{
			string[] runOrder = {
				"FIRST_TUTO_INIT", "SHOW_DEFEAT_BIG_FIGHT", "GIVE_MINIS", "GOTO_SHOP", "GET_FIRST_RECRUIT",
				"INTRODUCTION_DONE", "LAUNCH_QUEST_1", "Quest_FIRST_QUEST", "SHOW_DIAGONALE_FAST_FORWARD",
				"SHOW_QUEST_POPUP_NORMAL", "END_TUTO",
			};
			for (int i = 1; i < runOrder.Length; i++)
				Assert.True(Step(runOrder[i - 1]) < Step(runOrder[i]), runOrder[i - 1] + " should come before " + runOrder[i]);
		}
	}
}
