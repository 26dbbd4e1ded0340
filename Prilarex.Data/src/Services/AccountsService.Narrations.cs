using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class AccountsService : ServiceBase
{
    private async Task<Document> PartyRowAsync(PrilarexDb db, PostingScope scope, Session s, Guid partyId,
        SingleEntryLine line, int row, DateOnly date, string fy, TenderMode mode, string account, string key,
        Dictionary<Guid, decimal> taken)
    {
        var party = await db.Parties.FindAsync(partyId) ??
                       throw new PrilarexException($"Row {row}: party not found.", "Party");
        // Any party kind other than Customer is treated as a supplier here.
        bool customer = party.Kind == PartyKind.Customer;
        // A receipt from a customer is money IN; a payment to a supplier is money OUT. The column on
        // the wrong side means a return, which is a different voucher that reverses the sale.
        if (customer && line.Payment > 0)
            throw new PrilarexException($"Row {row}: {party.Name} is a customer: type what was received under Receipt. (Money back to a customer is a sale return.)", "Payment");
        if (!customer && line.Receipt > 0)
            throw new PrilarexException($"Row {row}: {party.Name} is a supplier: type what was paid under Payment. (Money back from a supplier is a purchase return.)", "Receipt");
        decimal money = Rounding.Money(customer ? line.Receipt : line.Payment);
        decimal shortBy = Rounding.Money(line.Short);
        // A zero amount is refused even when a Short is typed. A short only rides on top of money
        // that actually moved.
        if (money <= 0) throw new PrilarexException($"Row {row}: type the amount {(customer ? "received" : "paid")}. Short is what is let go on top of it.", customer ? "Receipt" : "Payment");
        decimal owed = party.Balance - money;                     // still owed after the money row
        // Short may only write off what stays owed after the money. With a balance of ₹1,000 and
        // ₹900 received, owed is 100, so Short can be at most 100. When money is more than the
        // balance, owed is negative, so any Short is refused and the message shows ₹0.
        if (shortBy > 0 && shortBy > owed)
            throw new PrilarexException($"Row {row}: Short ₹{Inv.Inr(shortBy)} is more than the ₹{Inv.Inr(Math.Max(0, owed))} {(customer ? party.Name + " still owes after this receipt" : "still owed to " + party.Name + " after this payment")}.", "Short");

        var dn = await scope.NextNumberAsync(customer ? "RC" : "PY", fy);
        var (no, docNo, pseries) = (dn.Number, dn.DocNo, dn.Series);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = customer ? DocType.Receipt : DocType.Payment,
            Series = pseries, Fy = fy, Number = no, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
            UserId = s.UserId, PartyId = party.Id, PartyName = party.Name, Total = money,
            IdempotencyKey = key, Narration = Cut(line.Remark, NarrationMax), Version = 1
        };
        // Only the money moves the drawer or the bank; the short is book to book.
        doc.Tenders.Add(new Tender { Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = mode, Amount = money,
            Tendered = money, Verification = PaymentVerification.CashierConfirmed });
        // Money and short together settle the party's outstanding bills in turn; what earlier rows
        // already took from a bill is passed over.
        decimal left = money + shortBy;
        foreach (var bill in await OutstandingBillsAsync(db, party.Id, date))
        {
            // Whatever is left after the last open bill gets no allocation, but it still posts to
            // the party's balance below.
            if (left <= 0) break;
            // taken is shared across the rows of one sheet, so two rows for the same party cannot
            // both settle the same part of one bill.
            decimal t = bill.Outstanding - taken.GetValueOrDefault(bill.DocId);
            if (t <= 0) continue;
            decimal pay = Math.Min(left, t);
            db.Allocations.Add(new Allocation { Id = Guid.CreateVersion7(), SourceDocId = doc.Id,
                TargetDocId = bill.DocId, Amount = pay });
            taken[bill.DocId] = taken.GetValueOrDefault(bill.DocId) + pay;
            left -= pay;
        }
        string deal = shortBy > 0 ? ", short ₹" + Inv.Inr(shortBy) : "";
        if (customer)
            scope.Journal(doc, $"Receipt {docNo} from {party.Name}{deal}", new[]
            {
                (account, (Guid?)null, money, 0m), ("5300", (Guid?)null, shortBy, 0m),
                ("1100", (Guid?)party.Id, 0m, money + shortBy)
            });
        else
            scope.Journal(doc, $"Payment {docNo} to {party.Name}{deal}", new[]
            {
                ("2000", (Guid?)party.Id, money + shortBy, 0m), (account, (Guid?)null, 0m, money),
                ("5300", (Guid?)null, 0m, shortBy)
            });
        // The balance drops by money plus short for both kinds of party, which keeps it in step
        // with the amount allocated to bills.
        party.Balance -= money + shortBy;
        party.UpdatedAt = scope.Now;
        db.Documents.Add(doc);
        scope.Audit(customer ? "voucher.receipt" : "voucher.payment", "Document", doc.Id,
            Plain(docNo, party.Name + deal, money, mode.ToString(), s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        return doc;
    }

    private async Task<Document> ExpenseRowAsync(PrilarexDb db, PostingScope scope, Session s, SingleEntryLine line,
        int row, DateOnly date, string fy, TenderMode mode, string account, string key)
    {
        string head = (line.Head ?? "").Trim();
        // The head is checked against the stored column length before it is written to both
        // PartyName and ExpenseHead.
        string commentTooLong = db.TooLong<Document>(nameof(Document.ExpenseHead), head);
        if (commentTooLong != null) throw new PrilarexException($"Row {row}: {commentTooLong}", "ExpenseHead");
        // Expense rows take only Payment. A Receipt or Short on such a row is refused rather than
        // ignored.
        if (line.Receipt > 0 || line.Short > 0)
            throw new PrilarexException($"Row {row}: {head} is an expense: type what was paid under Payment.", "Payment");
        decimal amount = Rounding.Money(line.Payment);
        if (amount <= 0) throw new PrilarexException($"Row {row}: type the amount paid for {head}.", "Payment");

        var dn = await scope.NextNumberAsync("EX", fy);
        var (no, docNo, eseries) = (dn.Number, dn.DocNo, dn.Series);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Expense, Series = eseries, Fy = fy,
            Number = no, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now, UserId = s.UserId,
            PartyName = head, ExpenseHead = head, Total = amount, Narration = Cut(line.Remark, NarrationMax),
            IdempotencyKey = key, Version = 1
        };
        doc.Tenders.Add(new Tender { Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = mode, Amount = amount,
            Tendered = amount, Verification = PaymentVerification.CashierConfirmed });
        // The expense is debited to 6000 and the chosen money account is credited with the same
        // amount.
        scope.Journal(doc, "Expense: " + head, new[] { ("6000", (Guid?)null, amount, 0m), (account, (Guid?)null, 0m, amount) });
        db.Documents.Add(doc);
        scope.Audit("voucher.expense", "Document", doc.Id, Plain(docNo, head, amount, mode.ToString(), s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        return doc;
    }

    /// <summary>
    /// Posts the difference between the cash counted in the drawer and the cash book for the day, as a
    /// contra between cash (1000) and 5300. Owner only; a till that balances posts nothing and returns null.
    /// </summary>
    public virtual async Task<PostResult?> ShiftShortageAsync(Session s, string idempotencyKey, DateOnly date,
        decimal countedCash, string narration)
    {
        RequireRole(s, UserRole.Owner, "Shift in shortage");
        if (countedCash < 0) throw new PrilarexException("Type the cash counted in the drawer (0 if it is empty).", "Counted");
        await using var db = Dbs.Create();
        // A repeated idempotency key returns the earlier result before a posting scope is opened,
        // so no second document is posted.
        if (await SalesService.ExistingAsync(db, idempotencyKey) is { } existing) return existing;
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var businessDate = await ResolveBusinessDateAsync(db, store, date);
        decimal book = (await PositionAsync(db, "1000", businessDate)).OnDate;
        decimal diff = Rounding.Money(countedCash) - book;
        // This returns before NextNumberAsync, so a balanced till draws no CS number. Nothing is
        // committed.
        if (diff == 0) return null;                       // a till that balances posts nothing
        
        string fy = FinancialYear.For(businessDate, store.FyStartMonth);
        var dn = await scope.NextNumberAsync("CS", fy);
        var (no, docNo, tillSeries) = (dn.Number, dn.DocNo, dn.Series);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Contra, Series = tillSeries, Fy = fy,
            Number = no, DocNo = docNo, BusinessDate = businessDate, PostedAt = scope.Now, UserId = s.UserId,
            // The party name says whether the till was short or over.
            PartyName = diff < 0 ? "Cash short" : "Cash excess", Total = Math.Abs(diff),
            Narration = Cut(narration, NarrationMax), IdempotencyKey = idempotencyKey, Version = 1
        };
        // diff is signed and goes in the debit column of 1000 and the credit column of 5300 as it
        // is. For example, counted ₹4,950 against a book of ₹5,000 gives diff -50, which posts as
        // debit 1000 -50 and credit 5300 -50.
        scope.Journal(doc, doc.PartyName, new[] { ("1000", (Guid?)null, diff, 0m), ("5300", (Guid?)null, 0m, diff) });
        db.Documents.Add(doc);
        scope.Audit(ShiftShortageAction, "Document", doc.Id, Plain(docNo,
            $"{doc.PartyName} on {businessDate:dd-MM-yyyy}: counted ₹{Inv.Inr(Rounding.Money(countedCash))}, book ₹{Inv.Inr(book)}",
            doc.Total, "", s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        // This is the only commit in this method. Every earlier return or throw leaves nothing
        // written.
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0m, false);
    }

    // --- Business settings: the standard narrations ------------------------------------------------
    public virtual async Task<IReadOnlyList<string>> StandardNarrationsAsync()
    {
        await using var db = Dbs.Create();
        return ParseNarrations(await SettingsStore.GetAsync(db, StandardNarrationKey));
    }

    /// <summary>Always eight lines: a saved row with fewer comes back padded with blanks, and a row that
    /// does not parse reads as none.</summary>
    internal static List<string> ParseNarrations(string? json)
    {
        List<string>? saved = null;
        if (!string.IsNullOrWhiteSpace(json))
            try { saved = JsonSerializer.Deserialize<List<string>>(json, Json.Options); }
            catch (JsonException) { saved = null; }                          // garbage row: same as none
        // Null entries read as blanks. A saved list of three comes back with five blanks added,
        // and entries past the eighth are dropped.
        return Enumerable.Range(0, 8).Select(i => saved != null && i < saved.Count ? saved[i] ?? "" : "").ToList();
    }

    /// <summary>Owner only: saves the eight standard narrations (F2..F9), each trimmed and checked, and
    /// logs how many of them are filled in.</summary>
    public virtual async Task SaveStandardNarrationsAsync(Session s, IReadOnlyList<string> narrations)
    {
        RequireRole(s, UserRole.Owner, "Standard narration");
        // The list is cut or padded to exactly eight entries. Entry i is labelled F(i+2), so index
        // 0 is F2 and index 7 is F9.
        var settings = Enumerable.Range(0, 8).Select(i => i < narrations.Count ? (narrations[i] ?? "").Trim() : "").ToList();
        for (int i = 0; i < settings.Count; i++)
        {
            if (settings[i].Length > NarrationMax)
                throw new PrilarexException($"F{i + 2}: a narration is at most {NarrationMax} letters.", $"F{i + 2}");
            CheckName(settings[i], $"F{i + 2}");
        }
        await using var db = Dbs.Create();
        await SettingsStore.SetAsync(db, StandardNarrationKey, JsonSerializer.Serialize(settings, Json.Options));
        db.AuditLogs.Add(new AuditLog { StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = StandardNarrationKey, EntityType = "Setting",
            Details = Cut($"Standard narrations set by {s.UserName}: {settings.Count(x => x != "")} of 8", 2000) });
        await db.SaveChangesAsync();
    }

    // --- GST heads and return periods ------------------------------------------------------------
    /// <summary>The output tax accounts: CGST, SGST, IGST and Cess.</summary>
    public static readonly string[] GstHeads = { "2100", "2110", "2120", "2130" };

    /// <summary>The output tax accounts of a composition dealer: CGST and SGST.</summary>
    public static readonly string[] CompositionGstHeads = { "2100", "2110" };

    public static readonly string[] GstMoneyAccounts = { "1010", "1000" };

    public static readonly string[] NoNoteLedgers =
        { "4000", "4010", "4100", "5000", "5010", "5100", "5110", "5200", "5300" };

    public static readonly string[] ExpenseHeads =
    {
        "Rent", "Electricity", "Salary", "Transport", "Packing material", "Tea & refreshments", "Repairs",
        "Telephone/Internet", "Bank charges", "Other"
    };

    public static readonly string[] SingleEntryAccounts = { "1000", "1010", "1020" };

    /// <summary>The display name of a GST account code; any other code comes back as it is.</summary>
    public static string GstHeadName(string code) => code switch
    {
        "2100" => "CGST", "2110" => "SGST", "2120" => "IGST", "2130" => "Cess", "1300" => "Input GST", _ => code
    };

    /// <summary>The first day of the calendar quarter the date's month falls in.</summary>
    public static DateOnly GstQuarterStart(DateOnly d) => new(d.Year, (d.Month - 1) / 3 * 3 + 1, 1);

    /// <summary>"August 2026" for the month of a start, or the quarter's three months, MMM–MMM YYYY.</summary>
    public static string GstPeriodWords(DateOnly start, bool quarter)
    {
        // Without quarter, the day of start is ignored: 14 Aug 2026 gives "August 2026".
        if (!quarter) return new DateOnly(start.Year, start.Month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        var q = GstQuarterStart(start);
        // A start of 10 May 2026 with quarter set gives "Apr–Jun 2026". Only the quarter's end
        // carries the year.
        return q.ToString("MMM", CultureInfo.InvariantCulture) + "–" + q.AddMonths(2).ToString("MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>The number that follows position <paramref name="from"/> in the text, or 1 when there is none.</summary>
    internal static int TrailingNumber(string text, int from) =>
        text.Length > from && int.TryParse(text.Substring(from), out int number) ? number : 1;
}
