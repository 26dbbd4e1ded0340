using System.Text.Json;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The GSTR-4 composition return for a period window: one <see cref="Cmp08Return"/> per quarter in the window, the
/// inward supplies from registered suppliers in <see cref="Registered"/>, those from unregistered suppliers in
/// <see cref="Unregistered"/>, and notes for the filer. The totals are the sums over the quarters.
/// </summary>
public sealed record Gstr4Return(string Gstin, DateOnly From, DateOnly To,
    IReadOnlyList<Cmp08Return> Quarters, IReadOnlyList<Gstr4Inward> Registered, Gstr4Inward Unregistered,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Each total folds every quarter in the window, so an empty Quarters list gives zero rather
    /// than failing. The registered and unregistered inward supplies never enter these sums.
    /// </summary>
    public decimal Outward => Quarters.Sum(q => q.Outward);
    public decimal Taxable => Quarters.Sum(q => q.Taxable);
    /// <summary>
    /// Cgst and Sgst are summed separately, each over all quarters. With quarters at 1,000 and
    /// 1,500, Cgst is 2,500, and the same holds for Sgst.
    /// </summary>
    public decimal Cgst => Quarters.Sum(q => q.Cgst);
    public decimal Sgst => Quarters.Sum(q => q.Sgst);
}

/// <summary>
/// When a period was marked "sent to CA", and by whom.
/// </summary>
public sealed record GstSentMark(DateOnly From, DateOnly To, DateTime At, string By);

/// <summary>
/// One filing period in the filing hub with its computed figures. <see cref="Name"/> carries the filer's own word
/// for the period, such as "April 2026" or "Q2 2026". <see cref="SentToCa"/> is null while the period has not been
/// sent to the accountant.
/// </summary>
public sealed record GstHubPeriod(DateOnly From, DateOnly To, string Name, string Return, int Bills,
    decimal SaleTaxable, decimal OutputTax, decimal InputTax, decimal TaxToPay, int Problems,
    DateTime? SentToCa, string SentBy, int ChangedSince, DateOnly? SentDay = null);

/// <summary>
/// The GST filing hub for a client: its tax regime, filing frequency, GSTIN, the start of the financial year, the
/// filing periods and a line of words describing them.
/// </summary>
public sealed record GstHub(TaxRegime Regime, GstFiling Filing, string Gstin, DateOnly FyStart,
    IReadOnlyList<GstHubPeriod> Periods, string Words);
