using Prilarex.Core;

namespace Prilarex.Data.Services;

public static class BalanceRule
{
    public const string Refused = "Balances are hidden from cashiers by the owner (Control Room › C).";

    public static IReadOnlyList<CashierBalanceView> Choices { get; } = Enum.GetValues<CashierBalanceView>();

    /// <summary>
    /// Managers and above see every balance; for a cashier, the owner's setting decides, and any
    /// setting not listed hides everything.
    /// </summary>
    public static bool Sees(Session s, StorePolicy policy, BalanceOf of)
    {
        if (s == null) return false;   // no one is signed in: show nothing
        if (s.IsAtLeast(UserRole.Manager)) return true;
        return policy.CashierBalances switch
        {
            CashierBalanceView.HideAll => false,
            CashierBalanceView.HideCashAndBank => of == BalanceOf.Party,
            CashierBalanceView.ShowAll => true,
            _ => false,
        };
    }

    /// <summary>The party for a print: a copy with the balance left out when the user
    /// may not see the party balance.</summary>
    public static Party ForBilling(Party p, Session s, StorePolicy policy)
    {
        // A party already marked BalanceLeftOut is returned as it is; otherwise a copy is marked,
        // so the stored party keeps its balance.
        if (p.BalanceLeftOut || Sees(s, policy, BalanceOf.Party)) return p;
        var copy = p.Copy();
        copy.BalanceLeftOut = true;
        return copy;
    }

    /// <summary>
    /// An option without its own words shows its enum name.
    /// </summary>
    public static string Words(CashierBalanceView v) => v switch
    {
        CashierBalanceView.HideAll => "Hide all balances",
        CashierBalanceView.HideCashAndBank => "Hide cash and bank only",
        CashierBalanceView.ShowAll => "Show all",
        _ => v.ToString(),
    };

    /// <summary>The sentence for a bill that crosses the credit limit.</summary>
    public static string LimitCrossed(Party p)
        => p.Name + " will cross the credit limit of ₹" + Inv.Inr(p.CreditLimit) + " with this bill.";
}
