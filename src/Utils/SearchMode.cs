/*
 * Defines an enum with two search modes, Instant and Delayed.
 */
namespace Utils
{
    public enum SearchMode
    {
        Instant,
        Delayed
    }
}
