using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// Read-only checker: every invariant the data should satisfy, verified
/// against the raw rows. Run it after any restore, import, or crash. It
/// reports, it does not repair: a mismatch means something above this layer
/// broke, and the fix belongs there.
public sealed class IntegrityService(DbFactory dbs)
{
    public async Task<IntegrityReport> CheckAsync()
    {
        // The timing covers the whole run, including every query, and becomes the report's elapsed
        // time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var issues = new List<string>();
        // The context is disposed when the method returns, so every query below shares it and its
        // connection.
        await using var db = dbs.Create();

        // SQLite's own checks first.
        var c = db.Database.GetDbConnection();
        await c.OpenAsync();
        if (!db.IsPostgres)
        {
            await using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single row "ok" when the file is sound; otherwise
                // the first row returned is recorded verbatim.
                var ok = (string?)await cmd.ExecuteScalarAsync();
                if (ok != "ok") issues.Add("SQLite integrity_check: " + ok);

                cmd.CommandText = "PRAGMA foreign_key_check;";
                // Only the first violating row is reported; column 0 of a foreign_key_check row is
                // the name of the child table.
                await using var rd = await cmd.ExecuteReaderAsync();
                if (await rd.ReadAsync())
                    issues.Add("SQLite foreign_key_check: violation in " + rd.GetString(0));
            }
        }

        var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        var lines = await db.JournalLines.AsNoTracking().ToListAsync();
        var entries = await db.JournalEntries.AsNoTracking().ToListAsync();

        // Each entry must balance on its own: for example, lines debiting 500 and crediting 300 +
        // 200 pass, while 300 + 100 fails.
        foreach (var g in lines.GroupBy(l => l.EntryId))
            if (g.Sum(l => l.Debit) != g.Sum(l => l.Credit))
                issues.Add($"Journal entry {g.Key} does not balance");

        var lineEntries = lines.Select(l => l.EntryId).ToHashSet();
        foreach (var e in entries.Where(e => !lineEntries.Contains(e.Id)))
            issues.Add($"Journal entry {e.Id} has no lines");

