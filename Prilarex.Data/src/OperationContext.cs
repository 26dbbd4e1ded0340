namespace Prilarex.Data;

/// <summary>The idempotency key of the client operation running on this async flow, staged on
/// the documents it creates. A scope reads it rather than taking a parameter so no handler can
/// forget to pass it; AsyncLocal scopes it to the operation and survives await and Task.Run.</summary>
public static class OperationContext
{
    /// <summary>An operation's binding: the key, and the request hash the commit stamps on the
    /// documents it creates.</summary>
    public static (string Key, string? RequestHash)? Current
    {
        get => Local.Value;
        set => Local.Value = value;
    }

    /// <summary>
    /// The value set on an outer flow is seen by awaited and child work. An assignment made inside
    /// a child flow does not reach its caller.
    /// </summary>
    static readonly AsyncLocal<(string Key, string? RequestHash)?> Local = new();
}
