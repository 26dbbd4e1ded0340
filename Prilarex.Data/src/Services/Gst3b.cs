namespace Prilarex.Data.Services;

using Prilarex.Core;

// A Table 3.2 row by place of supply: taxable value and the IGST on it.
public sealed record Gstr3bStateRow(string Pos, decimal Taxable, decimal Igst);

// How the credit pays what is owed, head by head. IGST credit pays IGST first, then CGST and SGST; CGST credit pays CGST,
// then IGST; SGST credit pays SGST, then IGST; cess credit pays cess. What no credit covers is left as cash, and what credit
// remains is carried forward. A negative credit on a head is added to what that head owes.
public sealed record Gstr3bSetOff(
    Gstr3bAmounts Payable, Gstr3bAmounts FromIgst, Gstr3bAmounts FromCgst,
    Gstr3bAmounts FromSgst, Gstr3bAmounts FromCess, Gstr3bAmounts Cash, Gstr3bAmounts CarryForward)
{
    public static Gstr3bSetOff Work(Gstr3bAmounts liability, Gstr3bAmounts credit)
    {
        // A negative credit on a head is owed on that head too, so it is added to the liability
        // and the credit is floored at zero.
        decimal li = Math.Max(0m, liability.Igst) + Math.Max(0m, -credit.Igst), lc = Math.Max(0m, liability.Cgst) + Math.Max(0m, -credit.Cgst),
                ls = Math.Max(0m, liability.Sgst) + Math.Max(0m, -credit.Sgst), lz = Math.Max(0m, liability.Cess) + Math.Max(0m, -credit.Cess);
        decimal ci = Math.Max(0m, credit.Igst), cc = Math.Max(0m, credit.Cgst), cs = Math.Max(0m, credit.Sgst), cz = Math.Max(0m, credit.Cess);
        // Taken before the Take calls below, which reduce li, lc, ls and lz in place.
        var payable = new Gstr3bAmounts(0, li, lc, ls, lz);
        // IGST credit first: it pays IGST, then CGST if the credit is short there, then SGST
        decimal fromI = Take(ref ci, ref li), fromC = Take(ref ci, ref lc, Math.Max(0m, lc - cc)), fromS = Take(ref ci, ref ls, Math.Max(0m, ls - cs));
        // Any IGST credit still left then pays CGST and SGST even where their own credit could
        // have, which leaves that credit to carry forward.
        fromC += Take(ref ci, ref lc); fromS += Take(ref ci, ref ls);
        // CGST credit reaches IGST only after IGST credit has been used up above.
        decimal fromCc = Take(ref cc, ref lc), fromCi = Take(ref cc, ref li);
        decimal fromSs = Take(ref cs, ref ls), fromSi = Take(ref cs, ref li);
        // Cess credit never pays another head, and no other credit pays cess.
        decimal fromCess = Take(ref cz, ref lz);
        // What is still owed becomes cash; what is still held is carried forward.
        return new(payable,
            new Gstr3bAmounts(0, fromI, fromC, fromS, 0), new Gstr3bAmounts(0, fromCi, fromCc, 0, 0), new Gstr3bAmounts(0, fromSi, 0, fromSs, 0),
            new Gstr3bAmounts(0, 0, 0, 0, fromCess), new Gstr3bAmounts(0, li, lc, ls, lz), new Gstr3bAmounts(0, ci, cc, cs, cz));
    }

    internal static decimal Take(ref decimal have, ref decimal owe, decimal cap = decimal.MaxValue)
    {
        // Every input is floored at zero, so t is never negative, and neither side drops below
        // zero.
        decimal t = Math.Min(Math.Min(have, owe), cap); have -= t; owe -= t; return t;
    }

    /// <summary>
    /// Total paid by credit, head by head; together with Cash it equals Payable.
    /// </summary>
    public Gstr3bAmounts ByCredit => FromIgst + FromCgst + FromSgst + FromCess;
}

// GSTR-3B: the monthly summary of outward supplies (Table 3.1), inter-state supplies by place of supply (Table 3.2),
// input tax credit (Table 4) and exempt and non-GST inward supplies, with the set-off of credit against liability.
// Notes lists what the return leaves out. Nothing is filed.
public sealed class Gstr3bReturn
{
    public TaxRegime Regime { get; init; }
    public string Gstin { get; init; } = "";
    public string ShopState { get; init; } = "";
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public Gstr3bAmounts Outward { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts ZeroRated { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts NilExempt { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts ReverseCharge { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts NonGst { get; init; } = Gstr3bAmounts.Zero;
    // Table 3.2 by place of supply
    public List<Gstr3bStateRow> InterStateUnregistered { get; init; } = [];
    public List<Gstr3bStateRow> InterStateComposition { get; init; } = [];
    public List<Gstr3bStateRow> InterStateUin { get; init; } = [];
    public decimal ExemptInwardInter { get; init; }
    public decimal ExemptInwardIntra { get; init; }
    public decimal NonGstInwardInter { get; init; }
    public decimal NonGstInwardIntra { get; init; }
    public int Bills { get; init; }
    public int CreditNotes { get; init; }
    public int PurchaseBills { get; init; }
    public int PurchaseReturns { get; init; }
    public string ReturnPeriod => GstCommon.ReturnPeriod(To);
    public Gstr3bAmounts ItcPurchases { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts ItcReturns { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts ItcReversedRules { get; init; } = Gstr3bAmounts.Zero;
    public Gstr3bAmounts ItcReversedOthers { get; init; } = Gstr3bAmounts.Zero;
    // Credit from purchases less purchase returns
    public Gstr3bAmounts ItcAllOther => ItcPurchases - ItcReturns;
    // Net credit: available less reversed
    public Gstr3bAmounts ItcNet => ItcAllOther - ItcReversedRules - ItcReversedOthers;
    // Outward and zero-rated tax set off against the net credit
    public Gstr3bSetOff SetOff => Gstr3bSetOff.Work(Outward + ZeroRated, ItcNet);
    public List<string> Notes { get; init; } = [];
}
