using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data;

public static class ScanCodes
{
  /// <summary>
  /// A code held twice keeps its first entry: barcodes win over item codes, and item codes over
  /// fast codes. Item codes and fast codes carry no unit.
  /// </summary>
  public static List<(string Code, Guid Id, string? Unit)> Index(IReadOnlyList<Product> products) =>
    products.SelectMany(p => p.Barcodes.Select(b => (b.Code, p.Id, (string?)b.Unit)))
      .Concat(products.Select(p => (p.Sku, p.Id, (string?)null)))
      .Concat(products.Where(p => p.FastCode != "").Select(p => (p.FastCode, p.Id, (string?)null)))
      .DistinctBy(c => c.Item1, StringComparer.Ordinal).ToList();

  /// <summary>The spellings a typed code is looked up by: as typed
  /// (trimmed), then upper-cased.</summary>
  public static string[] Spellings(string code)
  {
    var trimmed = code.Trim();
    return [trimmed, trimmed.ToUpperInvariant()];
  }

  public static string Item(string name, string sku) => $"{name} ({sku})";
  public static string Row(int rowNo, string name) => $"row {rowNo} ({name})";

  /// <summary>Both messages name the holder, and a removed holder gets its
  /// way back named, not mistaken for a live item.</summary>
  public static string BarcodeIsItemCode(string code, string holder, bool active) => active
    ? $"Barcode {code} is already the item code of {holder}. Check the pack, or change that item's code first."
    : $"Barcode {code} is the item code of {holder}, which was removed. Bring it back (Item list › F9 › Del) and change its code first.";
  public static string ItemCodeIsBarcode(string code, string holder, bool active) => active
    ? $"Item code {code} is already a barcode on {holder}. Choose another code."
    : $"Item code {code} is a barcode on {holder}, which was removed. Choose another code, or bring it back (Item list › F9 › Del) and remove the barcode from it first.";

  internal static async Task CheckAsync(PrilarexDb db, Guid productId, string? sku, IReadOnlyCollection<string> barcodes)
  {
    if (barcodes.Count > 0)
    {
      // The codes others hold as their item code — checked as one query,
      // not that many round trips.
      var asCodes = barcodes.Select(b => b.ToUpperInvariant()).ToList();
      // Barcodes are upper-cased to meet item codes, which are compared as stored. Only the first
      // clash is reported.
      if (await db.Products.AsNoTracking().Where(x => x.Id != productId && asCodes.Contains(x.Sku)).FirstOrDefaultAsync() is { } holder)
        throw new PrilarexException(BarcodeIsItemCode(barcodes.First(b => b.ToUpperInvariant() == holder.Sku), Item(holder.Name, holder.Sku), holder.Active), nameof(Barcode));
    }

    // An item code that is another product's barcode — the mirror of the
    // check above.
    if (sku is not null
        && await db.Barcodes.AsNoTracking().FirstOrDefaultAsync(b => b.Code == sku && b.ProductId != productId) is { } clash)
    {
      // The barcode row gives only the holder's id, so the holder is read separately to name it.
      var holder = await db.Products.AsNoTracking().FirstAsync(x => x.Id == clash.ProductId);
      throw new PrilarexException(ItemCodeIsBarcode(sku, Item(holder.Name, holder.Sku), holder.Active), nameof(Product.Sku));
    }
  }

  internal static async Task<string> NextItemCodeAsync(PrilarexDb db, IReadOnlySet<string>? alsoTaken = null)
  {
    // A counter that is missing or stale would hand back a code already
    // in the catalog — "each item gets its own code" is the invariant,
    // so skip past whatever is taken.
    var counter = await db.Counters.FindAsync("sku") ?? new Counter { Key = "sku", Next = 1 + await db.Products.CountAsync() };
    // FindAsync may return a tracked counter, or a fresh one may already be added; it is added
    // only when no "sku" counter is tracked.
    if (db.Counters.Local.All(c => c.Key != "sku")) db.Counters.Add(counter);
    while (true)
    {
      // The counter advances even past taken codes, so a skipped code is never tried again. For
      // example, Next = 7 gives "I00007" and leaves Next at 8.
      var code = $"I{(counter.Next++):D5}";
      // Covers codes handed out in the same batch that are not yet saved.
      if (alsoTaken?.Contains(code) == true) continue;
      if (!await TakenAsync(db, code)) return code;
    }
  }

  /// <summary>
  /// A code counts as taken if it is any product's item code or any barcode, so new item codes
  /// never clash with either.
  /// </summary>
  internal static async Task<bool> TakenAsync(PrilarexDb db, string code) =>
    await db.Products.AnyAsync(p => p.Sku == code)
      || await db.Barcodes.AnyAsync(b => b.Code == code);
}
