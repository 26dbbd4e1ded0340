using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// GSTR-1 preparation for one month: the shop's details, every table of the return, the bills
/// left out of it, and the checks and reconciliation lines it was walked through.
/// </summary>
public sealed record Gstr1Return(
    string Gstin,
    string ShopName,
    string ShopState,          // two-digit code
    TaxRegime ShopRegime,
    DateOnly From,
    DateOnly To,
    int HsnDigits,             // what HSN Summary (12) breaks down to
    decimal TurnoverLastYear,  // the noted figure the determination used
    IReadOnlyList<Gstr1Invoice> B2b,
    IReadOnlyList<Gstr1Invoice> B2cl,
    IReadOnlyList<Gstr1B2cs> B2cs,
    IReadOnlyList<Gstr1Nil> Nil,
    IReadOnlyList<Gstr1Invoice> Cdnr,
    IReadOnlyList<Gstr1Invoice> Cdnur,
    IReadOnlyList<Gstr1Hsn> Hsn,
    IReadOnlyList<Gstr1Docs> Docs,
    Gstr1Amounts NotInReturn,
    int NotInReturnBills,
    IReadOnlyList<Gstr1Check> Checks,
    IReadOnlyList<Gstr1Reconciliation> Reconciliation)
{
    /// <summary>The return period the filing is for.</summary>
    public string Fp => GstCommon.ReturnPeriod(To);

    /// <summary>True when every reconciliation line matches.</summary>
    public bool Reconciles => Reconciliation.All(r => r.Matches);

    /// <summary>
    /// What the tables add up to — the B2B and B2C-large invoices, the consolidated B2C and the
    /// Nil table, less the credit and debit notes.
    /// </summary>
    public Gstr1Amounts NetOfTables() =>
        Gstr1Amounts.Sum(B2b.Concat(B2cl).Select(i => i.Amounts))
            + Gstr1Amounts.Sum(B2cs.Select(r => r.Amounts))
            + new Gstr1Amounts(Nil.Sum(n => n.NilRated + n.Exempted + n.NonGst), 0m, 0m, 0m, 0m)
            - Gstr1Amounts.Sum((Cdnr.Concat(Cdnur)).Select(i => i.Amounts));

    /// <summary>What the HSN table adds up to.</summary>
    public Gstr1Amounts HsnTotal() => Gstr1Amounts.Sum(Hsn.Select(h => h.Amounts));
}
