namespace Prilarex.Data.Services.Imports;

/// <summary>
/// A bill-wise statement: the per-bill rows read exactly like the bill file banks', the party banners fill
/// fathers, and one "bill_no" that is blank means on account and is skipped rather than loaded as a bill
/// with no reference. The columns only name their own file through Complete, not through their own names.
/// </summary>
public class OutstandingSpec : ExportSpec
{
	/// <summary>
	/// "name" and "particulars" sit last among the party aliases so that an explicit "partyname" or
	/// "ledgername" claims the column first.
	/// </summary>
	public static readonly ExportColumn[] OutstandingColumns =
	[
		new("party",      ["partyname", "party", "ledgername", "ledger", "customername", "suppliername",
						   "name", "particulars"], Required: true),
		// Every reading seen, because the same balance turns up under names that mean different things:
		// "Balance" (verified against Tally's own Debit - Credit), "Op Balance" / "Op. Bal" (set only when
		// a ledger carries one; Tally renders the cached opening negated, so keyed-in debit balances arrive
		// signed), "Outstanding" and "Pending Amount" (mean the bill's remaining, not the party's balance).
		new("balance",    ["balance", "closingbalance", "outstanding", "pending", "pendingamount",
						   "dues", "due", "netbalance", "closing", "amount", "billamount", "clbal",
						   "clbalance", "currentbalance", "balanceamount", "openingbalance", "opbalance",
						   "opbal", "opening"], Type: "amount", Total: true),
		// The export's own two columns, signed: Receivable / Payable reports of a ledger detail pair a
		// Debit column and a Credit column with the operator's own debit-positive sign, which is Prilarex's
		// sign already; the spec's Prepare books the difference into balance.
		new("debit",      ["debit", "dr", "debitamount"], Type: "number"),
		new("credit",     ["credit", "cr", "creditamount"], Type: "number"),
		// The balance carries its own side: several readings' Balance column drags a "Dr"/"Cr" unit next to
		// bare values, and an export once printed "99,643.50" where the register said -99,643.50.
		// AfterHeader revives a mapped header that is really one of these tokens.
		new("dr_cr",      ["drcr", "crdr", "type"]),
		new("mobile",     ["mobile", "mobileno", "phone", "phoneno", "mobilephone",
						   "contactno", "contact"]),
		new("gstin",      ["gstin", "gstno", "gstinno", "gstnumber", "gstinuin"]),
		new("address",    ["address", "station", "city", "area", "address1"]),
		new("bill_no",    ["billno", "billnumber", "invoiceno", "vchno"]),
		new("bill_date",  ["billdate", "date", "invoicedate"], Type: "date"),
		new("days",       ["days", "age", "dueday", "duedays"], Type: "number"),
		new("group",      ["group", "groupname", "accountgroup", "parentgroup", "under"]),
		new("state",      ["state", "statename"]),
		new("limit",      ["creditlimit", "limit"], Type: "number"),
	];

	public override string Kind => "outstanding";
	public override string Name => "Outstanding list";
	public override ExportContent Content => ExportContent.Parties;
    public override IReadOnlyList<ExportColumn> Columns => OutstandingColumns;

    /// <summary>
    /// A party name and anything that can be a balance: declared, or either side of it the operator chose
    /// to show.
    /// </summary>
    public override bool Complete(IReadOnlyDictionary<string, int> mapping)
		=> mapping.ContainsKey("party")
			&& (mapping.ContainsKey("balance") || mapping.ContainsKey("debit") || mapping.ContainsKey("credit"));

	/// <summary>
	/// Only balance rolls up: the other figures are navigation, and "these tick out" on a ledger that mixes
	/// opening rows with closing ones is noise rather than evidence.
	/// </summary>
	public override IReadOnlyList<string> TotalFields(IReadOnlyDictionary<string, int> mapping)
		=> ["balance"];

	/// <summary>
	/// The derived balance: one of the pair mapped writes itself as zero against the other, and a pair with
	/// neither leaves the column blank rather than booking a party to nothing.
	/// </summary>
	public override ExportLine Prepare(ExportLine line)
	{
		// The balance is derived only when no balance key exists at all; a mapped but empty
		// balance is left as it is.
		if (!line.ContainsKey("balance") && (line.ContainsKey("debit") || line.ContainsKey("credit")))
		{
			var debit = line.Number("debit");
			var credit = line.Number("credit");
			// Debit 500 and credit 200 give 300, credit 150 alone gives -150, and neither present
			// gives null rather than 0.
			line["balance"] = debit is null && credit is null ? null : (object)((debit ?? 0m) - (credit ?? 0m));
		}
		// A balance that carries its own Dr/Cr letter beside it: the sign follows the letter, since the
		// unit cell's text governs.
		else if (line.Has("balance") && line.Has("dr_cr"))
		{
			// The letter is trimmed and lower-cased, so " DR " reads as "dr".
			var side = line.Text("dr_cr")!.Trim().ToLowerInvariant();
			// Only the first two letters are kept, so "Dr." or "Credit" reduce to "dr" or "cr".
			if (side.Length > 2) side = side[..2];
			// Has excludes a zero balance, so a zero never reaches the sign rewrite.
			var amount = line.Number("balance")!.Value;
			// Only the letter sets the sign: -120 beside "Dr" becomes 120, and 120 beside "Cr"
			// becomes -120. Any other text leaves the amount untouched.
			if (side == "dr") line["balance"] = Math.Abs(amount);
			else if (side == "cr") line["balance"] = -Math.Abs(amount);
		}
		return line;
	}

	public override string Classify(ExportLine line)
	{
		var name = line.Text("party") ?? "";

		if (TotalWord.IsMatch(name))
			return GrandTotal.IsMatch(name) ? "footer" : "subtotal";

		// This branch is taken when a bill_no field is present, even empty, not only when it is
		// mapped.
		if (line.ContainsKey("bill_no"))
		{
			// A bill row needs both a bill number and a parseable balance; an empty bill number is
			// on account and is not a line.
			if (line.Has("bill_no") && line.Number("balance") is not null)
				return "line";
			// A named row without a bill and balance is the party banner that fathers the bill
			// rows beneath it.
			if (name != "")
				return "heading";
		}
		else if (name != "")
		{
			// Without bill columns, a named row is a party line only when its balance reads as a
			// number.
			return line.Number("balance") is null ? "heading" : "line";
		}

		// This is reached by nameless rows, and by bill rows with neither a bill number nor a
		// name.
		return HasNumbers(line) ? "footer" : "blank";
	}

	/// <summary>
	/// "Dr / Cr" under "Balance" (outstanding lists and debit-negative readings' ledger lists alike): the
	/// column right of the balance becomes the side beside each amount. Mapped rather than guessed by type:
	/// a "Mob" column would type its phone numbers drcr too.
	/// </summary>
	public override void AfterHeader(Dictionary<string, int> mapping, IReadOnlyDictionary<int, string> labels)
	{
		// Only the column immediately right of the balance is tried. "dc" is accepted too, any
		// dr_cr the aliases bound is overwritten, and checked makes the int.MaxValue edge throw
		// rather than wrap.
		if (mapping.TryGetValue("balance", out var column)
			&& labels.TryGetValue(checked(column + 1), out var unit)
			&& ExportValues.Normalize(unit) is "drcr" or "crdr" or "dc")
			mapping["dr_cr"] = checked(column + 1);
	}
}
