namespace Brabevik.Logging
{
    /// <summary>
    /// Ordered from the most to the least verbose, so a level is written when it is at or above
    /// the configured one.
    /// </summary>
    public enum LoggingLevel
    {
        DEBUG,
        INFO,
        ERROR
    }
}
