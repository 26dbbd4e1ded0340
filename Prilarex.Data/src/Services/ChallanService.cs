namespace Prilarex.Data.Services;

/// <summary>Delivery challans and how they get billed — "the party is not taking the bill but insists on
/// the challan; he'll come back later to collect." The challan is a full register voucher: it decrements
/// opening stock but posts no entry — GST liability and the party balance get decided later when
/// it's billed or dispatched-as-certified. Until then a challan shows in neither GSTR-1 nor
/// Balance Receivable.</summary>
public sealed record ChallanRequest
{
    /// <summary>
    /// Retrying with the same key is meant to map to the same challan rather than issuing a second
    /// one.
    /// </summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>SC vs CC. A counter challan is a <see cref="DocType.SaleDispatch"/> (certifies it left).</summary>
    public bool Counter { get; init; }

    /// <summary>Exactly one of <see cref="PartyId"/> or a walk-in <see cref="WalkInName"/> — same rule as <see cref="SaleRequest"/>.</summary>
    public Guid? PartyId { get; init; }

    /// <summary>
    /// WalkInName is used only when PartyId is null. Exactly one of the two identifies the buyer.
    /// </summary>
    public string WalkInName { get; init; } = "";
    public string WalkInMobile { get; init; } = "";

    public required IReadOnlyList<SaleLineRequest> Lines { get; init; }

    /// <summary>Goes through the same <c>StockOperations.AdjustStockAsync</c> a sale does — a negative
    /// overdraw without one is refused.</summary>
    public Approval? Approval { get; init; }

    public string Narration { get; init; } = "";
}

/// <summary>One bill or satisfied dispatch a user chose to cover ONE party's challans. Everything but
/// <see cref="ChallanIds"/> and the designated doc's own <see cref="SaleRequest"/> is per voucher — "you
/// may choose to cover individually (one bill per challan, points apportioned by amount…)" is many of
/// these for one conversion session, the points apportioned across all of them to the paisa, not
/// recomputed per bill.</summary>
public sealed record ChallanBillRequest
{
    public required string IdempotencyKey { get; init; }
    /// <summary>Every challan covered — this voucher's own <see cref="SaleLineRequest.ChallanId"/>s first
    /// (the designated one included), then any others assembled via "+ more challans". Non-empty.</summary>
    public required IReadOnlyList<Guid> ChallanIds { get; init; }
    /// <summary>Completes the party given only on the designated doc. Empty for every other voucher in
    /// an individual split — only one bill gets GST/QR/loyalty to settle the payment.</summary>
    public IReadOnlyList<TenderRequest> Tenders { get; init; } = [];
    /// <summary>Loyalty points to redeem — reduces the bill's own receivable (Journal Dr loyalty
    /// liability / Cr receivable), further cutting GST. Zero = no redemption.</summary>
    public decimal RedeemPoints { get; init; }
    public Approval? Approval { get; init; }
}

public sealed record ChallanRow(
    Guid Id,
    DocType Type,
    string DocNo,
    DateOnly Date,
    Guid? PartyId,
    string PartyName,
    int Items,
    decimal Total,
    ChallanState State,
    string BilledIn,
    int AgeDays);

public sealed record ChallanBillPreview(
    Guid? PartyId,
    string PartyName,
    int Challans,
    int Items,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    decimal RoundOff,
    decimal Total);

public static class ChallanRules
{
    /// <summary>Separate Sale series from the Counter Searching one — they're separate register vouchers,
    /// so a "sale register" query must not include counter challans.
    /// Doc-1 voucher types alias Doc-6 parties/accounts, so <c>Type</c> alone can't tell them apart.</summary>
    public const string SaleSeries = "SC";

    public const string CounterSeries = "CC";

    /// <summary>Undated-by-need buckets shared by the summary card and its drill-down so the two can't
    /// disagree about where the boundaries are. 90 days is policy review horizon 4 — not an hour-scale
    /// tolerance, so it's a plain named constant, not a settings row.</summary>
    public static readonly string[] AgeBuckets = ["0-30 days", "31-60 days", "61-90 days", "Over 90 days"];

    /// <summary>
    /// A challan is recognised only as a SaleOrder or a SaleDispatch. SaleDispatch also covers
    /// counter challans, so telling the two series apart needs the DocNo series rather than the
    /// type.
    /// </summary>
    public static bool Is(DocType type) => type is DocType.SaleChallan or DocType.CounterChallan;

    /// <summary>
    /// Ages 0 through 30 fall in band 0, 31 through 60 in band 1, 61 through 90 in band 2, and
    /// anything above 90 in band 3. For example, 30 gives 0, 31 gives 1 and 91 gives 3. A negative
    /// age also lands in band 0. The result always indexes AgeBuckets, so the two must keep four
    /// entries in the same order.
    /// </summary>
    public static int Bucket(int ageDays) => ageDays <= 30 ? 0 : ageDays <= 60 ? 1 : ageDays <= 90 ? 2 : 3;
}
