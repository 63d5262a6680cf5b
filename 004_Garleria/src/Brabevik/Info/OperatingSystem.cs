namespace Brabevik.Info
{
    /// <summary>
    /// Ordered by release, so that >= compares Windows versions. Unknown is anything not Windows.
    /// </summary>
    public enum OperatingSystem
    {
        /// <summary>
        /// Unknown is 0, so it sorts below every Windows value.
        /// </summary>
        Unknown,
        XP,
        Vista,
        Win7,
        Win8
    }
}