        var moves = await db.StockMovements.AsNoTracking().ToListAsync();
        var products = await db.Products.AsNoTracking().ToListAsync();
        // Only saleable-location movements count toward a product's cached on-hand quantity and
        // stock value; other locations are left out.
        var saleable = moves.Where(m => m.Location == StockLocation.Saleable)
            .GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Qty), Val: g.Sum(x => x.Value)));
        foreach (var p in products)
        {
            // A product with no saleable movements gets the default (0, 0), so any nonzero cached
            // figure is flagged.
            var (q, v) = saleable.GetValueOrDefault(p.Id);
            if (q != p.OnHand || v != p.StockValue)
                issues.Add($"Stock of {p.Name}: cached {p.OnHand}/{p.StockValue} vs ledger {q}/{v}");
        }

        var batches = await db.Batches.AsNoTracking().ToListAsync();
        // Movements with no batch are skipped, and quantities are summed per batch.
        var batchQty = moves.Where(m => m.BatchId != null && m.Location == StockLocation.Saleable)
            .GroupBy(m => m.BatchId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        foreach (var b in batches)
            if (b.OnHand != batchQty.GetValueOrDefault(b.Id))
                issues.Add($"Batch {b.BatchNo}: cached {b.OnHand} vs ledger {batchQty.GetValueOrDefault(b.Id)}");

        var invTotal = products.Sum(x => x.StockValue);
        // Gl returns the net debit-minus-credit balance of the account with the given code,
        // limited to one party when a party is given.
        decimal Gl(string code, Guid? party = null) =>
            lines.Where(l => accounts[l.AccountId] == code
                          && (party is null ? true : l.PartyId == party))
                 .Sum(l => l.Debit - l.Credit);
        if (Gl("1200") != invTotal)
            issues.Add($"Inventory account {Gl("1200")} vs stock value {invTotal}");

        foreach (var p in await db.Parties.AsNoTracking().ToListAsync())
        {
            // Customers are checked against 1100 as a debit balance. Every other kind is checked
            // against 2000, negated so that a credit balance reads as positive.
            var gl = p.Kind == PartyKind.Customer ? Gl("1100", p.Id) : -Gl("2000", p.Id);
            if (gl != p.Balance)
                issues.Add($"Party {p.Name}: cached {p.Balance} vs ledger {gl}");
        }

        var docs = await db.Documents.AsNoTracking()
            .Include(d => d.Lines).Include(d => d.Tenders).ToListAsync();
        var docJournal = entries.Select(e => e.DocumentId).ToHashSet();
        var docOutbox = await db.Outbox.AsNoTracking()
            .Where(o => o.EventType == "document.posted").Select(o => o.EntityId).ToListAsync();
        var docsOutbox = docOutbox.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var docById = docs.ToDictionary(x => x.Id, x => x.Type);
        foreach (var d in docs)
        {
            if (d.Type is DocType.Sale or DocType.Purchase or DocType.SaleReturn
                       or DocType.PurchaseReturn or DocType.Estimate or DocType.Order)
            {
                // For purchases, other charges are part of the total. For every other listed type,
                // the lines plus round-off must equal the total.
                var sum = d.Lines.Sum(l => l.LineTotal) + d.RoundOff
                        + (d.Type == DocType.Purchase ? d.OtherCharges : 0);
                if (sum != d.Total)
                    issues.Add($"{d.DocNo}: lines {sum} vs total {d.Total}");
                if (d.Lines.Sum(l => l.Cgst) != d.Cgst || d.Lines.Sum(l => l.Sgst) != d.Sgst ||
                    d.Lines.Sum(l => l.Igst) != d.Igst)
                    issues.Add($"{d.DocNo}: line taxes do not add up to the bill's taxes");
                foreach (var l in d.Lines.Where(l =>
                         l.Taxable + l.Cgst + l.Sgst + l.Igst + l.Cess != l.LineTotal))
                    issues.Add($"{d.DocNo} line {l.LineNo}: taxable + tax ≠ line total");
            }
            // For sales, the tenders must add up to exactly the bill total.
            if (d.Type == DocType.Sale)
                if (d.Tenders.Sum(t => t.Amount) != d.Total)
                    issues.Add($"{d.DocNo}: tenders {d.Tenders.Sum(t => t.Amount)} vs total {d.Total}");
            // A challan carries the stock effect without a journal entry of its
            // own. A cancellation of a challan's movement is treated the same.
            // Anything else without a journal entry is a bug.
            bool challan = ChallanRules.Is(d.Type)
                || d.Type == DocType.Cancellation && d.OriginalDocId is { } o0 && ChallanRules.Is(docById.GetValueOrDefault(o0));
            // Documents with a zero total are exempt from needing a journal entry.
            if (d.Total != 0 && !docJournal.Contains(d.Id) && !challan)
                issues.Add($"{d.DocNo}: no journal entry");
            var seen = docsOutbox.GetValueOrDefault(d.Id);
            // Documents whose idempotency key starts with "recovered:" must have no
            // "document.posted" outbox event; every other document must have exactly one.
            var want = d.IdempotencyKey.StartsWith("recovered:") ? 0 : 1;
            if (seen != want) issues.Add($"{d.DocNo}: {seen} outbox document events (expected {want})");
            // A cancelled document must point at an existing reversal document.
            if (d.Status == DocStatus.Cancelled && d.CancelledByDocId is { } cid)
            {
                // The reversal document only has to exist among the loaded documents; its type and
                // status are not checked.
                if (docs.All(x => x.Id != cid))
                    issues.Add($"{d.DocNo}: cancelled without its reversal document");
            }
            else if (d.Status == DocStatus.Cancelled)
                issues.Add($"{d.DocNo}: cancelled without its reversal document");
        }

        // Series numbering per series per year: a gap is a lost number.
        foreach (var acc in docs.GroupBy(d => (d.Series, d.Fy)))
        {
            // Distinct sorted numbers are contiguous only when they start at 1 and the last equals
            // the count: 1, 2, 4 gives count 3 and last 4, which is flagged.
            var nums = acc.Select(d => d.Number).Distinct().OrderBy(n => n).ToList();
            if (nums.Count > 0 && (nums[0] != 1 || nums[^1] != nums.Count))
                issues.Add($"Series {acc.Key.Series} {acc.Key.Fy}: numbers not contiguous (1..{nums[^1]}, {nums.Count} used)");
            // One CURRENT version per document: an edit must supersede the
            // prior even across sessions, however stale that session's copy.
            foreach (var g in acc.GroupBy(d => d.Number).Where(x => x.Count(d => d.Status == DocStatus.Posted) > 1))
                issues.Add($"Series {acc.Key.Series} {acc.Key.Fy} #{g.Key}: more than one current version");
        }

        var allocs = await db.Allocations.AsNoTracking().ToListAsync();
        // Allocations are summed per target document.
        var alloc = allocs.GroupBy(a => a.TargetDocId).ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));
        foreach (var (target, a) in alloc)
        {
            var d = docs.FirstOrDefault(x => x.Id == target);
            // The allocated sum is compared against the absolute total, so negative-total
            // documents are measured by magnitude. Targets not found among the documents are
            // skipped.
            if (d is not null && a > Math.Abs(d.Total))
                issues.Add($"{d.DocNo}: allocated {a} > total {d.Total}");
        }

        // The "allocations" count is the number of distinct target documents, not allocation rows.
        // The other counts are taken from the loaded lists or from fresh count queries.
        var counts = new Dictionary<string, long>
        {
            ["documents"] = docs.Count,
            ["documentLines"] = docs.Sum(d => d.Lines.Count),
            ["stockMovements"] = moves.Count,
            ["journalEntries"] = entries.Count,
            ["journalLines"] = lines.Count,
            ["outbox"] = await db.Outbox.LongCountAsync(),
            ["outboxPending"] = await db.Outbox.LongCountAsync(o => o.Status == OutboxStatus.Pending),
            ["allocations"] = alloc.Count,
            ["loyaltyEntries"] = await db.LoyaltyEntries.LongCountAsync(),
            ["audit"] = await db.AuditLogs.LongCountAsync(),
            ["drafts"] = await db.Drafts.LongCountAsync(),
            ["barcodes"] = await db.Barcodes.LongCountAsync(),
        };
        return new IntegrityReport(issues, counts, sw.Elapsed);
    }
}
