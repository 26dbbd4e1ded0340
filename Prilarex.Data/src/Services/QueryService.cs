using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// Queries for the screens. No posting logic.
/// </summary>
public partial class QueryService(DbFactory dbs, IClock clock)
{
	private const string NoLongerHere = "a user no longer in this shop";

	/// <summary>Why Bill Profit won't open for this person.</summary>
	public const string BillProfitRefusal =
		"Bill profit shows what the goods cost, so it opens for a manager or the owner. "
		+ "Ask one of them, or press Ctrl+U to sign in as one.";
#if false // Another version: ToReviewAsync counts the "*.review" actions, the list QueryService.Settings builds.
	/// <summary>The actions the owner's review list covers.</summary>
	public static readonly string[] ReviewActions = ["quick_sale.modify","purchase.modify","document.cancel","document.voucher","cash.cancel","stock.cancel"];
#endif

	/// <summary>Active usernames for the sign-in box — never a person's name.</summary>
	public virtual async Task<List<string>> ActiveUsernamesAsync()
	{
		await using var db = dbs.Create();
		// Highest role first, so managers and the owner sit at the top of the sign-in box.
		return await db.Users.AsNoTracking().Where(u=>u.Active).OrderByDescending(u=>u.Role).Select(u=>u.Username).ToListAsync();
	}

	public virtual async Task<List<UserInfo>> UsersAsync()
	{
		await using var db = dbs.Create();
		return await db.Users.AsNoTracking().OrderBy(u=>u.Name).Select(u=>new UserInfo(u.Id,u.Name,u.Username,u.Role,u.Active)).ToListAsync();
	}

	public virtual async Task<Party?> PartyAsync(Guid id)
	{
		await using var db=dbs.Create();
		return await db.Parties.AsNoTracking().FirstOrDefaultAsync(p=>p.Id==id);
	}

    public virtual async Task<Document?> DocumentAsync(Session s, Guid id)
    {
        await using var db=dbs.Create();
        var doc=await db.Documents.AsNoTracking().Include(d=>d.Lines).Include(d=>d.Tenders).FirstOrDefaultAsync(d=>d.Id==id);
        // The cost check runs after the read, so a refused type throws rather than returning null.
        if(doc is not null) SeesDocuments(s,doc.Type);
        return doc;
    }

    /// <summary>A document type with a cost report opens only for those who see that report.</summary>
    private static void SeesDocuments(Session s, DocType type)
    {
        var report=CostRule.ReportOf(type);
        // Throws, so every caller stops before any rows are read or returned.
        if(report is not null && !CostRule.SeesReport(s,report)) throw new PrilarexException("Only the owner or a manager sees purchase costs.");
    }


    /// <summary>
    /// What the document has become. A sale or purchase gets changed by
    /// making a newer version, not by editing the one on paper.
    /// </summary>
    public virtual async Task<Document?> LatestRevisionAsync(Guid id)
    {
        await using var db=dbs.Create();
        var doc=await db.Documents.AsNoTracking().Include(x=>x.Lines).Include(x=>x.Tenders).FirstOrDefaultAsync(x=>x.Id==id);
        // Only a cancelled sale or purchase can have been superseded by a later revision; any
        // other document, or one still posted or drafted, is returned as it was read.
        if(doc is null || (doc.Type!=DocType.Sale && doc.Type!=DocType.Purchase) || doc.Status!=DocStatus.Cancelled) return doc;

        // The newest revision above this one wins, with lines and tenders loaded so the caller
        // gets a complete bill; with no higher revision the cancelled one itself comes back.
        var newest=await VersionsOf(db,doc).Where(x=>x.Revision>doc.Revision).OrderByDescending(x=>x.Revision).Include(x=>x.Lines).Include(x=>x.Tenders).FirstOrDefaultAsync();
        return newest ?? doc;
    }

