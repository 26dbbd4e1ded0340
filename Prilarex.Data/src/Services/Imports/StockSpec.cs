namespace Prilarex.Data.Services.Imports;

/// <summary>
/// Item Master's stock-status export: one sale item per row with stock on hand, cost and value. Values
/// are magnitudes; the packing token reaches this the ordinary way, inside the item name. Each tax
/// percentage (Integrated, Central, State, Union/ NCCD under Prilarex's Tax Category) has a column of its own.
/// </summary>
public class StockSpec : ExportSpec
{
	/// <summary>
	/// Aliases run tightest first: "balance" and "amount" sit late so an exact "closingstock" or
	/// "stockvalue" wins. "rate" is the last sale_price alias, so a file whose only price column is
	/// "Rate" loads it as the sale price.
	/// </summary>
	public static readonly ExportColumn[] StockColumns =
	[
		new("code",           ["code", "itemcode", "productcode"]),
		new("name",           ["productname", "itemname", "item", "product", "name", "particulars", "description"],
							  Required: true),
		new("unit",           ["unit", "uom", "units"]),
		new("stock",          ["currentstock", "closingstock", "clstock", "stock", "stockqty", "closingqty",
							   "balanceqty", "balance", "totalstock"], Type: "number", Required: true, Total: true),
		new("cost",           ["costprice", "cost", "costrate"], Type: "number"),
		new("value",          ["value", "stockvalue", "closingvalue", "clvalue", "amount"],
							  Type: "number", Total: true),
		new("mrp",            ["mrp"], Type: "number"),
		new("purchase_price", ["purchaseprice", "purcprice", "purchaserate", "purcrate", "prate"], Type: "number"),
		new("sale_price",     ["salesprice", "saleprice", "salerate", "salesrate", "srate", "rate"], Type: "number"),
		new("company",        ["company", "companyname", "mfgcompany"]),
		new("group",          ["group", "itemgroup", "productgroup", "category", "itemcategory"]),
		new("barcode",        ["barcode", "ean", "eancode"]),
		new("hsn",            ["hsnsac", "hsn", "hsncode", "hsnsaccode"]),
		// Per-rate tax columns (Prilarex's Item Master > Basic > Tax). GST / IGST alias the combined Integrated Tax
		// column so older exports keep binding; variant spellings cover hand-built sheets. SGST and UTGST
		// spellings both land in sgst.
		new("gst",     ["gst", "gstrate", "gstper", "taxrate", "tax", "igst", "igstrate", "igstper", "gstpercent"],
					      Type: "percent"),
		new("cgst",    ["cgst", "cgstrate", "cgstper"], Type: "percent"),
		new("sgst",    ["sgst", "sgstrate", "sgstper", "utgst", "sgstutgst"], Type: "percent"),
		new("cess",    ["cess", "cessrate", "cessper", "cesspercent"], Type: "percent"),
		new("rack",    ["rack", "rackno"]),
		new("reorder", ["reorder", "reorderlevel", "reorderqty", "minqty", "minimumqty", "minstock"], Type: "number"),
	];

	/// <summary>
	/// This Kind is the key the stock spec is chosen by.
	/// </summary>
	public override string Kind => "stock";
	public override string Name => "Stock Status";
	public override ExportContent Content => ExportContent.Items;
    public override IReadOnlyList<ExportColumn> Columns => StockColumns;

	/// <summary>
	/// A stock sheet has no subtotal or heading rows; the name alone decides.
	/// </summary>
	public override string Classify(ExportLine line)
	{
        // Any non-empty name makes a line, including one that reads "Total".
        if (line.Has("name"))
			return "line";
		// HasNumbers checks for a present value, not a non-zero one, so a nameless row of zero
		// figures still counts as a footer.
		return HasNumbers(line) ? "footer" : "blank";

    }
}
