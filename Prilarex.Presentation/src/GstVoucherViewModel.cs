using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.IO;

namespace Prilarex.Presentation;

/// <summary>
/// GST PAYMENT or GST REFUND — one amount per tax head (CGST 2100, SGST 2110, IGST 2120,
/// CESS 2130, input GST 1300), paid from or into the cash or bank account chosen. A payment
/// may set input credit off against each head. Under composition it is a CMP-08 payment of
/// CGST and SGST for a quarter. Click the cash / bank account name to change which account
/// the money moves through.
/// </summary>
public sealed partial class GstVoucherViewModel(AppServices app, Session session, bool refund) : ObservableObject
{
    private AppServices app = app;
    private Session session = session;
    public bool Refund { get; } = refund;

    public string Title => Refund ? "GST REFUND" : Composition ? "GST PAYMENT (CMP-08)" : "GST PAYMENT";
    public string What => Refund ? "GST refund" : "GST payment";
    public LeavePrompt Leave { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AccountName), nameof(TotalsText))] private string _account = "1010";
    /// <summary>The year's regime. Under composition only CGST and SGST are paid — no ITC and
    /// no interstate supply — so the input form changes; the saving is otherwise the same voucher.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Composition), nameof(Title),
        nameof(PeriodWords), nameof(PeriodHint), nameof(TotalsText))]
    private TaxRegime _regime;
    public bool Composition => !Refund && Regime == TaxRegime.Composition;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PeriodWords), nameof(PeriodHint))] private string _periodText = "";
    /// <summary>Invoked by the generated code whenever <see cref="PeriodText"/> is set — the
    /// CMP-08 tax shown under the box is for whichever quarter is being typed, so it cannot
    /// go on waiting for the Save button.</summary>
    partial void OnPeriodTextChanged(string value)
    {
        if (Composition) _ = LoadDuesAsync();
    }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _cgst = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _sgst = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _igst = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _cess = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _cgstCredit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _sgstCredit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _igstCredit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _cessCredit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalsText))] private string _input = "";
    [ObservableProperty] private string _challan = "";
    [ObservableProperty] private string _narration = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _duesText = "";

    /// <summary>Spelled out as the operator types, so the month or quarter is named
    /// before the form is sent.</summary>
    public string PeriodWords => Composition
        ? (TryQuarter(PeriodText, out var q) ? AccountsService.GstPeriodWords(q, true) : "")
        : (TryPeriod(PeriodText, out var p) ? AccountsService.GstPeriodWords(p, false) : "");
    public string PeriodHint => PeriodWords != "" ? PeriodWords
        : Composition ? "the quarter, as Jul-Sep 2026" : "mm-yyyy, as 06-2026";
    public const string TypePeriod = "Tax period: type the month the return is for, as mm-yyyy (for example 06-2026).";
    public const string TypeQuarter = "Quarter: type the quarter the CMP-08 is for, as Jul-Sep 2026, "
        + "or any month of it as mm-yyyy (for example 08-2026).";

    /// <summary>The calendar month a month's name is written with ("Jun"/"June" → 6).
    /// Three letters, or more: a two-letter shorthand is not a month a taxpayer writes.</summary>
    private static int MonthOf(string word) =>
        word.Length < 3 ? 0 : Array.FindIndex(MonthNames, n => n.StartsWith(word, StringComparison.OrdinalIgnoreCase)) + 1;
    /// <summary>
    /// The invariant culture's month list has a thirteenth, empty entry; cutting it to twelve keeps
    /// a typed word from matching it.
    /// </summary>
    private static readonly string[] MonthNames = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12];

    /// <summary>The quarter a CMP-08 is for, as its first day. A month in it is accepted
    /// (06-2026 → Apr-Jun 2026, the quarter that ended in it). Reads "Jul-Sep 2026",
    /// "Jul - Sep 2026" or "JUL TO SEP 2026", or any month of it as "08-2026".</summary>
    public static bool TryQuarter(string text, out DateOnly start)
    {
        start = default;
        // A single month is tried first, so "08-2026" names the quarter holding August; only text
        // that is not a month goes on to the three-part quarter form.
        if (TryPeriod(text, out var month))
        {
            start = AccountsService.GstQuarterStart(month);
            return true;
        }
        // En and em dashes are split on as well as hyphens, slashes and spaces, so "Jul – Sep
        // 2026" also gives three parts.
        var bits = text.Trim().Split(['-', '–', '—', '/', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (bits.Length != 3) return false;
        int first = MonthOf(bits[0]), last = MonthOf(bits[1]);
        // Only a calendar quarter starting in January, April, July or October and spanning three
        // months is accepted: "Jul-Sep" gives 7 and 9, while "Aug-Oct" or "Jul-Aug" is refused.
        if (first is not (1 or 4 or 7 or 10) || last != first + 2) return false;
        if (bits[2].Length is not (2 or 4) || !bits[2].All(char.IsAsciiDigit)
            || !int.TryParse(bits[2], out int year)) return false;
        // A two-letter year is taken as this century: "26" becomes 2026.
        if (bits[2].Length == 2) year += 2000;
        // Years before 2017 or after 2100 are refused, the same range the month form allows.
        if (year is < 2017 or > 2100) return false;
        start = new DateOnly(year, first, 1);
        return true;
    }

    public string AccountName => SingleEntryViewModel.AccountWords(Account);
    /// <summary>Every tax box on the screen.</summary>
    private IEnumerable<string> Boxes => [Cgst, Sgst, Igst, Cess, CgstCredit, SgstCredit, IgstCredit, CessCredit, Input];
    public bool HasUnsavedInput =>
        Boxes.Any(b => b.Trim() != "") || Challan.Trim() != "" || Narration.Trim() != "" || PeriodText.Trim() != "";
    /// <summary>
    /// Text that does not parse counts as zero in the totals; the save checks the same boxes again
    /// and refuses them.
    /// </summary>
    private static decimal Of(string s) => Num.TryD(s, out var d) ? d : 0m;
    /// <summary>The money sent across the counter: the output GST, plus for a refund the input tax.</summary>
    public decimal MoneyTotal => Of(Cgst) + Of(Sgst) + (Composition ? 0m : Of(Igst) + Of(Cess)) + (Refund ? Of(Input) : 0m);
    /// <summary>The input credit set off against the output GST — payments only. A CMP-08 takes
    /// none: a composition dealer may not claim input tax at all.</summary>
    public decimal CreditTotal => Refund || Composition ? 0m : Of(CgstCredit) + Of(SgstCredit) + Of(IgstCredit) + Of(CessCredit);
    /// <summary>
    /// Tax cleared is the money paid plus the credit set off: 5,000 paid and 3,000 credit clear
    /// 8,000 of tax.
    /// </summary>
    public string TotalsText => Refund
        ? "Into " + AccountName + " " + SingleEntryViewModel.Money(MoneyTotal)
        : Composition
            ? "From " + AccountName + " " + SingleEntryViewModel.Money(MoneyTotal)
            : "From " + AccountName + " " + SingleEntryViewModel.Money(MoneyTotal)
              + "   Input credit set off " + SingleEntryViewModel.Money(CreditTotal)
              + "   Tax cleared " + SingleEntryViewModel.Money(MoneyTotal + CreditTotal);

    public async Task LoadAsync()
    {
        (var store, _) = await app.Setup.ContextAsync();
        // The regime is set before dues load, since which dues are shown depends on Composition.
        Regime = store.Regime;
        await LoadDuesAsync();
        Status = Refund
            ? "Type the month the refund is for, then each head refunded."
            : Composition
                ? "Type the quarter the CMP-08 is for, then the CGST and SGST paid."
                : "Type the month the return is for, then each head paid.";
    }

    /// <summary>The tax the ledger says is owed — or, for a CMP-08, due on the quarter typed —
    /// shown under the boxes so the payment is keyed against the right figure.</summary>
    public const string DuesTypeQuarter = "CMP-08 tax payable: type the quarter.";
    public async Task LoadDuesAsync()
    {
        if (Composition)
        {
            string typed = PeriodText;
            if (!TryQuarter(typed, out var quarter)) { DuesText = DuesTypeQuarter; return; }
            string text;
            try
            {
                // The quarter runs from its first day to the day before the next quarter starts:
                // Jul 1 to Sep 30.
                var cmp8 = await GstRegisters.Service(app).Cmp08Async(session, quarter, quarter.AddMonths(3).AddDays(-1));
                text = $"CMP-08 tax for {AccountsService.GstPeriodWords(quarter, true)}: CGST {SingleEntryViewModel.Money(cmp8.Cgst)}   "
                       + $"SGST {SingleEntryViewModel.Money(cmp8.Sgst)} (GST › Misc. GST Returns › CMP-08)";
            }
            catch (Exception e) when (e is PrilarexException or IOException) { text = e.Message; }
            // The quarter's figures arrive after an await; if the operator typed another quarter
            // meanwhile, an older, slower reply must not overwrite the text for the newer one.
            if (PeriodText == typed) DuesText = text;  // discard a reply the operator has moved on from
            return;
        }
        var position = await app.Accounts.GstPositionAsync();
        DuesText = $"GST owed in the books: CGST {SingleEntryViewModel.Money(position.Cgst)}   SGST {SingleEntryViewModel.Money(position.Sgst)}   "
                   + $"IGST {SingleEntryViewModel.Money(position.Igst)}   Cess {SingleEntryViewModel.Money(position.Cess)}   ·   Input GST {SingleEntryViewModel.Money(position.Input)}";
    }

    public void ToggleAccount()
    {
        var all = AccountsService.GstMoneyAccounts;
        // Cycles through the money accounts and wraps to the first after the last; an account not
        // in the list gives index -1, so the next press picks the first.
        Account = all[(Array.IndexOf(all, Account) + 1) % all.Length];
    }

    public static bool TryPeriod(string text, out DateOnly period)
    {
        period = default;
        string month, year, t = text.Trim();
        var parts = t.Split(['-', '/', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2) (month, year) = (parts[0], parts[1]);
        else if (parts.Length == 1 && t.Length == 6 && t.All(char.IsAsciiDigit)) (month, year) = (t[..2], t[2..]);
        else return false;
        // A month outside 1 to 12 or a part that is not a number is refused before any date is
        // built, so the DateOnly below cannot throw.
        if (!int.TryParse(month, out int m) || !int.TryParse(year, out int y) || m is < 1 or > 12) return false;
        // "06-26" is read as June 2026.
        if (year.Length == 2) y += 2000;
        if (y is < 2017 or > 2100) return false;
        period = new DateOnly(y, m, 1);
        return true;
    }

    public async Task<bool> PickNarrationAsync(KeyInput k)
    {
        if (NarrationPresets.Slot(k) is not { } slot) return false;
        var standard = await app.Accounts.StandardNarrationsAsync();
        // A slot past the end of the list or holding an empty text puts a message in the status
        // line instead of clearing the narration.
        if (slot < standard.Count && standard[slot] != "") Narration = standard[slot];
        else Status = NarrationPresets.Empty(slot);
        // True means the key was a narration slot and was handled, even when nothing was filled
        // in.
        return true;
    }

    /// <summary>The same operation saved twice writes one voucher; retrying never doubles the tax posted.</summary>
    private string idempotencyKey = Guid.NewGuid().ToString("N");

    public async Task<PostResult?> SaveAsync()
    {
        // Read once so the period check, the parse and the saved wording all agree even if the
        // regime changes while the post is awaited.
        bool composition = Composition;
        DateOnly period;
        if (composition ? !TryQuarter(PeriodText, out period) : !TryPeriod(PeriodText, out period))
        { Status = composition ? TypeQuarter : TypePeriod; return null; }
        var rows = new (string head, string money, string credit)[]
        {
            ("2100", Cgst, ForPayments(CgstCredit)), ("2110", Sgst, ForPayments(SgstCredit)),
            ("2120", ForComposition(Igst), ForPayments(IgstCredit)), ("2130", ForComposition(Cess), ForPayments(CessCredit)),
            ("1300", Refund ? Input : "", ""),
        };
        var heads = new List<GstHeadAmount>();
        foreach (var (head, m, credit) in rows)
        {
            decimal money = 0, set = 0;
            if ((m.Trim() != "" && !Num.TryD(m, out money)) || (credit.Trim() != "" && !Num.TryD(credit, out set)))
            { Status = AccountsService.GstHeadName(head) + ": type the amount, or leave it blank."; return null; }
            // A row with neither money nor credit is left out, so blank heads never reach the
            // request; a voucher with every box blank goes with an empty list.
            if (money == 0m && set == 0m) continue;
            heads.Add(new GstHeadAmount(head, money, set));
        }
        try
        {
            var result = await app.Accounts.PostGstVoucherAsync(session, new GstVoucherRequest
            {
                IdempotencyKey = idempotencyKey, Refund = Refund, Account = Account,
                Period = period, Heads = heads, Challan = Challan.Trim(), Narration = Narration.Trim()
            });
            // A fresh key only after a save that returned; a failed or unconfirmed save keeps the
            // old key, so pressing Save again repeats the same operation instead of posting a
            // second voucher.
            idempotencyKey = Guid.NewGuid().ToString("N");
            // Taken before the boxes are cleared, since clearing them makes the totals read zero.
            string words = TotalsText;
            Cgst = Sgst = Igst = Cess = CgstCredit = SgstCredit = IgstCredit = CessCredit = Input = Challan = Narration = PeriodText = "";
            // Reloaded after the boxes are cleared; under composition the period is now empty, so
            // the dues ask for a quarter again.
            try { await LoadDuesAsync(); }  // what is owed against what was paid
            catch (Exception e) when (e is IOException or SqliteException or DbUpdateException or PrilarexException)
            { DuesText = e.Message; }
            Status = $"Saved {result.DocNo} · {What} for {(composition ? AccountsService.GstPeriodWords(period, true) : period.ToString("MM-yyyy", CultureInfo.InvariantCulture))} · {words}"
                + (result.WasDuplicate ? " (already saved earlier — not saved twice)" : "");
            return result;
        }
        catch (Exception e) when (e is IOException or SqliteException or DbUpdateException)
        { Status = SaveMessages.Unconfirmed(e); return null; }
        catch (PrilarexException e) { Status = e.Message; return null; }
    }

    /// <summary>A credit heads nothing when a payment is no payment at all: composition claims no
    /// input tax, and a refund adds ITC on its own row rather than setting one off.</summary>
    private string ForPayments(string credit) => Refund || Composition ? "" : credit;
    /// <summary>A composition dealer pays no IGST or cess, so a tax typed against one is
    /// dropped, never posted.</summary>
    private string ForComposition(string igstOrCess) => Composition ? "" : igstOrCess;
}