    /// <summary>
    /// The bill that took this one's place, or null. `ReplacedByAsync`
    /// goes through the same rule that found the replacement, so the
    /// screen and the refusal can only agree.
    /// </summary>
    public virtual async Task<BillChange?> ReplacedByAsync(Guid billId)
    {
        await using var db = dbs.Create();
        var bill = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d=>d.Id==billId && d.Type==DocType.Sale);
        if (bill is null) return null;
        var next = await SalesService.ReplacementAsync(db, bill);
        if (next is null) return null;
        // The earliest posted return against the original bill, if any; with none the result
        // carries an empty id and an empty number.
        var returned=await db.Documents.AsNoTracking().Where(d=>d.Type==DocType.SaleReturn && d.OriginalDocId==bill.Id && d.Status==DocStatus.Posted).OrderBy(d=>d.PostedAt).FirstOrDefaultAsync();
        return new(next.Id,next.DocNo,returned?.Id??Guid.Empty,returned?.DocNo??"");
    }

    public virtual async Task<string?> ModifyRefusalAsync(Guid billId)
    {
        await using var db = dbs.Create();
        var bill = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == billId && d.Type == DocType.Sale);
        return bill is null ? null : await SalesService.ModifyRefusalAsync(db, bill);
    }

    /// <summary>The bill changes an owner has yet to look at.</summary>
    public virtual Task<List<AuditLog>> BillChangesToReviewAsync(Session s) => ReviewRowsAsync(s, "modify.review");

    public virtual Task<List<AuditLog>> ToReviewAsync(Session s)
        => ReviewRowsAsync(s, ReviewActions);

    private async Task<List<AuditLog>> ReviewRowsAsync(Session s, params string[] actions)
    {
        // Anyone below owner gets an empty list rather than an error, unlike the voucher calls.
        if (!s.IsAtLeast(UserRole.Owner)) return [];
        await using var db = dbs.Create();
        return await ReviewReport.InAsync(db, null, null, null,actions);
    }



#if false // Another version: QueryService.UncheckedVouchers builds the report itself; VoucherChecks.UncheckedListAsync is nowhere.
    /// <summary>The vouchers not yet ticked, as a report.</summary>
    public virtual async Task<ReportTable> UncheckedVouchersAsync(Session s, DateOnly from, DateOnly to, string? user)
    {
        // Same refusal as OwnerOnly, checked before the database is opened.
        if (!s.IsAtLeast(UserRole.Owner)) throw new PrilarexException($"Vouchers need {UserRole.Owner} permission. Ask the owner to sign in.");
        await using var db = dbs.Create();
        return await VoucherChecks.UncheckedListAsync(db,from,to,user);
    }
#endif

    /// <summary>
    /// Ticks or unticks a voucher against the paper in the file; only the
    /// owner does either.
    /// </summary>
    public virtual async Task<VoucherTick> TickVoucherAsync(Session s, Guid documentId, bool tick)
    {
        OwnerOnly(s,"Ticking vouchers");
        await using var db = dbs.Create();
        return await VoucherChecks.TickAsync(db,s,clock,documentId,tick);
    }

    private static void OwnerOnly(Session s, string what)
    {
        if (!s.IsAtLeast(UserRole.Owner))
            throw new PrilarexException($"{what} needs {UserRole.Owner} permission. Ask the owner to sign in.");
    }

    /// <summary>The last few posted bills, named the way they are printed. For reading back.</summary>
    public virtual async Task<List<RecentBillRow>> RecentSalesAsync(int take)
    {
        await using var db = dbs.Create();
        // The take is held between 1 and 50, so zero or a negative value still returns one bill.
        return await NewestNumberFirst(db.Documents.AsNoTracking()
                .Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted))
            .Take(Math.Clamp(take, 1, 50))
            .Select(d => new RecentBillRow(d.DocNo, d.Total))
            .ToListAsync();
    }

    /// <summary>
    /// What this customer last paid for this item — the newest posted
    /// sale's rate, or null when there is no such bill.
    /// </summary>
    public virtual async Task<LastDeal?> LastDealAsync(Guid partyId, Guid productId)
    {
        await using var db = dbs.Create();
        return await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted && d.PartyId == partyId)
            .SelectMany(d => d.Lines.Where(l => l.ProductId == productId)
                .Select(l => new { d.DocNo, d.BusinessDate, l.UnitPrice, l.Qty }))
            .OrderByDescending(x => x.BusinessDate)
            .Select(x => new LastDeal(x.BusinessDate, x.DocNo, x.UnitPrice, x.Qty))
            .FirstOrDefaultAsync();
    }

