namespace BraneBex
{
    /// <summary>
    /// Quest enemy "position" values of a boss fight: the boss and the supports beside it.
    /// </summary>
    public enum CompanionPosition
    {
        BossSupport = 1,
        Boss = 2
    }
}
