namespace Prilarex.Core;

/// <summary>The one-word answers a remote manager sees when their approval is turned
/// away, shared by the server that checks approvals and the code that asks for them,
/// so the two sides of a refusal say the same thing. The reason is deliberately the
/// same for a wrong credential, a cashier account, and a user who does not exist:
/// saying which of those it was lets a cashier who knows this store's passphrase probe
/// the staff list, and it gives away nothing the manager did not already know.</summary>
public static class ApproverWords
{
    /// <summary>What to call the secret that proves an approval is real. Said in the
    /// screen before any vocabulary for it has come down from the store. The
    /// passphrase works too, in the hope that whoever is asked knows one of the two.</summary>
    public const string Secret = "PIN or passphrase";

    /// <summary>Why an approval was refused, without saying which of the failures it
    /// was.</summary>
    public const string Refused =
        "PIN or passphrase is wrong for that user, or the user is not a manager.";
}