#if false // Another version: PartyActivity is the last-bill/last-payment record QueryService.Parties builds.
    /// <summary>
    /// What one party has posted, newest first: the head list the ledger
    /// acts on.
    /// </summary>
    public virtual async Task<PartyActivity> PartyActivityAsync(Guid partyId)
    {
        await using var db = dbs.Create();
        return new PartyActivity
        {
            Sales = await db.Documents.AsNoTracking()
                .Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted && d.PartyId == partyId)
                .OrderByDescending(d => d.BusinessDate).ThenByDescending(d => d.Number)
                .ToListAsync(),
            Payments = await db.Vouchers.AsNoTracking()
                .Where(v => v.Status == DocStatus.Posted && v.PartyId == partyId)
                .OrderByDescending(v => v.BusinessDate).ThenByDescending(v => v.Number)
                .ToListAsync()
        };
    }
#endif

    /// <summary>Search posted documents. Every filter is optional.</summary>
    public virtual async Task<List<Document>> DocumentsAsync(Session s, DocumentQuery q)
    {
        // The list asks for one kind (sales or purchases) only when narrowed to bills to modify; a
        // kind this person may not read is refused, and the whole list leaves such kinds out.
        DocType? type = q.ModifyOnly ? (q.Purchases ? DocType.Purchase : DocType.Sale) : null;
        if (type is { } kind) SeesDocuments(s,kind);
        var leftOut = CostRule.LeftOut(s, Enum.GetValues<DocType>());
        await using var db = dbs.Create();
        var query = type is { } only ? db.Documents.AsNoTracking().Where(d => d.Type == only)
                                     : db.Documents.AsNoTracking().Where(d => !leftOut.Contains(d.Type));

        if (q.Date is { } from) query = query.Where(d => d.BusinessDate >= from);
        if (q.To is { } to) query = query.Where(d => d.BusinessDate <= to);
        if (!string.IsNullOrWhiteSpace(q.Party))
        {
            // The party is typed, not picked, so it matches anywhere in the name, case ignored.
            var name = q.Party.Trim().ToLower();
            query = query.Where(d => d.PartyName.ToLower().Contains(name));
        }
#if false // Filters of another DocumentQuery: neither the list's DocumentQuery (BillContext) nor Document has cheques, series, treasuries, a status or total bounds.
        if (q.PartyId is { } party) query = query.Where(d => d.PartyId == party);
        // A due filter compares against the clock's today, so the same query can give different
        // rows from one day to the next.
        if (q.Cheque == ChequeFilter.Due) query=query.Where(d=>d.DueDate!=null && d.DueDate<=clock.Today());
        else if (q.Cheque == ChequeFilter.ByState) query=query.Where(d=>d.ChequeState==q.ChequeState);
        if (!string.IsNullOrWhiteSpace(q.Series)) query = query.Where(d => d.Series == q.Series);
        if (q.TreasuryId is { } treasury) query = query.Where(d => d.TreasuryId == treasury || d.LegTreasuryId == treasury);
        // Without an explicit status, bills that were replaced are dropped so each sale shows
        // once; asking for a status turns that off.
        if (q.Status is { } status) query = query.Where(d => d.Status == status);
        else query = ReplacedBills.NotReplaced(query, db);
        if (q.MinTotal is { } min) query = query.Where(d => d.Total >= min);
        if (q.MaxTotal is { } max) query = query.Where(d => d.Total <= max);
#endif
        // Bills that were replaced are dropped so each sale shows once.
        query = ReplacedBills.NotReplaced(query, db);
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // Case is ignored by lowering both sides; the term matches anywhere in our number or
            // the vendor's reference.
            var needle = q.Search.Trim().ToLower();
            query = query.Where(d => d.DocNo.ToLower().Contains(needle) || d.RefNo.ToLower().Contains(needle));
        }

        // Newest business date first, ties broken by bill number ascending; q.Take caps the rows.
        return await query.OrderByDescending(d=>d.BusinessDate).ThenBy(d=>d.DocNo).Take(q.Take).ToListAsync();
    }



    /// <summary>
    /// How many times each asked-for bill was printed, summed over every
    /// version of the same bill. A bill never printed maps to zero.
    /// </summary>
    public virtual async Task<Dictionary<Guid,int>> AllPrintsAsync(IReadOnlyList<Guid> docIds)
    {
        var result=new Dictionary<Guid,int>();
        if(docIds.Count==0) return result;
        await using var db=dbs.Create();
        var docs=await db.Documents.AsNoTracking().Where(d=>docIds.Contains(d.Id)).ToListAsync();
        var numbers=docs.Select(d=>d.Number).Distinct().ToList();
        // Filtering by number alone over-fetches across types, series and years; SameBill narrows
        // it in memory.
        var lines=await db.Documents.AsNoTracking().Where(d=>numbers.Contains(d.Number) && d.PrintCount>0).ToListAsync();
        // Each asked-for bill sums the print counts of every row sharing its type, series, year
        // and number, so printing revision 1 twice and revision 2 once gives 3 for either id. Ids
        // not found in the table get no entry.
        foreach(var d in docs) result[d.Id]=lines.Where(p=>SameBill(p,d)).Sum(p=>p.PrintCount);
        return result;
    }

    /// <summary>One lookup for every row on the screen, not one per row.</summary>
    public virtual async Task<Dictionary<Guid,string>> ReplacedByNumbersAsync(IReadOnlyList<Guid> billIds)
    {
        var result=new Dictionary<Guid,string>();
        if(billIds.Count==0) return result;
        await using var db=dbs.Create();
        // Every replacing sale in the table is read, not just those for the asked-for bills, so
        // this is one query regardless of how many rows the screen shows.
        var slips=await db.Documents.AsNoTracking().Where(d=>d.Type==DocType.Sale && d.OriginalDocId!=null).OrderByDescending(d=>d.PostedAt).ToListAsync();
        var wanted=billIds.ToHashSet();
        // oldest slip first, so a bill with two replacements names the later one
        foreach(var slip in slips.AsEnumerable().Reverse()) if(wanted.Contains(slip.OriginalDocId!.Value)) result[slip.OriginalDocId.Value]=slip.DocNo;
        return result;
    }

