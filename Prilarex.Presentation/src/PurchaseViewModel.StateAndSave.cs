/*
 * Holds the purchase-bill screen's fields as observable properties and saves the bill with
 * SaveAsync. SaveAsync checks the supplier and dates, then either changes the bill being modified
 * or posts a new one. After a new post it resets the form for the next bill. Change handlers queue
 * an autosave when bill fields change, and search suppliers or items as the user types.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The purchase-bill screen's state and commands: choose a supplier, type or pick items, set rates
/// and what is paid, then save.
/// </summary>
public sealed partial class PurchaseViewModel : ObservableObject
{

    #region Properties

    [ObservableProperty] private string _dateText;

    [ObservableProperty] private string _supplierText = "";

    /// <summary>The supplier chosen on the bill, or null while none is chosen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupplyText))]
    private Party? _supplier;

    [ObservableProperty] private string _billNo = "";

    [ObservableProperty] private string _billDate = "";

    [ObservableProperty] private string _itemText = "";

    [ObservableProperty] private string _cellText = "";

    [ObservableProperty] private string _freight = "";

    [ObservableProperty] private string _paidNow = "";

    [ObservableProperty] private string _historyText = "";

    [ObservableProperty] private bool _ratesIncludeGst;

    /// <summary>
    /// Whether the question about a supplier's bill file is open: the banner shows
    /// it and the keys answer it.
    /// </summary>
    [ObservableProperty] private bool _importOpen;

    [ObservableProperty] private int _importIndex;

    [ObservableProperty] private string _importSummary = "";

    /// <summary>The bill discount of the purchase, in rupees.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(BillDiscountText))]
    private decimal _billDiscount;

    /// <summary>
    /// The bill's own tax as printed on the supplier's bill (IGST in another state, CGST+SGST in
    /// the shop's). Null keeps every line at its own rate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    private TaxFigures? _billTax;

    /// <summary>Which control has the keyboard.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorOpen))]
    [NotifyPropertyChangedFor(nameof(EditorInfo))]
    [NotifyPropertyChangedFor(nameof(SupplierListOpen))]
    [NotifyPropertyChangedFor(nameof(ItemListOpen))]
    private PurchaseField _focus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorOpen))]
    [NotifyPropertyChangedFor(nameof(EditorInfo))]
    private int _row;                       // Lines.Count = the pending item line, 0 .. Count-1 the saved ones

    /// <summary>The pick list is open: suppliers, items, or the batches of an item.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupplierListOpen))]
    [NotifyPropertyChangedFor(nameof(ItemListOpen))]
    private bool _listOpen;

    [ObservableProperty] private int _listIndex;

    [ObservableProperty] private string _status = "";

    [ObservableProperty] private bool _confirming;

    [ObservableProperty] private string _heading = "PURCHASE BILL";

    [ObservableProperty] private string _pickerDetail = "";

    [ObservableProperty] private string _pickerTitle = "";

    #endregion

    #region Commands

    /// <summary>Posts (or changes) the purchase bill via the purchase post use case.</summary>
    public async Task SaveAsync()
    {
        // A bill cannot be saved without a supplier, so focus returns to that field and nothing is
        // parsed or posted.
        if (Supplier is null)
        {
            Focus = PurchaseField.Supplier;
            Status = "Choose the supplier (F1).";
            return;
        }
        try
        {
            // Today is passed to the parser along with the typed text; on failure focus goes back
            // to the date field and the form is left untouched.
            if (!Dates.TryParse(DateText, Today, out var date))
            {
                Focus = PurchaseField.Date;
                Status = "Date not understood. Type it as dd-mm-yyyy.";
                return;
            }

            // The supplier's bill date is optional: blank or whitespace-only text keeps it null,
            // and only non-blank text that fails to parse stops the save.
            DateOnly? billDate = null;
            if (BillDate.Trim() != "")
            {
                if (!Dates.TryParse(BillDate, Today, out var supplierDate))
                {
                    Focus = PurchaseField.BillDate;
                    Status = "Supplier bill date not understood.";
                    return;
                }
                billDate = supplierDate;
            }

            var request = Request(Supplier, date, billDate);
            // The kept note is taken from Lines now, before posting, because a new post clears
            // Lines further down.
            var kept = KeptNote(Lines);
            // A bill opened for editing is changed rather than posted afresh.
            var original = Modifying;
            // When a bill is being modified, the form is not reset and the autosave is not
            // cleared; the screen reloads the index and closes. Only this branch's Saved message
            // includes the kept note.
            if (original is not null)
            {
                Result = await _purchases.ModifyPurchaseAsync(
                    _session, original.Id, request, "Purchase bill changed");
                Saved?.Invoke($"Purchase changed {Result.DocNo} · ₹{Result.Total:0.00}"
                              + (Result.WasDuplicate ? " (already saved earlier)" : "")
                              + await NoteAsync(false)
                              + kept + await KeptApartAsync(Result.DocumentId));
                await _index.LoadAsync();
                Navigate?.Invoke("close");
                return;
            }
            Result = await _purchases.PostPurchaseAsync(_session, request);
            var note = await NoteAsync(false);
            var keptApart = await KeptApartAsync(Result.DocumentId);
            Status = $"Saved {Result.DocNo} · ₹{Result.Total:0.00}. Stock updated."
                     + (Result.WasDuplicate ? " (already saved earlier — not saved twice)" : "")
                     + note + kept + keptApart;
            // Once a new bill is posted, _key is replaced with a fresh 32-character hex GUID ("N"
            // format) before the form is reset.
            _key = Guid.NewGuid().ToString("N");
            Lines.Clear();
            BillNo = "";
            Freight = "";
            PaidNow = "";
            Supplier = null;
            // The _settingSupplier flag makes OnSupplierTextChanged return at once, so clearing
            // the text neither starts a supplier search nor touches the list.
            _settingSupplier = true;
            SupplierText = "";
            _settingSupplier = false;
            // Lines is now empty, so Row 0 equals Lines.Count and points at the pending item line.
            Row = 0;
            _allowDuplicate = false;
            RatesIncludeGst = false;
            BillDiscount = 0;
            BillTax = null;
            Notify();
            // The autosave is cleared only after every field has been reset; the resets above fire
            // change handlers that queue autosaves.
            await ClearAutosaveAsync();
            Saved?.Invoke($"Purchase saved {Result.DocNo} · ₹{Result.Total:0.00}"
                          + (Result.WasDuplicate ? " (already saved earlier)" : "") + note + keptApart);
            Focus = PurchaseField.Date;
            await _index.LoadAsync();
        }
        catch (PrilarexException ex)
        {
            // A PrilarexException whose Field is "BillNo" sends focus to the bill number; any
            // other field sends it to the item line.
            Status = ex.Message;
            Focus = ex.Field == nameof(BillNo) ? PurchaseField.BillNo : PurchaseField.Item;
        }
        catch (Exception ex) when (ex is IOException or SqliteException or DbUpdateException)
        {
            // Storage and database failures leave the form as it was, so the user can retry.
            // Exceptions of any other type are not caught here and propagate to the caller.
            Status = SaveMessages.Unconfirmed(ex);
        }
    }

    #endregion

    #region Change handlers

    /// <summary>
    /// Changes to the discount, bill tax, supplier, bill number and bill date each queue an
    /// autosave.
    /// </summary>
    partial void OnBillDiscountChanged(decimal value) => QueueAutosave();

    partial void OnBillTaxChanged(TaxFigures? value) => QueueAutosave();

    partial void OnFocusChanged(PurchaseField value)
    {
        // Every focus move sets _fresh. Moving to a field that is not a line field also clears
        // HistoryText.
        _fresh = true;
        if (!IsLineField(value))
            HistoryText = "";
    }

    partial void OnSupplierTextChanged(string value)
    {
        // Supplier search runs only for text typed while the supplier field has focus, not for
        // text set by code.
        if (_settingSupplier || Focus != PurchaseField.Supplier) return;
        // Editing the text away from the chosen supplier's name drops that choice, so a stale
        // Supplier cannot be saved.
        if (Supplier is not null && value != Supplier.Name)
            Supplier = null;
        var query = value.Trim();
        // If the list is open, no search is running, and the filtered query matches _pickQuery,
        // the cursor moves within the current list instead of searching again.
        if (SupplierListOpen && (_supplierSearch is null || _supplierSearch.IsCompleted)
            && PartyPicker.FilterText(query) == _pickQuery)
        {
            SeekSupplier(false);
            return;
        }
        // A new search starts if the list is already open or the query has at least two
        // characters. For example, typing "a" with the list closed starts nothing and the list
        // stays closed.
        _supplierSearch = SupplierListOpen || query.Length >= 2 ? SearchSuppliersAsync(value) : null;
        if (_supplierSearch is null)
            ListOpen = false;
    }

    partial void OnSupplierChanged(Party? value) => QueueAutosave();

    partial void OnBillNoChanged(string value) => QueueAutosave();

    partial void OnBillDateChanged(string value) => QueueAutosave();

    partial void OnItemTextChanged(string value)
    {
        // Item text opens a pick list only when the trimmed text has at least two characters and
        // is not all digits. For example, "pa" lists matches, but "12" does not.
        if (Focus == PurchaseField.Item && value.Trim().Length >= 2 && !value.Trim().All(char.IsDigit))
            ShowList(_index.Search(value, 40, false, false));
    }

    #endregion

}
