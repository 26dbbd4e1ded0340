using Microsoft.EntityFrameworkCore;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace Prilarex.Data.Services;

// Prints barcode labels: item name, optional shop name, optional price, the Code-128 or EAN-13.
// Items without a barcode of their own get an in-store EAN-13 first.
public class LabelService : ServiceBase
{
    public const int MaxLabelsPerItem = 500;

    public LabelService(DbFactory dbs, IClock clock) : base(dbs, clock)
    {
    }

    // The printable stream for a batch: each request repeated its number of times, in request order.
    public virtual async Task<IReadOnlyList<LabelModel>> BuildAsync(Session s, IReadOnlyList<LabelRequest> requests)
    {
        if (requests.Count == 0)
            throw new PrilarexException("Choose at least one item.");
        // Every count is checked before any database work, so one bad count rejects the whole
        // batch and nothing is printed or assigned.
        if (requests.Any(r => r.Count < 1 || r.Count > MaxLabelsPerItem))
            throw new PrilarexException($"Number of labels must be 1 to {MaxLabelsPerItem}.", "Count");

        await using var db = Dbs.Create();
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var store = await StoreAsync(db, s.StoreId);
        var layout = LabelLayout.From(policy);

        var result = new List<LabelModel>();
        foreach (var r in requests)
        {
            var p = await db.Products.Include(x => x.Barcodes)
                        .FirstOrDefaultAsync(x => x.Id == r.ProductId && x.StoreId == s.StoreId)
                    ?? throw new PrilarexException("Item not found.");
            // This may assign and commit a new in-store code, even if a later request in the same
            // batch fails.
            var code = await CodeForAsync(db, s, p);
            var rate = p.SalePrice;
            var mrp = p.Mrp;
            if (r.BatchId is { } bid)
            {
                var b = await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == bid && x.ProductId == p.Id)
                        ?? throw new PrilarexException("Batch not found for this item.");
                // A batch price of zero or less keeps the item's own rate, but the batch MRP
                // always replaces the item's.
                if (b.SalePrice > 0) rate = b.SalePrice;
                mrp = b.Mrp;
            }
            string price = layout.Price switch
            {
                "MRP" => $"MRP: {mrp:0.00}",
                "Both" => $"MRP: {mrp:0.00}  RATE: {rate:0.00}",
                _ => $"RATE: {rate:0.00}"
            };
            var (sym, bars) = Encode(code);
            var model = new LabelModel(p.Id, r.BatchId, layout.ShowShop ? store.Name : "", p.Name, price, code, sym, bars);
            // The same model instance is added Count times rather than copied.
            for (var i = 0; i < r.Count; i++)
                result.Add(model);
        }
        return result;
    }

    // One audit row per request. Not a stock operation, no queue, no version bump.
    public virtual async Task RecordPrintedAsync(Session s, IReadOnlyList<LabelRequest> requests)
    {
        await using var db = Dbs.Create();
        foreach (var r in requests)
            db.AuditLogs.Add(new AuditLog
            {
                StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId, Action = "labels.print",
                EntityType = "Product", EntityId = r.ProductId, Details = $"count={r.Count} batch={r.BatchId}"
            });
        await db.SaveChangesAsync();
    }

    // The item's own (non-unit) barcode; failing that, one we assign now.
    private async Task<string> CodeForAsync(PrilarexDb read, Session s, Product p)
    {
        // Unit-specific barcodes are skipped; only a barcode with no unit counts as the item's
        // own.
        if (p.Barcodes.FirstOrDefault(b => b.Unit == null) is { } own)
            return own.Code;
        await using var db = Dbs.Create();
        // The item is read again in its own context and transaction, because another session may
        // have given it a code since the first read.
        await using var txn = await PostingScope.BeginAsync(db, s, Clock);
        var current = await db.Products.Include(x => x.Barcodes).Include(x => x.Category)
                     .SingleAsync(x => x.Id == p.Id);
        if (current.Barcodes.FirstOrDefault(b => b.Unit == null) is { } assigned)
            return assigned.Code;   // Assigned meanwhile.
        // Skip numbers whose code is already taken.
        var c = await db.Counters.FindAsync("ean") ?? db.Counters.Add(new Counter { Key = "ean", Next = 1 }).Entity;
        string ean;
        // The counter moves past every number it tries, taken or not, so a skipped number is never
        // tried again.
        do
        {
            ean = Labels.InStoreEan13(c.Next);
            c.Next++;
        } while (await ScanCodes.TakenAsync(db, ean));
        ItemParts.AddBarcode(db, s.StoreId, current.Id, ean);
        // The version bump and product.upserted event mark the item as changed, since it gained a
        // barcode.
        current.Version++;
        current.UpdatedAt = txn.Now;
        txn.Audit("barcode.assign", "Product", current.Id, $"in-store code {ean} for labels");
        txn.Emit("Product", current.Id, current.Version, "product.upserted",
            Snapshots.Product(current, current.Category?.Name));
        await txn.CommitAsync();
        // The copy loaded by the caller no longer matches the stored item, so it is detached from
        // the read context.
        read.Entry(p).State = EntityState.Detached;
        return ean;
    }

    // A 13-digit code with a valid check digit prints as EAN-13; anything else printable gets Code-128.
    public static (Symbology, bool[]) Encode(string code)
    {
        // Thirteen digits with a wrong check digit are not treated as EAN-13; they fall through to
        // Code-128.
        if (code.Length == 13 && code.All(char.IsDigit) && Labels.Ean13CheckDigit(code[..12]) == code[12] - '0')
            return (Symbology.Ean13, new EAN13Writer().encode(code));
        // Only printable ASCII from space to tilde is accepted; an empty code is rejected.
        if (code.Length == 0 || code.Any(ch => ch is < ' ' or > '~'))
            throw new PrilarexException($"Barcode '{code}' cannot be printed. Use letters and digits only.");
        return (Symbology.Code128, new Code128Writer().encode(code));
    }

    // Reads the bars back with ZXing's own reader. Returns the decoded text, or null when
    // nothing readable came back.
    public static string? Decode(bool[] bars, int moduleWidth = 3, int height = 60)
    {
        // Each module drawn moduleWidth pixels wide, with a 15-module quiet zone each side.
        var width = (bars.Length + 30) * moduleWidth;
        // Example: EAN-13's 95 modules at width 3 give (95 + 30) × 3 = 375 pixels per row.
        var buffer = new byte[width * height];
        // The image starts all white; only dark modules are painted black.
        Array.Fill(buffer, byte.MaxValue);
        for (var r = 0; r < height; r++)
            for (var i = 0; i < bars.Length; i++)
                if (bars[i])
                    for (var w = 0; w < moduleWidth; w++)
                        buffer[r * width + (15 + i) * moduleWidth + w] = 0;
        var source = new RGBLuminanceSource(buffer, width, height,
            RGBLuminanceSource.BitmapFormat.Gray8);
        var hints = new Dictionary<ZXing.DecodeHintType, object>
        {
            [ZXing.DecodeHintType.POSSIBLE_FORMATS] = new List<ZXing.BarcodeFormat>
                { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128 },
            [ZXing.DecodeHintType.TRY_HARDER] = true
        };
        try
        {
            return new MultiFormatOneDReader(hints).decode(new BinaryBitmap(new HybridBinarizer(source)), hints)?.Text;
        }
        catch (ZXing.ReaderException)
        {
            // Any reader failure is reported as null, the same as "nothing readable".
            return null;
        }
    }
}
