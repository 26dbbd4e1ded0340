namespace Prilarex.Data.Services;

/// <summary>Filters for the document list: sales or purchases, a date or date range,
/// free-text search, a party, and how many rows to take.</summary>
public sealed record DocumentQuery(bool ModifyOnly, DateOnly? Date, string Search, int Take = 200,
    bool Purchases = false, DateOnly? To = null, string Party = "");

/// <summary>One row of the bill's audit feed.</summary>
public sealed record BillHistoryRow(BillEvent What, string? User, DateTime At, string Details);

/// <summary>The bill audit screen: the feed and how many times it has been printed.</summary>
public sealed record BillHistory(IReadOnlyList<BillHistoryRow> Rows, int Prints);

/// <summary>What settling or reopening a bill changed: the new bill and its credit note.</summary>
public sealed record BillChange(Guid NewBillId, string NewBillNo, Guid CreditNoteId, string? CreditNoteNo);

/// <summary>Who or when a state change belongs to.</summary>
public sealed record BillStatusWho(DateTime At, string? Who);

/// <summary>What a sales bill's state change means for the books (money the shop took
/// in or returned): the day, the document, the amount and how the money moved.</summary>
public sealed record BillStatusMoney(DateOnly Date, DocType Type, string DocNo, decimal Amount,
    TenderMode Mode = TenderMode.Cash);
