/*
 * Runs a keyboard-driven purchase return: pick a supplier, open one of its posted purchase bills,
 * mark how much of each line goes back, type a reason and save a debit note. Focus moves from
 * supplier to bill no., grid and reason, and KeyAsync routes each key by Focus; an open supplier
 * or bill list sees the key first. Supplier typing starts a background search whose task is kept
 * so Enter can wait for it, and a sequence number drops stale results. Grid digits build a pending
 * quantity that the next key commits, or that is looked up as a barcode when it is long enough.
 * Totals are recomputed from the lines on every change, and saving sends a key that is replaced
 * only after a success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class PurchaseReturnViewModel : ObservableObject
{
  public const string TypeTheReason
    = "Type the reason (damaged, expired, wrong item, excess), then End.";

  /// <summary>
  /// Typed text this long or longer is tried as a barcode before it counts as a quantity; "12" is
  /// only a quantity, while "890123" is looked up first.
  /// </summary>
  public const int MinScanLength = 6;

  /// <summary>
  /// The most bills one listing asks for, passed as the limit to PostedPurchasesAsync.
  /// </summary>
  private const int BillsShown = 50;

  private readonly PurchaseService _purchases;
  private readonly CatalogService _catalog;
  private readonly QueryService _queries;
  private readonly ProductIndex _index;
  private readonly Session _session;

  public PurchaseReturnViewModel(PurchaseService purchases
    , CatalogService catalog
    , QueryService queries
    , ProductIndex index
    , Session session)
  {
    _purchases = purchases;
    _catalog = catalog;
    _queries = queries;
    _index = index;
    _session = session;
    Lines = new ObservableCollection<PurchaseReturnLine>();
    Bills = new ObservableCollection<Document>();
    Suppliers = new ObservableCollection<Party>();
    _supplierText = "";
    _billNoText = "";
    _reason = "";
    _status = "Supplier: type the name, Enter takes it (Enter on an empty box: every supplier's bills).";
    // Sent with each save and kept until one succeeds, so posting the same return again can come
    // back marked WasDuplicate instead of making a second note.
    _key = Guid.NewGuid().ToString("N");
    _typed = "";
  }

  public ObservableCollection<PurchaseReturnLine> Lines { get; }
  public ObservableCollection<Document> Bills { get; }
  public ObservableCollection<Party> Suppliers { get; }

  /// <summary>
  /// Set only by a successful SaveAsync; null until then.
  /// </summary>
  public PostResult? Result { get; private set; }

  /** Fired with the debit note once it is saved, or null when the screen is left. */
  public event Action<PostResult?>? Completed;

  public decimal Total => Totals.Total;

  /** The whole rupees a round off step adds or takes off, shown next to the total. */
  public string RoundOffText
  {
    get
    {
      PurchaseTotals t = Totals;

      // Empty when nothing is rounded; BeforeRoundOff 99.60 with RoundOff 0.40 shows "(₹99.60 plus
      // round off ₹0.40)", and RoundOff -0.40 shows "less round off ₹0.40".
      return t is null || t.RoundOff == 0m
        ? ""
        : string.Create(System.Globalization.CultureInfo.InvariantCulture
          , $"(₹{t.BeforeRoundOff:0.00} {(t.RoundOff > 0m ? "plus" : "less")} round off ₹{Math.Abs(t.RoundOff):0.00})");
    }
  }

  private PurchaseTotals Totals
  {
    get
    {
      // Computed afresh on each read from the current quantities and each line's earlier returns;
      // zeros before a bill is loaded or when it has no lines.
      if (Bill is not null && Lines.Count > 0)
      {
        return PurchaseService.CalculateReturn(Bill
          , Lines.Select(l => (l.OriginalLineId, l.Qty)).ToList()
          , Lines.ToDictionary(l => l.OriginalLineId, l => l.ReturnedBefore)
          , _roundOffStep)
          .Totals;
      }

      return new PurchaseTotals(0m, 0m, 0m);
    }
  }

  public IReadOnlyList<KeyHint> Hints => ScreenKeys.PurchaseReturn.Hints;

  /// <summary>
  /// Typed text for the focused box; the supplier box waits for the search it starts.
  /// </summary>
  public async Task TypeAsync(string text)
  {
    // The grid takes no text here; its digits arrive as keys through KeyAsync.
    switch (Focus)
    {
      case PurchaseReturnField.Supplier:
        SupplierText += text;
        // Adding to SupplierText starts the search in OnSupplierTextChanged; awaiting it lets the
        // caller see the list before the next input.
        Task? s = _supplierSearch;
        if (s is not null) await s;
        break;

      case PurchaseReturnField.BillNo:
        BillNoText += text;
        break;

      case PurchaseReturnField.Reason:
        Reason += text;
        break;
    }
  }

  private async Task SearchSuppliersAsync(string text)
  {
    // Each search takes a new number; a result that is no longer the latest, or that comes back
    // after focus left the supplier box, is dropped so a slower older search cannot overwrite a
    // newer list.
    int seq = ++_searchSeq;
    var suppliers = await _catalog
      .SearchPartiesAsync(PartyKind.Supplier, text, 30)
      .ConfigureAwait(true);

    if (seq != _searchSeq || Focus != PurchaseReturnField.Supplier) return;

    Suppliers.Clear();

    foreach (Party s in suppliers)
    {
      Suppliers.Add(s);
    }

    SupplierIndex = 0;
    SupplierListOpen = suppliers.Count > 0;
    // Raised by hand because setting 0 over 0 raises nothing, and the refreshed list still needs
    // its first row shown as chosen.
    OnPropertyChanged(nameof(SupplierIndex));
    Status = suppliers.Count > 0
      ? "Up and Down choose · Enter takes the supplier · Esc closes the list"
      : $"No supplier matches '{text.Trim()}'.";
  }

  /// <summary>
  /// True while SetSupplier writes the name, so OnSupplierTextChanged neither clears the supplier
  /// nor starts a search.
  /// </summary>
  private bool _settingSupplier;
  /// <summary>
  /// The latest search, or null when the text is too short to search.
  /// </summary>
  private Task? _supplierSearch;
  private int _searchSeq;

  private void SetSupplier(Party p)
  {
    _settingSupplier = true;

    try
    {
      Supplier = p;
      SupplierText = p.Name;
    }
    finally
    {
      // In finally so the flag cannot stay set if a setter throws.
      _settingSupplier = false;
    }

    SupplierListOpen = false;
  }

  /// <summary>
  /// A click on a field takes the keys too.
  /// </summary>
  public void ClickedInto(PurchaseReturnField f)
  {
    // Only the three text boxes are taken here; a click on the grid goes through ClickedLine.
    if ((f == PurchaseReturnField.Supplier
      || f == PurchaseReturnField.BillNo
      || f == PurchaseReturnField.Reason) && Focus != f)
    {
      Focus = f;
    }
  }

  public async Task<bool> KeyAsync(KeyInput k)
  {
    // The action the key maps to on this screen, or null for an unmapped key.
    string? id = ScreenKeys.PurchaseReturn.Find(k);

    // With a list open, Up and Down move within it instead of between fields.
    if (id == "move" && (SupplierListOpen || BillListOpen))
    {
      Move(k.Key == K.Up ? -1 : 1);
      return true;
    }

    // The supplier list takes only Enter and Esc; other keys fall through to the box so typing
    // goes on.
    if (SupplierListOpen && SupplierListKey(id)) return true;
    // The bill list swallows every key while it is open.
    if (BillListOpen) return await BillListKeyAsync(id);

    switch (Focus)
    {
      case PurchaseReturnField.Supplier:
        if (id == "back")
        {
          // Esc from the supplier or bill box leaves the screen with no result.
          Completed?.Invoke(null);
          return true;
        }

        if (id == "reason")
        {
          /*
           * Enter is what the cashier presses to move on, and the supplier search runs behind
           * every keystroke. Walking the Tab chain without pausing finds no name yet, so Enter
           * must wait for the list it is still building.
           */
          Task? search = _supplierSearch;

          if (search is not null && !search.IsCompleted)
          {
            await search;
            // A list opened by the awaited search means Enter takes its first row.
            if (SupplierListOpen) return SupplierListKey("reason");
          }

          // A typed name with no chosen match stops here; an empty box goes on with no supplier,
          // for every supplier's bills.
          if (Supplier is null && SupplierText.Trim() != "")
          {
            Status = $"No supplier matches '{SupplierText.Trim()}'. Correct the name, or clear it for every supplier's bills.";
            return true;
          }

          return ToBillNo();
        }

        break;

      case PurchaseReturnField.BillNo:
        if (id == "back")
        {
          Completed?.Invoke(null);
          return true;
        }

        /*
         * Down opens the list, and so does Enter on an empty box. Enter over a typed number
         * looks the bill up.
         */
        if (id == "bills"
          || (k.Key == K.Down && k.Mods == Mods.None)
          || (id == "reason" && BillNoText.Trim() == ""))
        {
          await ListBillsAsync();
          return true;
        }

        if (id == "reason")
        {
          string typed = BillNoText.Trim();

          Document? found = await _queries
            .FindPurchaseByNumberAsync(_session, typed, Supplier?.Id)
            .ConfigureAwait(true);

          if (found is not null)
          {
            await LoadBillAsync(found.Id);
          }
          else
          {
            Status = Supplier is not null
              ? $"Bill {typed} of {Supplier.Name} not found. Enter on an empty box lists their bills."
              : $"Bill {typed} not found. Enter on an empty box lists the bills.";
          }

          return true;
        }

        break;

      // The grid's own result is returned as it stands.
      case PurchaseReturnField.Grid:
        return await GridKeyAsync(k, id);

      case PurchaseReturnField.Reason:
        if (id == "back")
        {
          Focus = PurchaseReturnField.Grid;
          Status = "Back to the items.";
          return true;
        }

        if (id == "reason" || id == "save")
        {
          await SaveAsync();
          return true;
        }

        break;
    }

    return false;
  }

  /** A chosen supplier moves on to the bill no. */
  private bool SupplierListKey(string? id)
  {
    switch (id)
    {
      case "reason":
        // SupplierIndex is always within Suppliers here, as the list only opens when the search
        // found at least one.
        SetSupplier(Suppliers[SupplierIndex]);
        return ToBillNo();

      case "back":
        SupplierListOpen = false;
        Status = "Correct the name, or clear it and Enter for every supplier's bills.";
        return true;

      default:
        return false;
    }
  }

  private bool ToBillNo()
  {
    Focus = PurchaseReturnField.BillNo;
    Party? s = Supplier;

    Status = s is not null
      ? $"{s.Name}: Enter, F1 or Down = their bills, or type their bill no. or ours."
      : "Every supplier's bills: Enter, F1 or Down, or type a bill no.";

    return true;
  }

  private void Move(int by)
  {
    if (SupplierListOpen)
    {
      // Clamping keeps the highlight on the list; Move is only reached with a list open, and a
      // list only opens when it is not empty.
      SupplierIndex = Math.Clamp(SupplierIndex + by, 0, Suppliers.Count - 1);
    }
    else
    {
      BillIndex = Math.Clamp(BillIndex + by, 0, Bills.Count - 1);
    }
  }

  private async Task<bool> BillListKeyAsync(string? id)
  {
    switch (id)
    {
      case "reason":
        // The list closes whether or not the chosen bill then loads.
        BillListOpen = false;
        await LoadBillAsync(Bills[BillIndex].Id).ConfigureAwait(true);
        return true;

      case "back":
        BillListOpen = false;
        Status = "Type the bill no., or Enter for the list again.";
        return true;

      default:
        return true;
    }
  }

  private async Task ListBillsAsync()
  {
    var bills = await _queries
      .PostedPurchasesAsync(_session, BillsShown, Supplier?.Id)
      .ConfigureAwait(true);

    Bills.Clear();

    foreach (Document b in bills)
    {
      Bills.Add(b);
    }

    BillIndex = 0;
    BillListOpen = Bills.Count > 0;
    // Raised by hand for the same reason as in SearchSuppliersAsync: 0 over 0 raises nothing.
    OnPropertyChanged(nameof(BillIndex));

    Status = Bills.Count > 0
      ? "Up and Down choose the bill · Enter opens it · Esc closes the list"
      : Supplier is not null
        ? $"No saved purchase from {Supplier.Name}."
        : "No saved purchase.";
  }

  public async Task LoadBillAsync(Guid docId)
  {
    Document? doc = await _queries.DocumentAsync(_session, docId).ConfigureAwait(true);

    // A missing or non-purchase document leaves the current bill and lines as they are.
    if (doc is null || doc.Type != DocType.Purchase)
    {
      Status = "Purchase bill not found.";
      return;
    }

    // Any status other than Posted is reported as cancelled.
    if (doc.Status != DocStatus.Posted)
    {
      Status = $"{doc.DocNo} is cancelled.";
      return;
    }

    // Quantities already returned, by original line id; a line missing here counts as zero through
    // GetValueOrDefault.
    var before = await _queries.ReturnedQuantitiesAsync(doc.Id).ConfigureAwait(true);

    // Read before the lines are built, since each line and Totals use it.
    _roundOffStep = (await _queries.PolicyAsync().ConfigureAwait(true)).RoundOffStep;

    Bill = doc;
    // The box shows the supplier's own bill number when it has one, otherwise ours.
    BillNoText = doc.RefNo != "" ? doc.RefNo : doc.DocNo;

    //The supplier comes off the bill when none was typed, so a return can start from the bill.
    if (Supplier is null
      && doc.PartyId is Guid pid
      && await _queries.PartyAsync(pid).ConfigureAwait(true) is { } p)
    {
      SetSupplier(p);
    }

    // The earlier bill's lines are replaced, not added to.
    Lines.Clear();

    foreach (DocumentLine l in doc.Lines.OrderBy(l => l.LineNo))
    {
      var line = new PurchaseReturnLine
      {
        OriginalLineId = l.Id,
        ProductId = l.ProductId,
        Name = l.ProductName,
        Unit = l.Unit,
        Mrp = l.Mrp,
        Received = l.Qty + l.FreeQty,
        ReturnedBefore = before.GetValueOrDefault(l.Id),
        Bill = doc,
        RoundOffStep = _roundOffStep
      };

      // Total and RoundOffText are computed and raise nothing themselves, so every line change
      // raises them here.
      line.PropertyChanged += (_, _) =>
      {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(RoundOffText));
      };
      Lines.Add(line);
    }

    // Raised once more for the new set of lines, which also covers a bill with no lines.
    OnPropertyChanged(nameof(Total));
    OnPropertyChanged(nameof(RoundOffText));
    // Digits pending from before are dropped so they do not commit into the new bill's rows.
    _typed = "";
    Row = 0;
    Focus = PurchaseReturnField.Grid;
    OnPropertyChanged(nameof(Row));
    Status = $"{doc.DocNo} · {doc.PartyName} bill {doc.RefNo} of {Dates.Show(doc.BusinessDate)} · ₹{doc.Total:0.00}. Type how many go back, Space = all of an item, or scan it. Enter = the reason.";
  }

  private async Task<bool> GridKeyAsync(KeyInput k, string? id)
  {
    // With no lines only Esc does anything.
    if (Lines.Count == 0)
    {
      return id == "back" && Back();
    }

    //Digits and a '.' type the quantity; the next other key commits it.
    if (k.Key == K.Char && !k.Ctrl && !k.Alt
      && (char.IsDigit(k.Ch) || k.Ch == '.'))
    {
      TypeQty(k.Ch);
      return true;
    }

    // Any other key first commits what was typed; when the commit uses the key up (a scan or a
    // rejected quantity), the key does nothing more.
    if (EndTyping()) return true;

    PurchaseReturnLine line = Lines[Row];

    switch (id)
    {
      case "move":
        Row = Math.Clamp(Row + (k.Key == K.Up ? -1 : 1), 0, Lines.Count - 1);
        return true;

      // Remaining 4: a line at 4 drops to 0, a line at 0 or 2 goes to 4.
      case "space":
        //Space toggles the whole of the item's quantity, on or off.
        line.Qty = line.Qty == line.Remaining ? 0m : line.Remaining;
        return true;

      case "clear":
        line.Qty = 0m;
        return true;

      case "reason":
        return ToReason();

      case "save":
        // Save from the grid goes to the reason box, and saves straight away only if a reason is
        // already typed.
        if (ToReason() && Reason.Trim() != "") await SaveAsync().ConfigureAwait(true);
        return true;

      case "back":
        return Back();
    }

    // Mapped keys are used up even when nothing here handles them; unmapped ones go back to the
    // caller.
    return id is not null;
  }

  /** A row click lands on the grid, on that row. */
  public void ClickedLine(int i)
  {
    // Typing is committed on the old row before the row changes.
    if (i < 0 || i >= Lines.Count) return;

    EndTyping();
    Row = i;

    if (Focus != PurchaseReturnField.Grid) Focus = PurchaseReturnField.Grid;
  }

  private bool Back()
  {
    // Only the pending digits are dropped; the line keeps the last quantity they set.
    _typed = "";
    Focus = PurchaseReturnField.BillNo;
    Status = "Back to the bill no. (Enter lists the bills; the items stay until another bill is opened). Esc again leaves.";
    return true;
  }

  private void TypeQty(char ch)
  {
    PurchaseReturnLine line = Lines[Row];

    if (_typed == "") _qtyBefore = line.Qty; //A miss puts the quantity back, not to zero.

    _typed += ch;

    // The whole text is re-read on each digit, and a value over Remaining is not set; with
    // Remaining 5, "1" sets 1, then "12" leaves it at 1.
    if (decimal.TryParse(_typed, System.Globalization.NumberStyles.Number
      , System.Globalization.CultureInfo.InvariantCulture, out decimal q) && q <= line.Remaining)
    {
      line.Qty = q;
    }
  }

  /// <summary>
  /// Digits typed on Row and not yet committed; empty when nothing is pending.
  /// </summary>
  private string _typed;
  /// <summary>
  /// The line's quantity before the current typing began, put back when the typing is rejected or
  /// turns out to be a scan.
  /// </summary>
  private decimal _qtyBefore;

  /** Commits what is being typed; True when the key that ended it is used up. */
  private bool EndTyping()
  {
    if (_typed == "") return false;

    string text = _typed;
    _typed = "";
    PurchaseReturnLine line = Lines[Row];

    //Code first: what is long enough for a barcode is looked up before it counts as a quantity.
    if (text.Length >= MinScanLength && _index.Code(text) is { } hit)
    {
      (IndexedProduct found, string via) = hit;
      line.Qty = _qtyBefore; //The scan replaces what was typed.
      Scanned(found);
      return true;
    }

    //A quantity within what can go back is already set.
    if (decimal.TryParse(text, System.Globalization.NumberStyles.Number
      , System.Globalization.CultureInfo.InvariantCulture, out decimal q) && q <= line.Remaining)
    {
      // A valid quantity lets the ending key act too, so "2" then Down sets 2 and moves on.
      return false;
    }

    line.Qty = _qtyBefore; //Anything else is backed out.

    // With Remaining 5, "12" is backed out with "only 5 can be returned"; text that does not parse
    // gets the same message.
    Status = text.Length >= MinScanLength
      ? $"{text}: no item has this barcode."
      : $"{line.Name}: only {line.Remaining:0.###} can be returned.";

    return true;
  }

  private void Scanned(IndexedProduct p)
  {
    int at = -1;

    //An item already being returned gets one more; an item returned and full moves on.
    for (int i = 0; i < Lines.Count; i++)
    {
      // Of the lines with this product, the first one not yet full is taken; when every one is
      // full, the last is taken and reported full.
      if (Lines[i].ProductId == p.Id && (at < 0 || Lines[at].Qty >= Lines[at].Remaining))
      {
        at = i;
      }
    }

    if (at < 0)
    {
      Status = $"{p.Name} is not on this bill.";
      return;
    }

    Row = at;
    PurchaseReturnLine line = Lines[at];

    if (line.Qty >= line.Remaining)
    {
      Status = $"{line.Name}: only {line.Remaining:0.###} can be returned.";
      return;
    }

    // Each scan adds one unit.
    line.Qty += 1m;
    Status = $"{line.Name}: {line.Qty:0.###} {line.Unit} going back.";
  }

  private bool ToReason()
  {
    if (Lines.All(l => l.Qty == 0m))
    {
      Status = "Mark at least one item (Space) or type a quantity.";
      return false;
    }

    Focus = PurchaseReturnField.Reason;

    // A reason typed earlier is kept, and the prompt is not shown again.
    if (Reason.Trim() == "")
    {
      Status = TypeTheReason;
    }

    return true;
  }

  public async Task SaveAsync()
  {
    // Bill, quantities and reason are checked again, as saving is public and is also reached from
    // the reason box.
    if (Bill is null)
    {
      Status = "Choose the supplier's bill first.";
      return;
    }

    if (Lines.All(l => l.Qty == 0m))
    {
      Status = "Mark at least one item (Space) or type a quantity.";
      Focus = PurchaseReturnField.Grid;
      return;
    }

    string reason = Reason.Trim();

    if (reason == "")
    {
      Focus = PurchaseReturnField.Reason;
      Status = TypeTheReason;
      return;
    }

    try
    {
      // Only lines with a quantity are sent, each marked as going back to the supplier with the
      // note's reason.
      Result = await _purchases.PostReturnAsync(_session, new PurchaseReturnRequest
      {
        IdempotencyKey = _key,
        OriginalDocId = Bill.Id,
        Reason = reason,
        Lines = Lines.Where(l => l.Qty > 0m)
          .Select(l => new ReturnLineRequest(l.OriginalLineId, l.Qty
            , ReturnDisposition.ReturnToSupplier, reason))
          .ToList()
      }).ConfigureAwait(true);

      Status = $"Debit note {Result.DocNo} saved · ₹{Result.Total:0.00} off {Bill.PartyName}'s balance."
        + (Result.WasDuplicate ? " (already saved earlier, not saved twice)" : "");

      // A fresh key after a success, so the next return is a new note.
      _key = Guid.NewGuid().ToString("N");
      Completed?.Invoke(Result);
    }
    catch (PrilarexException ex)
    {
      // A refusal from the service is shown, and focus goes back to the items to correct them.
      Status = ex.Message;
      Focus = PurchaseReturnField.Grid;
    }
    catch (Exception ex) when (ex is IOException
      || ex is Microsoft.Data.Sqlite.SqliteException
      || ex is Microsoft.EntityFrameworkCore.DbUpdateException)
    {
      // For these storage failures focus stays where it is and the key is kept, so saving again
      // sends the same key.
      Status = SaveMessages.Unconfirmed(ex);
    }
  }

  /// <summary>
  /// Chooses which branch of KeyAsync handles a key.
  /// </summary>
  [ObservableProperty]
  private PurchaseReturnField _focus;

  [ObservableProperty]
  private Party? _supplier;

  [ObservableProperty] private string _reason;
  [ObservableProperty] private string _status;
  [ObservableProperty] private int _row;
  [ObservableProperty] private bool _supplierListOpen;
  [ObservableProperty] private int _supplierIndex;
  [ObservableProperty] private bool _billListOpen;
  [ObservableProperty] private int _billIndex;
  [ObservableProperty] private string _supplierText;
  [ObservableProperty] private string _billNoText;

  partial void OnSupplierTextChanged(string value)
  {
    // Names written by SetSupplier, or changes made while another field has focus, start no
    // search.
    if (_settingSupplier || Focus != PurchaseReturnField.Supplier) return;

    //Editing the name off the bill is searching again: the match is re-chosen, not carried over.
    if (Supplier is not null && value != Supplier.Name)
    {
      Supplier = null;
    }

    // Under two characters, spaces aside, no search runs and the list closes; "a" closes it, "ab"
    // searches.
    _supplierSearch = value.Trim().Length >= 2 ? SearchSuppliersAsync(value) : null;
    if (_supplierSearch is null) SupplierListOpen = false;
  }

  /// <summary>
  /// The loaded bill; null until LoadBillAsync succeeds, and kept when the cashier goes back to the
  /// bill no.
  /// </summary>
  [ObservableProperty]
  private Document? _bill;

  private string _key;
  /// <summary>
  /// Taken from the policy when a bill loads and used by Totals and by each line.
  /// </summary>
  private decimal _roundOffStep;
}
