namespace Prilarex.Data;

// The server's phrasing for "how was this paid", for the places where a name is pushed or echoed into a
// payload the server builds or renders itself.
public static class TenderNames
{
    // One mode's name, the way the operator writes it: TenderMode.Upi reads "UPI", every other mode its
    // own name.
    public static string Name(this TenderMode mode) => mode == TenderMode.Upi ? "UPI" : mode.ToString();

    // A ledger key back to the words the cashier said. A plain mode is its name. A refund key is
    // "Refund " plus the method key it took the money back by, so the name carries through; a key that
    // names no mode is returned as it is.
    public static string KeyName(string key)
    {
        // Recursion strips each prefix in turn, so "Refund Refund Upi" becomes "Refund Refund
        // UPI".
        if (key.StartsWith("Refund ", StringComparison.Ordinal))
            return "Refund " + KeyName(key["Refund ".Length..]);
        // IsDefined rejects numeric strings such as "42" that parse to no named mode, so they come
        // back unchanged.
        return Enum.TryParse<TenderMode>(key, out var mode) && Enum.IsDefined(mode) ? mode.Name() : key;
    }
}
