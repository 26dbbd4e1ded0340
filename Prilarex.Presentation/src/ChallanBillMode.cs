using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The sale screen billing one or more challans. Its lines come from the
/// challans and cannot be changed here. Payment and save work as on the plain
/// register, and the save converts the challans into a bill.
/// </summary>
public sealed class ChallanBillMode
{
    public string BillNo => Caption(DocNos);

    public static string Caption(IReadOnlyList<string> docNos) =>
        "From challan" + (docNos.Count == 1 ? "" : "s") + " " + string.Join(", ", docNos);

    /// <summary>Said when a key would change the lines.</summary>
    public const string LinesFromChallans =
        "This bill is made from challans: its items, quantities and rates are the challans' and do not change here. " +
        "Ctrl+W or End = payment, Esc = leave.";

    public const string LeaveTitle = "Bill the challans?";

    public bool Autosaves => false;
    public bool OffersRecovery => false;

    public bool Holds => false;

    public bool BringsBackAfterEsc => false;

    private ChallanBillMode(IReadOnlyList<Guid> challanIds, IReadOnlyList<string> docNos, Guid? partyId,
        string partyName, decimal total)
    {
        ChallanIds = challanIds;
        DocNos = docNos;
        PartyId = partyId;
        PartyName = partyName;
        Total = total; // what the preview priced the challans at
    }

    public IReadOnlyList<Guid> ChallanIds { get; }
    public IReadOnlyList<string> DocNos { get; }
    public Guid? PartyId { get; }
    public string PartyName { get; }
    public decimal Total { get; }

    /// <summary>
    /// Loads the challans, in date order, and their lines as bill lines.
    /// </summary>
    public static async Task<(ChallanBillMode Mode, List<BillLine> Lines)> LoadAsync(SalesService sales,
        QueryService queries, ProductIndex index, Session s, IReadOnlyList<Guid> challanIds)
    {
        // The preview runs on the ids as given, before any challan is loaded, and its total is the
        // one the bill saves at.
        var preview = await sales.PreviewChallanBillAsync(s, challanIds);
        var docs = new List<Document>();
        // Duplicate ids load each challan once, so its lines are not billed twice.
        foreach (var id in challanIds.Distinct())
        {
            docs.Add(await queries.DocumentAsync(s, id)
                ?? throw new PrilarexException("Challan not found. Open the list of challans again."));
        }
        // Challans are ordered by business date, then posting time, then number, so the lines, ids
        // and numbers keep one stable order even when two challans share a date.
        docs = [.. docs.OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt).ThenBy(d => d.DocNo)];
        var lines = docs.SelectMany(d => d.Lines.OrderBy(l => l.LineNo))
            .Select(l => Line(l, index.Get(l.ProductId))).ToList();
        return (new ChallanBillMode([.. docs.Select(d => d.Id)], [.. docs.Select(d => d.DocNo)],
            preview.PartyId, preview.PartyName, preview.Total), lines);
    }

    private static BillLine Line(DocumentLine l, IndexedProduct? p) => new()
    {
        ProductId = l.ProductId,
        Name = l.ProductName,
        Unit = l.Unit,
        IsLoose = p?.IsLoose ?? false,
        MasterRate = l.UnitPrice,
        MasterDisc = l.DiscountPercent,
        TaxRate = p?.TaxRate ?? l.TaxRate,
        CessRate = p?.CessRate ?? l.CessRate,
        Qty = l.Qty,
        Rate = l.UnitPrice,
        DiscPercent = l.DiscountPercent,
        Mrp = l.Mrp,
        BatchId = l.BatchId,
        BatchNo = l.BatchNo,
    };

    /// <summary>Why a key is refused here, or null when it may act.</summary>
    public string? Refuses(KeyInput k, PopupKind popup, BillField focus)
    {
        // On the main screen only the allowed keys act; inside any popup other than the credit
        // case below, every key is left to the popup.
        if (popup == PopupKind.None)
            return Takes(k) ? null : LinesFromChallans;
        // With no party there is no account to put credit on, so Enter on the credit field of
        // payment is refused.
        if (popup == PopupKind.Payment && PartyId == null && focus == BillField.PayCredit
            && k.Key == K.Enter)
            return "A challan with no party is billed for cash, UPI or card. "
                 + "For credit, make the challan to a customer.";
        return null;
    }

    private bool Takes(KeyInput k)
    {
        // A key acts only when key, character and both Ctrl and Alt match an allowed press
        // exactly, so Ctrl+End or Alt+W are refused.
        if (Allowed.Any(a => a.Presses.Any(p => p.Key == k.Key && p.Ch == k.Ch
                                                && p.Ctrl == k.Ctrl && p.Alt == k.Alt))
            || (k.Key == K.Char && k.Alt && !k.Ctrl && k.Ch is 'H' or 'R' && Holds)) return true;
        // Holds and BringsBackAfterEsc are always false here, so the hold keys and Ctrl+Z are
        // always refused.
        return (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'Z') && BringsBackAfterEsc;
    }

    /// <summary>The keys that act on the main screen of this bill.</summary>
    public static IReadOnlyList<TakenKey> Allowed { get; } =
    [
        new(new KeyHint("Ctrl+W / End", "Payment & save"), [KeyInput.CtrlOf('w'), new(K.End, Mods.None, '\0')]),
        new(new KeyHint("F11", "Change"), [new(K.F11, Mods.None, '\0')]),
        new(new KeyHint("F10", "GST detail"), [new(K.F10, Mods.None, '\0')]),
        new(new KeyHint("Alt+F10", "Profit view (manager)"), [new(K.F10, Mods.Alt, '\0')]),
        new(new KeyHint("Ctrl+F1", "Keys of this bill"), [new(K.F1, Mods.Ctrl, '\0')]),
        new(new KeyHint("Esc", "Leave"), [new(K.Esc, Mods.None, '\0')]),
    ];

    public static IReadOnlyList<KeyHint> Hints { get; } = [.. Allowed.Select(a => a.Hint)];

    /// <summary>Read aloud on opening: what the bill is, and the way out.</summary>
    public string Opened(decimal shown) =>
        $"{DocNos.Count} challan{(DocNos.Count == 1 ? "" : "s")} of {PartyName} on the bill, dated today: ₹{Inv.Inr(Total)}."
        + (shown == Total
            ? " Ctrl+W or End = payment; the lines do not change here. Esc = leave."
            : $" This screen shows ₹{Inv.Inr(shown)} (a scheme on an item, or the shop's rate setting changed since the challans): the bill saves at ₹{Inv.Inr(Total)}. Ctrl+W or End = payment.");

    /// <summary>The bill is left as it stands: the challans stay open, to bill later.</summary>
    public PromptSpec Leave => new(
        LeaveTitle,
        "Bill " + string.Join(", ", DocNos) + " now? N = leave; the challans stay open, to bill later.",
        [new PromptOption('Y', "Yes — payment"), new PromptOption('N', "No — leave"),
         new PromptOption('\u001B', "Esc — back to bill")],
        false);

    /// <summary>The save request for the challans, with the bill's tenders.</summary>
    public ChallanBillRequest Request(SaleRequest bill) => new()
    {
        IdempotencyKey = bill.IdempotencyKey,
        ChallanIds = ChallanIds,
        Tenders = bill.Tenders,
        RedeemPoints = bill.RedeemPoints,
        Approval = bill.Approval,
    };

    public sealed record TakenKey(KeyHint Hint, IReadOnlyList<KeyInput> Presses);
}
