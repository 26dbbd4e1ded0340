/*
 * Implements IClock by reading the machine's UTC time afresh on each access.
 */
namespace Prilarex.Data;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
