namespace Prilarex.Data.Services.Exports;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// Prilarex → Tally Prime. Tally accepts its own voucher format as XML: every document becomes a voucher.
/// </summary>
internal sealed partial class TallyExport
{
    /// <summary>
    /// One debit or credit line.
    /// </summary>
    private sealed record VEntry(string Ledger, decimal Dr, bool Party = false);

    /// <summary>
    /// One stock line.
    /// </summary>
    private sealed record VItem(string Name, string Unit, decimal Actual, decimal Billed, decimal Dr, string Ledger,
        bool Debit, LineGst? Gst = null);

    /// <summary>
    /// GST on one line.
    /// </summary>
    private sealed record LineGst(bool Taxed, GstSupply Supply, decimal Rate, decimal Cgst, decimal Sgst, decimal Igst);

    /// <summary>
    /// A Prilarex document priced in the books.
    /// </summary>
    private sealed class Voucher
    {
        public required string Type { get; init; }
        public required string Number { get; init; }
        public required DateOnly Date { get; init; }
        public required Guid RemoteId { get; init; }
        /// <summary>
        /// Settable after construction so the party ledger can be filled in once the voucher is
        /// built.
        /// </summary>
        public string PartyLedger { get; set; } = "";
        public string PartyName { get; init; } = "";
        public string BuyerName { get; init; } = "";
        public string Gstin { get; set; } = "";
        public string Registration { get; set; } = "";
        public string State { get; init; } = "";
        public string Reference { get; init; } = "";
        public string Narration { get; init; } = "";
        public List<VEntry> Ledgers { get; } = [];
        public List<VItem> Items { get; } = [];
        public bool Invoice { get; init; }

        public DateOnly? ReferenceDate { get; init; }

        public bool Cancelled { get; init; }

        /// <summary>
        /// Mutable, unlike most fields, so GST acceptance can be decided after the lines are added.
        /// </summary>
        public bool GstAccepted { get; set; }

        /// <summary>
        /// Adds up a second line for the same ledger rather than a duplicate.
        /// </summary>
        public void Add(string ledger, decimal dr)
        {
            // A zero amount adds no line at all, so a ledger whose contributions are all zero
            // never appears in the voucher.
            if (dr == 0) return;
            // Ledger names match ignoring case, so "Sales" and "sales" merge into one line under
            // the first spelling seen.
            int i = Ledgers.FindIndex(e => string.Equals(e.Ledger, ledger, StringComparison.OrdinalIgnoreCase));
            // A merged line keeps its original Party flag; only the amount is summed, e.g. 100
            // then -30 gives 70.
            if (i < 0) Ledgers.Add(new VEntry(ledger, dr));
            else Ledgers[i] = Ledgers[i] with { Dr = Ledgers[i].Dr + dr };
        }

        /// <summary>
        /// The sum of what the voucher's ledger and stock lines charge.
        /// </summary>
        public decimal Residual => Ledgers.Sum(e => e.Dr) + Items.Sum(i => i.Dr);
    }
}
