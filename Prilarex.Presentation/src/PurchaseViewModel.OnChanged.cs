using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Purchases;
using Prilarex.Data;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Presentation;

public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>
    /// Freight and paid-now edits queue an autosave, so these header fields are kept along with the
    /// lines.
    /// </summary>
    partial void OnFreightChanged(string value) => QueueAutosave();
    /// <summary>
    /// Each keystroke queues another autosave, so the stored draft keeps pace with the typing.
    /// </summary>
    partial void OnPaidNowChanged(string value) => QueueAutosave();
    /// <summary>
    /// Changing rows clears the history text, so old history is never shown against a newly picked
    /// row.
    /// </summary>
    partial void OnRowChanged(int value)
    {
        // History belongs to the row being looked at — a stale reading under a row
        // you did not pick is worse than none.
        HistoryText = "";
    }

    /// <summary>Drill into the chosen list row when the list is open.</summary>
    partial void OnListIndexChanged(int value)
    {
        // Index changes while the supplier list is closed do nothing, so moving the index quietly
        // never switches the view.
        if (!SupplierListOpen) return;
        // Clearing the bills flag before the detail refresh makes the drill-in open on the
        // supplier detail rather than the bills list.
        _showingBills = false;
        ShowSupplierDetail();
    }

    /// <summary>
    /// Printed month-year forms for manufacturing dates; the year may come in
    /// two or four digits.
    /// </summary>
    private static readonly string[] MfgMonths =
        [ "MM/yy", "MM/yyyy", "MM-yy", "MM-yyyy", "MMM-yy", "MMM-yyyy" ];

    /// <summary>Re-notifies when a watched row property changes.</summary>
    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Notify();

    /// <summary>The box text after a calculator write: the written text, replacing the current text when fresh.</summary>
    private static string PaperInput(string current, ref Calculator q) => (q.fresh ? "" : current) + q.text;

    /// <summary>Re-notifies when a draft property changes.</summary>
    private void OnDraftPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Notify();

    /// <summary>Formats a day in the dd-MM-yyyy box shape.</summary>
    internal static string FormatDate(DateOnly day) => day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>Re-notifies when a line property changes.</summary>
    private void OnLinesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Notify();

    /// <summary>Builds the save request for a purchase line.</summary>
    private Prilarex.Data.Services.PurchaseLineRequest ToRequest(PurchaseLine l) => new()
    {
        ProductId = l.ProductId, Unit = l.Unit, Qty = l.Qty, FreeQty = l.Free, Rate = l.Rate,
        DiscountPercent = l.Disc, Discount2Percent = l.Disc2, TaxRate = l.Gst, BatchNo = l.Batch,
        Expiry = ImportService.TryDate(l.Expiry, out var d) ? d : null,
        Mrp = l.Mrp == 0 ? null : l.Mrp,
        MfgDate = MfgOf(l),
        NewSalePrice = l.SaleRate == l.OriginalSaleRate && !l.Lowered(PurchaseField.SaleRate)
            ? null
            : Prilarex.Core.Rounding.UnitPrice(l.SaleRate),
        SupplierItemCode = l.SupplierItemCode, SupplierTax = l.Tax,
        NewRateA = l.RateA == l.ItemLevels.Item1 && !l.Lowered(PurchaseField.RateA) ? null : Prilarex.Core.Rounding.UnitPrice(l.RateA),
        NewRateB = l.RateB == l.ItemLevels.Item2 && !l.Lowered(PurchaseField.RateB) ? null : Prilarex.Core.Rounding.UnitPrice(l.RateB),
        NewRateC = l.RateC == l.ItemLevels.Item3 && !l.Lowered(PurchaseField.RateC) ? null : Prilarex.Core.Rounding.UnitPrice(l.RateC),
        KeepPricesAboveMrp = l.KeptAboveMrp.Count > 0,
    };

    /// <summary>The committed plan — bill, accepted match, party, decisions.</summary>
    private sealed record ImportPlan(Prilarex.Data.Services.Purchases.MargInvoice Bill, Prilarex.Data.Services.Purchases.SupplierBillMatch Match,
        PartyEdit? NewSupplier, Guid?[] Products, int[] NewIndex, System.Collections.Generic.IReadOnlySet<int> NotCharged,
        decimal BillDiscount, decimal Charges, Prilarex.Data.Services.TaxFigures[] LineTax, Prilarex.Data.Services.TaxFigures BillTax, string Done);

    /// <summary>A purchase line as typed, before it enters the bill.</summary>
    public sealed record DraftLine(Guid ProductId, string Unit, string Batch, string Expiry, decimal Qty, decimal Free, decimal Rate, decimal Disc,
        decimal Gst, decimal Mrp, decimal SaleRate, string SupplierCode = "", Prilarex.Data.Services.TaxFigures? Tax = null, decimal Disc2 = 0m,
        decimal? RateA = null, decimal? RateB = null, decimal? RateC = null, string Mfg = "");
}
