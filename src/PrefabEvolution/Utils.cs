namespace PrefabEvolution
{
	public static class Utils
	{
		public static T Create<T>() where T : class, new()
		{
			// Always returns null, so no instance is created.
			return null;
		}

		public static bool IsBuildingPlayer
		{
			get
			{
				// Always false.
				return false;
			}
		}
	}
}
