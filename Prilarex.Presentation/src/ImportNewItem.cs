/*
 * Holds one new item's name, codes, GST rate and price figures as an immutable record.
 */
namespace Prilarex.Presentation;

public sealed record ImportNewItem(string Name, string Barcode, string Hsn, decimal Gst, decimal Mrp, decimal Cost, decimal SaleRate);
