using System.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services.Exports;

internal sealed partial class TallyExport
{
    /// <summary>
    /// Writes the import guide workbook; sheets come in reading order: instructions, ledger names,
    /// parties, voucher counts, what was not sent, and Check only when there are notes.
    /// </summary>
    private void WriteMap(Stream output)
    {
        using var sheet = new XlsxWriter(output, true);
        string product = _r.Version == TallyVersion.TallyPrime ? "TallyPrime" : "Tally.ERP 9";

        sheet.AddSheet("How to import", new ColKind[2], 0);
        sheet.WriteRow([$"Prilarex to {product}: {_store.Name}, {_r.From:dd-MM-yyyy} to {_r.To:dd-MM-yyyy}"], true);
        sheet.WriteRow(["1", $"In Tally, open the shop's company (books beginning on or before {_r.From:dd-MM-yyyy}). Back up the Tally company first."], false);
        sheet.WriteRow(["2", string.Concat(_r.Version == TallyVersion.TallyPrime ? "Gateway of Tally › Import › Masters." : "Gateway of Tally › Import of Data › Masters.",
            $" A new Tally company, or the first period sent to it: choose the file whose name starts with Tally 1a. It carries the openings as on {_r.From:dd-MM-yyyy}.")], false);
        // Behaviour must be "Modify with New Data" because Tally's default adds openings to
        // existing ones, so a second import of the same file doubles every opening balance.
        sheet.WriteRow(["", "A company that already has the earlier periods from Prilarex: choose the file whose name starts with Tally 1b. It leaves the openings of masters the company already has as they are; a master new in this period comes with its opening. If the Tally company already has any of these masters (from an earlier import, or made by hand), set Behaviour to \"Modify with New Data\" on Tally's import screen: its default, Combine Opening Balances, adds the openings to those already there, and importing the same file twice doubles every opening balance."], false);
        sheet.WriteRow(["", "If an opening was corrected in Prilarex after an earlier period went to Tally, correct it in Tally by hand, or import Tally 1a into a new company."], false);
        // Vouchers go under Prilarex's own voucher types, made by the masters file, so each keeps
        // Prilarex's number without changing the company's voucher types.
        sheet.WriteRow(["3", (_r.Version == TallyVersion.TallyPrime ? "Then Import › Transactions: choose the file whose name starts with Tally 2 vouchers." : "Then Import of Data › Vouchers: choose the file whose name starts with Tally 2 vouchers.")
            + " The vouchers go under Prilarex's own voucher types (" + TallyBooks.VoucherType("Sales") + " under Sales, and so on), which the masters file makes, so each keeps Prilarex's number. The company's own voucher types are not changed."], false);
        sheet.WriteRow(["4", "A ledger the company already has under another name: in Tally, rename that ledger to the name on the sheet Ledger names (or Parties), then import."], false);
        sheet.WriteRow(["5", "Credit and debit notes for goods are invoices with items; those with no goods are accounting vouchers. In Tally.ERP 9 turn on F11 › Accounting features › Use debit/credit notes, and Use invoice mode for credit/debit notes. Free items a customer brought back on their own, with no money, are a "
            + TallyBooks.VoucherType("Stock Journal") + " voucher: back into stock at Prilarex's cost, with no ledger. Beside paid items in the same return, they are that voucher under the return's number, next to its credit note."], false);
        sheet.WriteRow(["6", "Opening balances (in Tally 1a) are as at the first day. Stock in Tally comes from the stock items' openings and the vouchers. Your own ledgers go under their groups; a group Tally does not have is made under its parent."], false);
        sheet.WriteRow(["7", "What Prilarex did not send is on the sheet Not sent to Tally."], false);
        // Step 8 appears only for Tally.ERP 9, so the TallyPrime guide stops at step 7.
        if (_r.Version != TallyVersion.TallyPrime)
        {
            sheet.WriteRow(["8", "These files were checked by importing them into TallyPrime 7.2 only, not Tally.ERP 9: check the first import with your CA."], false);
        }

        sheet.AddSheet("Ledger names", new ColKind[5], 1);
        sheet.WriteRow(["Prilarex account", "Tally ledger", "Tally group", "Opening balance", "Used in vouchers"], true);
        // Parties are left out here and listed on their own sheet, so each emitted ledger appears
        // on exactly one of the two sheets.
        foreach (var ledger in EmittedLedgers().Where(l => l.Party == null))
        {
            sheet.WriteRow([ledger.Source, ledger.Name, ledger.Group, DrCr(ledger.Opening), ledger.InVouchers ? "Yes" : "No"], false);
        }

        sheet.AddSheet("Parties", new ColKind[5], 1);
        sheet.WriteRow(["Prilarex name", "Customer or supplier", "Tally ledger", "Tally group", "Opening balance"], true);
        // The same ledger sequence as above, keeping only those with a party, so both sheets list
        // ledgers in one order.
        foreach (var ledger in EmittedLedgers())
        {
            var party = ledger.Party;
            if (party != null)
            {
                sheet.WriteRow([party.Name, party.Kind == PartyKind.Customer ? "Customer" : "Supplier", ledger.Name, ledger.Group, DrCr(ledger.Opening)], false);
            }
        }

        sheet.AddSheet("Vouchers", [ColKind.Text, ColKind.Int], 1);
        sheet.WriteRow(["Tally voucher type", "Vouchers"], true);
        // One row per voucher type from _counts; the Total row shows _vouchers, which is written
        // as it stands and not summed from these rows.
        foreach (var (type, count) in _counts)
        {
            sheet.WriteRow([type, count], false);
        }
        // The total row is written as a header row to set it apart from the counts above it.
        sheet.WriteRow(["Total", _vouchers], true);

        sheet.AddSheet("Not sent to Tally", [ColKind.Date, ColKind.Text, ColKind.Text, ColKind.Text], 1);
        sheet.WriteRow(["Date", "No.", "What", "What to do"], true);
        foreach (var row in _notSent)
        {
            sheet.WriteRow([row.Item1, row.Item2, row.Item3, row.Item4], false);
        }

        // The Check sheet is added only when there are notes, so a clean export has no empty
        // sheet.
        if (_notes.Count > 0)
        {
            sheet.AddSheet("Check", [ColKind.Text], 1);
            sheet.WriteRow(["Check before importing"], true);
            foreach (string note in _notes)
            {
                sheet.WriteRow([note], false);
            }
        }
    }