#if false // Another version: BillHistory is (Rows, Prints), which QueryService.BillHistory builds.
    /// <summary>Everything that changed one bill, oldest first, for the Bill History screen.</summary>
    public virtual async Task<BillHistory> BillHistoryAsync(Guid docId)
    {
        var empty=new BillHistory(Guid.Empty,"",null,null,[],[]);
        await using var db=dbs.Create();
        var first=await db.Documents.AsNoTracking().FirstOrDefaultAsync(d=>d.Id==docId);
        if(first is null) return empty;

        Document? header=null;
        // A cancelled bill's own record can carry an unrelated original — the
        // one it was cancelled instead of — so only the bill that replaced it is the original.
        if(first.Type==DocType.Sale) header=await db.Documents.AsNoTracking().FirstOrDefaultAsync(d=>d.Type==DocType.Sale && d.OriginalDocId==docId);
        else if(first.OriginalDocId is not null) header=await db.Documents.AsNoTracking().FirstOrDefaultAsync(d=>d.Id==first.OriginalDocId);
        header??=first;

        // Versions are matched on type, series, year and number, so this list holds every revision
        // of this one bill, ordered by revision.
        var versions=await VersionsOf(db,header).OrderBy(d=>d.Revision).Include(d=>d.Lines).Include(d=>d.Tenders).ToListAsync();
        // The whole document audit log is read and then filtered in memory by SameBill; its order
        // by time is kept.
        var log=await db.Audit.AsNoTracking().Where(e=>e.EntityType=="Document").OrderBy(e=>e.At).ToListAsync();
        // The header's date fills both date slots of the history.
        return new BillHistory(header.Id,header.DocNo,header.Date,header.Date,versions,log.Where(e=>SameBill(e,header)).ToList());
    }
