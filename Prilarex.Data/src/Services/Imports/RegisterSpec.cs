namespace Prilarex.Data.Services.Imports;

/// <summary>
/// The registers Prilarex's Setup Wizard opens with: one sale or item per transaction row, grouped under a
/// date band, an optional bill number beside it, and "<c>date</c> Total" rows totalling the numbers. The
/// purchase and sale specs are the same shape apart from the party column and label.
/// </summary>
public abstract class RegisterSpec : ExportSpec
{
	/// <summary>
	/// Purchase and sale specs append their party and total columns after these, so these aliases
	/// are tried first.
	/// </summary>
	protected static readonly ExportColumn[] RegisterColumns =
	[
		new("date",        ["date", "billdate", "invoicedate", "vchdate"],        Type: "date", Required: true),
		new("bill_no",     ["billno", "billnumber", "invoiceno", "invno", "vchno", "voucherno"]),
		new("type",        ["type", "vchtype", "vouchertype"]),

        new("item",        ["itemname", "productname", "item", "product", "particulars"], Required: true),
		new("item_code",   ["itemcode", "productcode", "code"]),
		new("batch",       ["batch", "batchno"]),
		new("qty",         ["qty", "quantity"], Type: "number", Required: true, Total: true),
		new("free_qty",    ["freeqty", "free"],  Type: "number", Total: true),
		new("rate",        ["rate"],             Type: "number"),
		new("discount",    ["discount", "disc", "discamt", "discountamount"], Type: "number", Total: true),
		new("amount",      ["amount", "taxableamount", "taxable", "grossamount"],
						   Type: "number", Total: true),
		new("free_amount", ["freeamount"], Type: "number", Total: true),
		new("gst",     ["gst", "gstrate", "gstper", "taxrate"], Type: "number"),
		new("tax",         ["taxamount", "gstamount", "tax"],   Type: "number", Total: true),
		new("mrp",         ["mrp"], Type: "number"),
		new("cost",        ["cost", "costrate"], Type: "number"),
		new("company",     ["companyname", "company"]),
		new("hsn",         ["hsnsac", "hsn", "hsncode"]),
		new("barcode",     ["barcode", "ean"]),
	];

	public override string Classify(ExportLine line)
	{
		// A line needs both date and item. A bill number of exactly "TOTAL", compared untrimmed
		// and ignoring case, turns the row into a subtotal even then.
		if (line.Has("date") && line.Has("item")
			&& !string.Equals(line.Text("bill_no") ?? "", "TOTAL", StringComparison.OrdinalIgnoreCase)) return "line";
		// A row with only a date, item or bill number, such as a "date Total" band row, is a
		// subtotal, not a record.
		if (line.Has("date") || line.Has("item") || line.Has("bill_no")) return "subtotal";
		// Nothing that identifies the row but some figures means the grand total.
		return HasNumbers(line) ? "footer" : "blank";
	}
}

/// <summary>A purchase-register export: item rows under parties entirely, dated and billed.</summary>
public sealed class PurchaseSpec : RegisterSpec
{
    /// <summary>
    /// The register columns plus the party and the bill figure: exports label the party column "Party"
    /// or "Supplier" and the party's own bill figure "Total".
    /// </summary>
    private static readonly ExportColumn[] AllColumns =
    [.. RegisterColumns,
        new("party",    ["partyname", "party", "suppliername", "supplier", "ledgername"], Required: true),
		new("total",       ["billamount", "netamount", "netamt", "total"],     Type: "number", Total: true)];

	/// <summary>
	/// Purchases mark party Required, so a purchase register without a supplier column does not
	/// pass Complete.
	/// </summary>
	public override string Kind => "purchases";
    public override string Name => "purchase register";
    public override IReadOnlyList<ExportColumn> Columns => AllColumns;
}

/// <summary>
/// A sale-register export: item rows under parties entirely. Real sheets label the party column
/// "Customer Name", the header-part column "Invoice No." and the bill figure "Net Sale Amt".
/// </summary>
public sealed class SaleSpec : RegisterSpec
{
    /// <summary>
    /// Unlike purchases, party is not Required here, so a sale register can map without a customer
    /// column.
    /// </summary>
    private static readonly ExportColumn[] AllColumns =
    [.. RegisterColumns,
        new("party",    ["partyname", "party", "customername", "customer"]),
		new("total",       ["netsaleamt", "netsaleamount", "netamount", "netamt", "billamount", "total"],
						   Type: "number", Total: true)];

	public override string Kind => "sales";
    public override string Name => "sale register";
    public override IReadOnlyList<ExportColumn> Columns => AllColumns;
}
