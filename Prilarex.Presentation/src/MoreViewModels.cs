using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Manager approval for what a cashier may not set alone on a bill line: a rate other than the master's (unless the shop lets cashiers change
/// prices), a discount above the cashier's limit, or a free quantity over the limit. The manager answers the prompt with their own user and PIN or
/// passphrase; owners and managers never wait.
/// </summary>
public static class ManagerApproval
{
    /// <summary>The prompt's title.</summary>
    public const string Title = "Manager approval";
    /// <summary>How the manager answers the prompt, said after the reason.</summary>
    public const string HowTo = " Manager: enter user and PIN or passphrase, then Enter. Esc = cancel the change.";
    /// <summary>Said when the entry does not match a manager's PIN or passphrase.</summary>
    public const string Wrong = "PIN or passphrase is wrong for that user, or the user is not a manager.";
    /// <summary>How a cancelled change reads on the screen that asked for it.</summary>
    public const string Undone = "Change undone.";

    /// <summary>The most percent a cashier may take off without their manager.</summary>
    public static decimal DiscountLimit(StorePolicy policy, decimal masterDisc, decimal maxDisc)
        => ItemRules.CashierDiscountLimit(policy.CashierMaxDiscountPercent, masterDisc, maxDisc);

    /// <summary>Whether a rate needs the manager: a rate other than the master's, unless the shop lets cashiers change prices.</summary>
    public static bool RateNeedsIt(StorePolicy policy, decimal rate, decimal masterRate)
        => rate != masterRate && !policy.CashierCanOverridePrice;

    /// <summary>Whether a line waits on a manager's key: a rate that needs it, or a discount over the limit (equal to it needs nothing). Owners
    /// and managers never wait.</summary>
    public static bool LineNeedsIt(Session s, StorePolicy policy, decimal rate, decimal masterRate,
                                   decimal discPercent, decimal masterDisc, decimal maxDisc)
        => !s.IsAtLeast(UserRole.Manager)
            && (RateNeedsIt(policy, rate, masterRate)
                || discPercent > DiscountLimit(policy, masterDisc, maxDisc));

    /// <summary>Whether a free quantity for one line waits on a manager's key (see <see cref="Prilarex.Data.Services.FreeAtCounter.OverLimit"/>).
    /// Owners and managers never wait.</summary>
    public static bool FreeNeedsIt(Session s, BillLineResult line, decimal free, decimal rate, decimal limit)
        => !s.IsAtLeast(UserRole.Manager) && FreeAtCounter.OverLimit(line.Gross, line.ItemDiscount, free, rate, limit);

    /// <summary>The one line the prompt names the item by: a rate change, or a discount above the limit.</summary>
    public static string ForLine(string itemName, bool rateChanged, decimal limit)
        => rateChanged
            ? itemName + ": rate/discount change needs manager approval."
            : $"{itemName}: a discount above {limit:0.##}% needs manager approval.";

    /// <summary>The line a screen shows once a change is approved.</summary>
    public static string ApprovedBy(string user) => "Approved by " + user + ".";

    /// <summary>The prompt's question: the reason the manager is asked, then how to answer it.</summary>
    public static string Ask(string why) => why + HowTo;

    /// <summary>The key an approval is taken against: the item, its rate and discount, and for a free quantity also the free number and the
    /// quantity, so an approval for one change never clears another.</summary>
    public static string Key(Guid productId, decimal rate, decimal discPercent, decimal free = 0m, decimal qty = 0m)
        => free != 0m
            ? $"{productId}|{rate}|{discPercent}|{free}|{qty}"
            : $"{productId}|{rate}|{discPercent}";

    /// <summary>Verify the typed name and PIN or password as a manager. Owners count as managers here.</summary>
    public static async Task<Approved?> VerifyAsync(SetupService setup, string user, string pin)
    {
        // Owners pass too, as the manager level is a minimum role. A failed check gives null, and
        // no Approved is made.
        var managerId = await setup.VerifyApproverAsync(user, pin, UserRole.Manager);
        // The typed user and PIN are kept in the Approval that is stored on the bill.
        return managerId is not { } id ? null : new Approved(id, new Approval(user, pin));
    }
}

/// <summary>The manager's clearance for a price or discount: who it is, and the proof to store on the bill.</summary>
public sealed record Approved(Guid ManagerId, Approval Approval);