#endif

    /// <summary>
    /// The newest bill of this sale's kind for the same party, strictly
    /// after or strictly before it — or null at the top or bottom of the
    /// list. One query; what the Down/Up keys of feature 14 ask each press.
    /// </summary>
    public virtual async Task<Guid?> NeighbourBillAsync(Guid docId, bool next)
    {
        await using var db=dbs.Create();
        var doc=await db.Documents.AsNoTracking().FirstOrDefaultAsync(d=>d.Id==docId);
        if(doc is null) return null;
        IQueryable<Document> q=db.Documents.AsNoTracking().Where(d=>d.Type==doc.Type && d.PartyId==doc.PartyId);
        // The step off this bill is read off the screen's newest-first list
        // (feature 4.2), so to feature 14 its "next" is the bill printed BEFORE
        // it this year and its "previous" the one printed AFTER.
        q=next ? q.Where(d=>d.Fy==doc.Fy && d.Number<doc.Number).OrderByDescending(d=>d.Number)
               : q.Where(d=>d.Fy==doc.Fy && d.Number>doc.Number).OrderBy(d=>d.Number);
        // At the end of the list a cancelled bill gets a second chance through
        // ReboundNeighbourAsync; a posted or drafted bill just returns null.
        return (await q.Select(d=>d.Id as Guid?).FirstOrDefaultAsync()) ?? (doc.Status==DocStatus.Cancelled ? await ReboundNeighbourAsync(doc.Id,next) : null);
    }

    private static IQueryable<Document> SeriesOf(PrilarexDb db, Document doc) => db.Documents.AsNoTracking().Where(d=>d.Type==doc.Type && d.Series==doc.Series && d.Fy==doc.Fy);
    private static IQueryable<Document> VersionsOf(PrilarexDb db, Document doc) => SeriesOf(db,doc).Where(d=>d.Number==doc.Number);

    private static bool SameBill(Document a, Document b)=>a.Type==b.Type && a.Series==b.Series && a.Fy==b.Fy && a.Number==b.Number;

    /// <summary>
    /// Posted sales, newest first, for the Sale Return screen to pick the
    /// bill that went out. A party narrows it; without one the take still
    /// caps the history, so the list stays usable.
    /// </summary>
    public virtual async Task<List<Document>> PostedSalesAsync(Guid? partyId, int take)
    {
        await using var db = dbs.Create();
        var q = ReplacedBills.NotReplaced(db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted), db);
        if (partyId is { } p) q = q.Where(d => d.PartyId == p);
        // Between 1 and 200 bills, so a missing party cannot pull the whole sales history.
        return await NewestNumberFirst(q).Take(Math.Clamp(take, 1, 200)).ToListAsync();
    }

    /// <summary>What the shop has bought, posted bills only and newest number first.</summary>
    public virtual async Task<List<Document>> PostedPurchasesAsync(Session s, int take, Guid? supplierId = null)
    {
        SeesDocuments(s,DocType.Purchase);
        await using var db = dbs.Create();
        var q=(IQueryable<Document>)db.Documents.AsNoTracking()
            .Where(x=>x.Type==DocType.Purchase && x.Status==DocStatus.Posted);
        if(supplierId is {} sid) q=q.Where(x=>x.PartyId==sid);
        // Between 1 and 500 purchases.
        return await NewestNumberFirst(q).Take(Math.Clamp(take,1,500)).ToListAsync();
    }

    /// <summary>Newest first: year, series, number, then revision.</summary>
    private static IOrderedQueryable<Document> NewestNumberFirst(IQueryable<Document> q)
        => q.OrderByDescending(d=>d.Fy).ThenByDescending(d=>d.Series).ThenByDescending(d=>d.Number).ThenByDescending(d=>d.Revision);

    private static IOrderedQueryable<Document> ThenNewestNumberFirst(IOrderedQueryable<Document> q)
        => q.ThenByDescending(d=>d.Fy).ThenByDescending(d=>d.Series).ThenByDescending(d=>d.Number).ThenByDescending(d=>d.Revision);

    /// <summary>Find one by typed bill number: just the number, or the whole docno, case not mattering.</summary>
    public virtual async Task<Document?> FindSaleByNumberAsync(string typed)
    {
        await using var db = dbs.Create();
        return await SaleByNumberAsync(db, typed);
    }

    private static IOrderedQueryable<Document> ByTypedNumber(IQueryable<Document> q, string typed)
    {
        var t = typed.Trim().ToUpperInvariant();
        // A bare number like "42" becomes the tail "/00042", padded to five digits, so it matches
        // the end of a full docno; a typed full docno matches exactly instead.
        var tail = "/" + t.PadLeft(5, '0');
        // Empty input never matches anything, and among several matches the newest year, series,
        // number and revision comes first.
        return NewestNumberFirst(q.Where(x => t != "" && (x.DocNo == t || x.DocNo.EndsWith(tail))));
    }

    /// <summary>The business date of the earliest entry, or null when there is none.</summary>
    public virtual async Task<DateOnly?> FirstEntryDateAsync()
    {
        await using var db = dbs.Create();
        return await db.Documents.AsNoTracking().OrderBy(d=>d.BusinessDate).Select(d=>(DateOnly?)d.BusinessDate).FirstOrDefaultAsync();
    }

