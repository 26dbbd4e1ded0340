namespace Prilarex.Data.Services;

/// <summary>
/// A bill-level adjustment entry: the bill number it refers to and the amount.
/// </summary>
public sealed record AdjustedReturn(string No, decimal Amount);

/// <summary>
/// Everything a printed invoice draws on:
/// the shop (store header), the saved document (DocumentLine rows
/// carrying the GST maths), the customer, the cashier's name, the
/// shop's terms, an optional whole-bill challan, and the small
/// footer extras (UPI QR, distance caption, layout choice,
/// duplicate mark).
///
/// **Document, never Sale.** A Sale holds only the finalised face
/// value; every line detail — SAC, CESS, per-line discount,
/// round-off — lives on DocumentLine (the taxed request stores the
/// per-line rate as RateText precisely so no maths reconstructs).
/// Printing off a Sale would print a bill without its tax lines.
/// InvoiceRenderer reads Doc.Sale for header fields, Doc.Lines for
/// the table.
/// </summary>
public sealed record InvoiceSource(
    Store Store,
    Document Doc,
    Party? Party,
    string Cashier,
    StorePolicy Policy,

    // The attached bill/challan — references only, never money.
    DeliveryOrder? Delivery,

    // Adjusted-against entries (bill-level deductions not tied to a
    // line — e.g. scrap). Serialised value objects, still references
    // only — never money beyond the amount.
    IReadOnlyList<AdjustedReturn> Adjusted,

    // The bill a Return reversed — by BILL NUMBER, exactly as it stood.
    // Never a count: a count drifts the day a legacy bill is imported
    // after later ones save, and the receipt then prints one bill ahead.
    string? AgainstBill,

    // The bill an Exchange's Return leg reversed — printed as the
    // Purchase half so the exchange reads as one transaction. The
    // New leg rides on Doc.Lines. Null for a plain Return.
    string? ReplacesBill,

    // Exact UPI QR (store default + resolved amount); empty = no QR.
    string? Qr,

    // Distance caption (null = none).
    string? QrCaption,

    // CashMemo 57mm thermal strip...
    string Layout,

    // ...or InvoiceA4 A4 memo. Both read one ViewModel, so a bill can
    // be re-issued in either without re-deriving anything.

    // "DUPLICATE COPY" banner — a reprint of an already-delivered bill.
    bool Duplicate,

    // Carry-forwards that ride on the print. Default to a fresh (non-carry-forward)
    // bill; only the IPC print envelope ever overrides them.
    //
    // Challans — bills of supply for goods already moved, decoded to "No."
    // strings. The PRINT builds the delivery-challan annexure from these.
    IReadOnlyList<string>? Challans = null,
    // EarlierTotal — a prior invoice's ProvisionalTotal the new total
    // carries; folded into the memo's Total.
    decimal? EarlierTotal = null,
    // AdjustedAgainst — a PRIOR delivery challan a lineless Sales Return is
    // adjusted against: the memo credits its bill-to-date + becomes the
    // challan-wise row the letter's Adjusted-Against annexure prints. Prilarex
    // never stores this column; the HOST resolves it from the DC and supplies it.
    AdjustedReturn? AdjustedAgainst = null
);
