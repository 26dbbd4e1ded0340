using System.Text.RegularExpressions;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// A master's Detail view as a spreadsheet: name, what it was like when it was defined, and what to call
/// it in the portal. Tax category and tax % arrive here as columns; the kind, name and column set are
/// given by whoever builds the spec.
/// </summary>
public sealed class ItemListSpec(string kind, string name, IReadOnlyList<ExportColumn> columns) : ExportSpec
{
    /// <summary>
    /// Kind, Name and Columns come from the caller, so one class serves every item-list export.
    /// </summary>
    public override string Kind => kind;
	public override string Name => name;
	public override ExportContent Content => ExportContent.Items;
	public override IReadOnlyList<ExportColumn> Columns => columns;

	/// <summary>
	/// A name is not enough to say the file is this list: a ledger Detail export carries a name too,
	/// and would arrive here as a list of two thousand customers. Any of the fields that only an item list
	/// has is the proof.
	/// </summary>
	public override bool Complete(IReadOnlyDictionary<string, int> mapping)
		=> mapping.ContainsKey("name") && Describing.Any(mapping.ContainsKey);

	public override string Classify(ExportLine line)
	{
		// A missing name, or one that is not text, becomes "" so the regex and the comparison
		// below never see null.
		var text = line.Text("name") ?? "";
		// The grand-total test must come before the non-empty test, or a "Total" row would load as
		// an item named Total.
		if (GrandTotal.IsMatch(text)) return "footer";
		if (text != "") return "line";
		// A nameless row carrying figures is treated as a grand total, not a subtotal.
		return HasNumbers(line) ? "footer" : "blank";
	}

	/// <summary>
	/// A field here proves the file only if the caller's column set maps it; "tax_category" is not
	/// in StockColumns.
	/// </summary>
	private static readonly string[] Describing =
		["stock", "mrp", "sale_price", "purchase_price", "gst", "cgst", "tax_category", "hsn"];
}

/// <summary>
/// A party master's Detail view as a spreadsheet: name, account group, what a parties list carries, without
/// the per-bill columns a ledger-outstanding export has. The column set is given per spec; groupRequired
/// makes the account group the proof that the file is this list.
/// </summary>
public sealed class PartyListSpec(string kind, string name, IReadOnlyList<ExportColumn> columns,
    bool groupRequired = false) : OutstandingSpec
{
    public override string Kind => kind;
	public override string Name => name;
	public override IReadOnlyList<ExportColumn> Columns => columns;

	/// <summary>
	/// A party name and some other column of the master's Detail; a "bill_no" column means the outstanding
	/// export instead. With groupRequired the "group" column must be mapped.
	/// </summary>
	public override bool Complete(IReadOnlyDictionary<string, int> mapping)
	{
		// A bill_no column marks the bill-wise outstanding export, so it rejects the file even
		// when the party column is present.
		if (!mapping.ContainsKey("party") || mapping.ContainsKey("bill_no"))
			return false;
		// With groupRequired, a mapped group alone decides; the Describing list is not consulted.
		return groupRequired ? mapping.ContainsKey("group") : Describing.Any(mapping.ContainsKey);
	}

	public override string Classify(ExportLine line)
	{
		var name = line.Text("party") ?? "";
		// Totals are checked before the banner, so "Sundry Debtors Total" is a subtotal, not a
		// heading.
		if (TotalWord.IsMatch(name))
			return GrandTotal.IsMatch(name) ? "footer" : "subtotal";

		// An expanded group: a section banner with no money beside it.
		if (GroupHeading.IsMatch(name) && !line.Has("balance"))
			return "heading";

		if (name != "")
			return "line";

		// A nameless row with figures is a footer, matching the other specs.
		return HasNumbers(line) ? "footer" : "blank";
	}

	/// <summary>
	/// This includes the balance fields, so a party list with only a name and a balance passes
	/// Complete.
	/// </summary>
	private static readonly string[] Describing =
		["group", "mobile", "gstin", "address", "state", "balance", "debit", "credit"];

	/// <summary>
	/// The section banners a party export repeats: Sundry Debtors / Sundry Creditors. TotalWord does not
	/// fire on these, so they would otherwise read as a party named after the group.
	/// </summary>
	private static readonly Regex GroupHeading = new(@"^\s*sundry\s+(debtors|creditors)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