#if false // Other versions: BillStatusInfo is the full status QueryService.BillStatus builds, and BillProfitInfo the bill with its lines (QueryService.BillProfit).
    /// <summary>Tracking for one bill number, whether a sale's or a return's: the still-live bill once a replacement took the number, or the two together when only a return is left. Posted work only.</summary>
    public virtual async Task<BillStatusInfo?> BillStatusAsync(string typed)
    {
        var doc=await FindSaleByNumberAsync(typed);
        if(doc is null) return null;
        // A sale is swapped for whichever bill under that number is still live, counting sales and
        // returns; if none is live the lookup gives null.
        if(doc.Type==DocType.Sale) doc=ReplacedBills.Live(await ReplacedBills.NumberedAsync(dbs,doc.DocNo),
                                                          r=>r.Type==DocType.Sale || r.Type==DocType.SaleReturn);
        if(doc is null) return null;
        await using var db=dbs.Create();
        var returns=doc.Type==DocType.Sale
            ? await db.Documents.AsNoTracking().Where(d=>d.OriginalDocId==doc.Id && d.Type==DocType.SaleReturn && d.Status==DocStatus.Posted).OrderBy(d=>d.BusinessDate).ToListAsync()
            : [];
        return new BillStatusInfo(doc,returns);
    }

    /// <summary>A bill's status together with whether this person may see its cost.</summary>
    public virtual async Task<BillProfitInfo> BillProfitAsync(Session s, string typed)
        => new(await BillStatusAsync(typed), CostRule.SeesCost(s));
#endif

    private static Task<Document?> SaleByNumberAsync(PrilarexDb db, string typed)
        => ByTypedNumber(db.Documents.AsNoTracking().Where(x => x.Type == DocType.Sale), typed).FirstOrDefaultAsync();

    /// <summary>
    /// A posted purchase by the vendor's bill number or by ours, narrowed to
    /// one supplier when one is given. Only those who see purchase costs may ask.
    /// </summary>
    public virtual async Task<Document?> FindPurchaseByNumberAsync(Session s, string typed, Guid? supplierId)
    {
        SeesDocuments(s,DocType.Purchase);
        await using var db = dbs.Create();
        var t = typed.Trim().ToUpperInvariant();
        // Blank input is refused before any query runs.
        if (t == "") return null;
        // Only a posted bill: a bill still being drafted is not a bill another
        // bill can refer to, modified to or printed off as coming from.
        var q = db.Documents.AsNoTracking().Where(x => x.Type == DocType.Purchase && x.Status == DocStatus.Posted);
        if (supplierId is { } sid) q = q.Where(x => x.PartyId == sid);
        // The exact bill the vendor printed wins over a guess at ours.
        return await NewestNumberFirst(q.Where(x => x.RefNo.ToUpper() == t)).FirstOrDefaultAsync()
            ?? await ByTypedNumber(q, t).FirstOrDefaultAsync();
    }

    /// <summary>What has already gone back on this bill, per line — so a later return won't send more back than exists.</summary>
    public virtual async Task<Dictionary<Guid,decimal>> ReturnedQuantitiesAsync(Guid saleId)
    {
        // Only the quantity per line is kept from each returned entry.
        return (await ReturnedAsync(saleId)).ToDictionary(x=>x.Key,x=>x.Value.Quantity);
    }
}
