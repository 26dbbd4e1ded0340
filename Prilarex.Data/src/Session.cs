namespace Prilarex.Data;

/// <summary>Who is at this PC right now.</summary>
public sealed class Session
{
    public required Guid StoreId { get; init; }
    public required Guid InstallationId { get; init; }
    public required Guid UserId { get; init; }
    public string UserName { get; init; } = "";
    /// <summary>
    /// Compared with &gt;= in IsAtLeast, so roles must be ordered lowest to highest.
    /// </summary>
    public required UserRole Role { get; init; }

    /// The lowest role is always granted; any higher one needs the secret to have been changed.
    public bool IsAtLeast(UserRole r) => r <= default(UserRole) || (!MustChangeSecret && Role >= r);

    /// <summary>
    /// While true, every role above default is refused, even the user's own.
    /// </summary>
    public bool MustChangeSecret { get; init; }
}