    /// <summary>
    /// Only the stock line's Id is looked up; its date, source, quantity and cost play no part.
    /// </summary>
    private bool WasInStockBefore(( DateOnly Date, string Source, Guid Id, decimal Qty, decimal Cost) s) => _stockBefore.Contains(s.Id);

    private sealed record PartyInfo(Guid Id, PartyKind Kind, string Name, string? Phone, string? Address,
        string? Gstin, string? StateCode, bool Active, GstRegistration RegType = GstRegistration.Other);

    private sealed record ItemInfo(Guid Id, string Name, string? Sku, string Unit, bool Loose,
        string Category, decimal TaxRate, decimal CessRate, string? Hsn, decimal Mrp, bool Active,
        GstSupply Supply = GstSupply.Taxable, decimal Sale = 0, decimal Cost = 0);

    private sealed record JLine(Guid DocumentId, Guid AccountId, Guid? PartyId, decimal Debit, decimal Credit);

    private sealed class LedgerUse
    {
        public required string Name { get; init; }
        public required string Group { get; init; }
        public string PredefinedGroup { get; init; }
        /// <summary>
        /// Falls back to Group when no predefined group is set, so a ledger under one of Tally's
        /// own groups needs only Group.
        /// </summary>
        public string Predefined => PredefinedGroup ?? Group;
        public bool Owned { get; init; }
        public required string Source { get; init; }
        public string DutyHead { get; init; }
        public string TaxType { get; init; }
        public bool CostOfStock { get; init; }
        public PartyInfo Party { get; init; }
        /// <summary>
        /// Opening, HadBefore and InVouchers can be set after creation, so a ledger can be made
        /// first and filled in as the export goes on.
        /// </summary>
        public decimal Opening { get; set; }
        public bool HadBefore { get; set; }
        public bool InVouchers { get; set; }
    }
}
