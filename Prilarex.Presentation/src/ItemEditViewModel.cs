using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Add/edit a single item. A new item's typing is kept as an autosaved draft until it is saved.
/// </summary>
public sealed partial class ItemEditViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;
    private long? _version;

    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private string _sku = "";
    [ObservableProperty] private string _rack = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _unit = "PCS";
    [ObservableProperty] private bool _isLoose;
    [ObservableProperty] private string _packUnit = "";
    [ObservableProperty] private string _packFactor = "";
    [ObservableProperty] private string _packPrice = "";
    [ObservableProperty] private string _category = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _hsn = "";
    [ObservableProperty] private string _gst = "0";
    [ObservableProperty] private string _cost = "";
    [ObservableProperty] private string _mrp = "";
    [ObservableProperty] private string _rate = "";
    [ObservableProperty] private string _discount = "";
    [ObservableProperty] private string _reorder = "";
    [ObservableProperty] private string _barcodes = "";
    [ObservableProperty] private string _newBarcode = "";
    [ObservableProperty] private string _packBarcodes = "";
    private bool _existing;
    [ObservableProperty] private string _approverUser = "";
    [ObservableProperty] private string _stockNow = "";
    [ObservableProperty] private bool _trackBatches;
    [ObservableProperty] private string _schemeBuy = "";
    [ObservableProperty] private string _schemeFree = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _errorField = "";
    [ObservableProperty] private string _status = "Continue";
    [ObservableProperty] private bool _hide;
    [ObservableProperty] private string _fastCode = "";
    [ObservableProperty] private string _supply = "Taxable";
    [ObservableProperty] private string _rateA = "";
    [ObservableProperty] private string _rateB = "";
    [ObservableProperty] private string _rateC = "";
    [ObservableProperty] private bool _buyInPack;
    [ObservableProperty] private string _defaultSaleQty = "";
    [ObservableProperty] private string _negative = "Shop setting";
    [ObservableProperty] private string _maxQty = "";
    [ObservableProperty] private string _reorderQty = "";
    [ObservableProperty] private string _reorderDays = "";
    [ObservableProperty] private string _maxDiscount = "";
    [ObservableProperty] private string _minMargin = "";
    [ObservableProperty] private string _purchaseDiscount = "";
    [ObservableProperty] private string _rateChange = "";
    [ObservableProperty] private string _rateChangeInfo = "";
    [ObservableProperty] private string _mrpChangeNote = "";

    public const string AutosaveKind = "item-autosave";
    public const string MrpChangedTitle = "MRP changed";
    private CancellationTokenSource? _autosaveCts;
    private bool _loading = true;
    private string _loadedUnit = "";
    private string? _weighedWarnedFor;
    private (IReadOnlyList<(string unit, decimal factor, decimal? price)> packs,
             IReadOnlyList<(string code, string unit)> barcodes) _notShown = ([], []);

    public ItemEditViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
    }

    public Guid? Id { get; private set; }
    public bool NeedsApproval => !session.IsAtLeast(UserRole.Manager);
    /// <summary>Purchase cost shows on a new item, and on an existing one to whoever may see it.</summary>
    public bool ShowsCost => !_existing || CostRule.Sees(session);

    /// <summary>PIN of a manager, needed to save this item as a cashier.</summary>
    public string ApproverPin { get; set; } = "";

    public string[] Units { get; } = ["PCS", "KG", "G", "L", "ML", "PKT", "BOX", "DOZ", "MTR"];
    public decimal[] GstRates => CatalogService.GstRates;
    public string[] Statuses { get; } = ["Continue", "Discontinue"];
    public string[] SupplyChoices => ItemRules.SupplyNames;
    public string[] NegativeChoices => ItemRules.NegativeNames;
    /// <summary>Companies already used or learnt by the shop, for typing over.</summary>
    public ObservableCollection<string> Companies { get; } = [];

    public string HsnText => HsnInfo.Describe(Hsn);

    /// <summary>e.g. GST 5%: splits as CGST 2.5% + SGST 2.5%, or IGST 5% outside the state.</summary>
    public string GstSplitText
    {
        get
        {
            if (ItemRules.Supply(Supply) is { } supply and not GstSupply.Taxable)
                return ItemRules.ZeroGstNote(supply);
            if (!Num.TryD(Gst, out var t) || t < 0) return "";
            static string P(decimal x) => x.ToString("0.###", CultureInfo.InvariantCulture);
            return t == 0
                ? "No GST (0%)"
                : $"CGST {P(t / 2)}% + SGST {P(t / 2)}% in the state · IGST {P(t)}% outside it";
        }
    }

    public IReadOnlyList<KeyHint> Hints => ItemMasterKeys.Hints(ItemMasterKeys.Form);
    public ItemFormCommand CommandFor(KeyInput k) => ItemMasterKeys.Find(ItemMasterKeys.Form, k);
    public Task<Guid?> SaveKeyAsync(KeyInput k) =>
        CommandFor(k) == ItemFormCommand.Save ? SaveAsync() : Task.FromResult<Guid?>(null);

    /// <summary>Raise or lower the sale rate by the typed amount — offer or tax change away.</summary>
    public bool ApplyRateChange()
    {
        var text = RateChange.Replace(" ", "").Replace("₹", "");
        var percent = text.EndsWith('%');
        if (percent) text = text[..^1];
        var sign = text.StartsWith('-') ? -1m : 1m;
        var explicitSign = text.StartsWith('+') || text.StartsWith('-');
        if (explicitSign) text = text[1..];
        // With no sale rate the MRP is the base, in the same way the bill would use it.
        var now = SaleRateOrMrp;
        // A bare number is refused: it needs a sign or a % sign, so a plain new rate is never read
        // as a change.
        if ((!explicitSign && !percent) || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint,
                                                             CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Error = "Rate ±: type the change as +5 or -5 (rupees), or +10% or -10%, then Enter.";
            ErrorField = nameof(RateChange);
            return false;
        }
        if (now <= 0)
        {
            Error = "Rate ±: enter the sale rate first.";
            ErrorField = nameof(Rate);
            return false;
        }
        // A percentage works on the current rate: ₹200 at -10% gives 180, and at +5 gives 205,
        // before Rounding.UnitPrice.
        var next = Rounding.UnitPrice(percent ? now * (100 + sign * amount) / 100 : now + sign * amount);
        if (next <= 0)
        {
            Error = $"Rate ±: {RateChange.Trim()} leaves no sale rate (₹{now:0.00} now).";
            ErrorField = nameof(RateChange);
            return false;
        }
        Rate = Num.S(next);
        RateChangeInfo = $"Sale rate ₹{now:0.00} → ₹{next:0.00} ({RateChange.Trim()}). Saved when the item is saved.";
        Error = ""; ErrorField = "";
        return true;
    }

    public async Task GenerateBarcodeAsync()
    {
        try { NewBarcode = await app.Catalog.NewStoreBarcodeAsync(session); Error = ""; ErrorField = ""; }
        catch (PrilarexException ex) { Error = ex.Message; ErrorField = nameof(NewBarcode); }
        catch (System.IO.IOException ex) { Error = "No barcode made: " + SaveMessages.Unconfirmed(ex); ErrorField = nameof(NewBarcode); }
    }

    /// <summary>An item form left open without saving, found when it was opened fresh.</summary>
    public ItemDraft? Recovered { get; private set; }

    /// <summary>What was typed on a new item, kept until it is saved.</summary>
    public sealed record ItemDraft(string Name, string Sku, string Rack, string Unit, bool IsLoose,
        string PackUnit, string PackFactor, string PackPrice, string Category, string Brand, string Hsn,
        string Gst, string Cost, string Mrp, string Rate, string Reorder, string Barcodes, string NewBarcode,
        string StockNow, bool TrackBatches, string Discount = "", string PackBarcodes = "");

    private ItemDraft Snapshot() => new(Name, Sku, Rack, Unit, IsLoose,
        PackUnit, PackFactor, PackPrice, Category, Brand, Hsn, Gst, Cost, Mrp, Rate, Reorder, Barcodes, NewBarcode,
        StockNow, TrackBatches, Discount, PackBarcodes);

    /// <summary>Fields that count as typing. Loading, errors and labels do not.</summary>
    private static readonly HashSet<string> DraftFields =
    [nameof(Name), nameof(Sku), nameof(Rack), nameof(Unit), nameof(IsLoose), nameof(PackUnit),
     nameof(PackFactor), nameof(PackPrice), nameof(Category), nameof(Brand), nameof(Hsn), nameof(Gst),
     nameof(Cost), nameof(Mrp), nameof(Rate), nameof(Reorder), nameof(Barcodes), nameof(NewBarcode),
     nameof(StockNow), nameof(TrackBatches), nameof(Discount), nameof(PackBarcodes)];

    /// <summary>Snapshot every change, a few moments after the last one. New items only.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only a new item (Id null) whose form has finished loading is autosaved; values set by
        // LoadAsync, and errors and labels, never start a save.
        if (!_loading && Id == null && e.PropertyName != null && DraftFields.Contains(e.PropertyName))
        {
            // Each change cancels the pending save, so only the last change within 400 ms is
            // written. Ten quick keystrokes give one save.
            _autosaveCts?.Cancel();
            var cts = _autosaveCts = new CancellationTokenSource();
            // The snapshot is taken now, on the calling thread, so the background task never reads
            // fields that later typing changes.
            var snap = Snapshot();
            // Without a name or a barcode there is nothing worth keeping, and the stored draft is
            // cleared instead of saved.
            var work = snap.Name.Trim() != "" || snap.Barcodes.Trim() != "";
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(400, cts.Token);
                    if (work)
                        await app.Drafts.SaveAsync(session, AutosaveKind, snap.Name, snap, false);
                    else
                        await app.Drafts.ClearAutosaveAsync(session, AutosaveKind);
                }
                catch (Exception) { }
            });
        }
    }

    /// <summary>Before the form closes, so the typed item is there next time.</summary>
    public Task FlushAutosaveAsync()
    {
        _autosaveCts?.Cancel();
        // The pending delayed save is cancelled first, then the current state is written straight
        // away, so closing the form loses no typing.
        if (Id != null || (Name.Trim() == "" && Barcodes.Trim() == "")) return Task.CompletedTask;
        return app.Drafts.SaveAsync(session, AutosaveKind, Name, Snapshot(), false);
    }

    /// <summary>Throw the recovered item away.</summary>
    public async Task DiscardDraftAsync()
    {
        _autosaveCts?.Cancel();
        Recovered = null;
        try { await app.Drafts.ClearAutosaveAsync(session, AutosaveKind); }
        catch (Exception) { }
    }

    /// <summary>Use the recovered item.</summary>
    public void RestoreRecovered()
    {
        if (Recovered is not { } d) return;
        Name = d.Name; Sku = d.Sku; Rack = d.Rack; Unit = d.Unit; IsLoose = d.IsLoose;
        PackUnit = d.PackUnit; PackFactor = d.PackFactor; PackPrice = d.PackPrice; Category = d.Category;
        Brand = d.Brand; Hsn = d.Hsn; Gst = d.Gst; Cost = d.Cost; Mrp = d.Mrp; Rate = d.Rate;
        Reorder = d.Reorder;
        if (d.Barcodes.Trim() != "") Barcodes = d.Barcodes;
        NewBarcode = d.NewBarcode; StockNow = d.StockNow;
        TrackBatches = d.TrackBatches; Discount = d.Discount; PackBarcodes = d.PackBarcodes;
        Recovered = null;
    }

    public async Task LoadAsync(Guid? id, string? newCode = null)
    {
        try { await LoadCoreAsync(id, newCode); }
        finally { _loading = false; }
    }

    /// <summary>Purchase cost reads differently depending on the tax regime in force.</summary>
    [ObservableProperty] private string _costLabel = "Purchase cost / unit (before GST)";
    /// <summary>Sale rate reads differently depending on whether Rate is stored with or without tax.</summary>
    [ObservableProperty] private string _saleRateLabel = "Sale rate";
    public const string MrpLabel = "MRP";

    /// <summary>The name that was saved, so only a rename asks about an identical name again.</summary>
    private string _loadedName = "", _loadedHsn = "", _sameNameWarnedFor = "", _marginWarnedFor = "";
    /// <summary>Whether Cost is before GST and the sale rate includes GST, so
    /// the minimum margin is worked from both rather than compared to the rate on its own.</summary>
    private bool _costBeforeGst = true, _priceWithGst = true;
    private string _belowCostWarnedFor = "";

    private bool _saving;

    /// <summary>The tax regime sets what purchase cost and sale rate mean.</summary>
    private async Task LoadLabelsAsync()
    {
        try
        {
            var store = (await app.Setup.ContextAsync()).Store;
            CostLabel = store.Regime == TaxRegime.Regular
                ? "Purchase cost / unit (before GST)"
                : "Purchase cost / unit (with GST, as paid)";
            _costBeforeGst = store.Regime == TaxRegime.Regular;
            _priceWithGst = store.PriceMode == PriceMode.TaxInclusive;
            SaleRateLabel = store.PriceMode == PriceMode.TaxInclusive
                ? "Sale rate"
                : "Sale rate (before GST)";
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException) { }
    }

    private async Task LoadCoreAsync(Guid? id, string? newCode)
    {
        await LoadLabelsAsync();

        Companies.Clear();
        foreach (var c in app.Index.Search("", int.MaxValue, false, true).Select(i => i.Brand.Trim())
                              .Where(b => b != "").Distinct(StringComparer.OrdinalIgnoreCase)
                              .OrderBy(b => b, StringComparer.OrdinalIgnoreCase))
            Companies.Add(c);
        if (id == null)
        {
            var plain = (newCode ?? "").Trim();
            // Four or more digits read as a scanned barcode; anything else is taken as the name
            // typed in search.
            if (plain.Length >= 4 && plain.All(char.IsDigit)) Barcodes = plain;
            else Name = plain;
            // A form closed without saving leaves its item behind, so the next new item opens
            // with it — unless that item has been saved since, by barcode or by name.
            if (await app.Drafts.AutosaveAsync<ItemDraft>(session, AutosaveKind) is { } autosave)
            {
                // Before the draft is offered it is checked against the catalog. If any of its
                // barcodes, or its exact name ignoring case, is already an item, it was saved and
                // is discarded.
                var (_, d) = autosave;
                if (d.Barcodes.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).Any(c =>
                        app.Index.Code(c) != null)
                    || (d.Name.Trim() != "" && app.Index.Search(d.Name.Trim(), 40, false, true)
                        .Any(i => string.Equals(i.Name, d.Name.Trim(), StringComparison.OrdinalIgnoreCase))))
                    await DiscardDraftAsync();
                else Recovered = d;
            }
            return;
        }
        var p = await app.Catalog.GetProductAsync(id.Value);
        if (p == null) return;

        Id = p.Id; _version = p.Version;
        Active = p.Active; Sku = p.Sku; Rack = p.Rack; Name = p.Name; Unit = p.BaseUnit;
        IsLoose = p.IsLoose; _loadedUnit = p.BaseUnit;
        // ShowsCost depends on _existing, so it is raised by hand here, before Cost and MinMargin
        // are read through it.
        _existing = true; OnPropertyChanged(nameof(ShowsCost));
        Category = p.Category?.Name ?? "";
        Brand = p.Brand; Hsn = p.Hsn; Gst = Num.S(p.TaxRate);
        // Whoever may not see the cost gets an empty box; on save MinMarginPercent is then sent as
        // null.
        Cost = ShowsCost ? Num.S(p.LastPurchaseCost) : "";
        Mrp = Num.S(p.Mrp);
        Rate = Num.S(p.SalePrice);
        Discount = p.DiscountPercent == 0 ? "" : Num.S(p.DiscountPercent);
        Reorder = Num.S(p.ReorderLevel);
        TrackBatches = p.TrackBatches;
        // Only barcodes with no unit belong to the base unit; pack barcodes go in PackBarcodes.
        Barcodes = string.Join(", ", p.Barcodes.Where(b => b.Unit == null).Select(b => b.Code));
        // The pack on the form — there is only one line for it.
        var pack = ItemPacks.Shown(p);
        // Packs beyond the one on the form are kept here and sent back on save, so editing one
        // pack never drops the others.
        _notShown = ItemPacks.NotShown(p, pack?.Unit);
        if (pack != null)
        {
            PackUnit = pack.Unit; PackFactor = Num.S(pack.Factor);
            PackPrice = pack.SalePrice is { } price ? Num.S(price) : "";
        }
        PackBarcodes = string.Join(", ", p.Barcodes.Where(b => pack != null
            && string.Equals(b.Unit, pack.Unit, StringComparison.OrdinalIgnoreCase)).Select(b => b.Code));
        Status = p.Discontinued ? "Discontinue" : "Continue";
        Hide = p.Hidden;
        FastCode = p.FastCode;
        Supply = ItemRules.SupplyName(p.GstSupply);
        Negative = ItemRules.NegativeName(p.NegativeStock);
        RateA = Fmt(p.RateA); RateB = Fmt(p.RateB); RateC = Fmt(p.RateC);
        BuyInPack = p.BuyInPack;
        DefaultSaleQty = Fmt(p.DefaultSaleQty); MaxQty = Fmt(p.MaxQty);
        ReorderQty = Fmt(p.ReorderQty); ReorderDays = p.ReorderDays == 0 ? "" : p.ReorderDays.ToString(CultureInfo.InvariantCulture);
        MaxDiscount = Fmt(p.MaxDiscountPercent);
        MinMargin = ShowsCost ? Fmt(p.MinMarginPercent) : "";
        PurchaseDiscount = Fmt(p.PurchaseDiscountPercent);
        // These are kept for comparison on save, so the HSN check and the same-name warning only
        // run when the value has changed.
        _loadedName = p.Name; _loadedHsn = p.Hsn;
    }

    /// <summary>
    /// Zero shows as an empty box, so an unset optional figure stays blank rather than reading 0.
    /// </summary>
    internal static string Fmt(decimal d) => d == 0 ? "" : d.ToString("0.###", CultureInfo.InvariantCulture);

    private Guid? Fail(string words, string box)
    {
        Error = words;
        ErrorField = box;
        return null;
    }

    /// <summary>The lowest sale rate (on the customer's bill) that keeps the minimum margin above
    /// cost, with GST added when the cost is before GST and the rate includes it. Zero when either
    /// figure is not set — nothing to warn against then.</summary>
    private decimal MinSaleRate()
    {
        var cost = Num.D(Cost);
        var margin = Num.D(MinMargin);
        var tax = Num.D(Gst);
        if (cost <= 0 || margin <= 0) return 0;
        var rate = cost * (100 + margin) / 100;
        // The GST is added only when the cost is before GST and the rate includes it. Cost 80,
        // margin 10%, GST 5% gives 88, then 92.40.
        if (_costBeforeGst && _priceWithGst) rate = rate * (100 + tax) / 100;
        return Rounding.UnitPrice(rate);
    }

    /// <summary>
    /// The service names fields by its own property names; these are mapped to the form box that
    /// shows the error.
    /// </summary>
    private static string BoxFor(string? field) => field switch
    {
        "SalePrice" => nameof(Rate),
        "Tax" => nameof(Gst),
        "DiscountPercent" => nameof(Discount),
        "Pack" => nameof(PackUnit),
        "Barcode" => nameof(NewBarcode),
        "Approval" => nameof(ApproverUser),
        "PackBarcode" => nameof(PackBarcodes),
        _ => field ?? "",
    };

    /// <summary>What the customer pays after the discount, and what is left over the cost.</summary>
    public string DiscountInfo
    {
        get
        {
            var rate = SaleRateOrMrp;
            var off = Num.D(Discount);
            var cost = Num.D(Cost);
            var tax = Num.D(Gst);
            // Outside 0–100% exclusive, or with no rate, nothing is shown; the save checks reject
            // the bad discount.
            if (off <= 0 || off >= 100 || rate <= 0) return "";
            var pays = Rounding.UnitPrice(rate * (100 - off) / 100);
            var text = $"Customer pays ₹{pays:0.00} ({Num.S(off)}% off ₹{rate:0.00})";
            if (cost <= 0) return text;
            // The GST is taken out of what the customer pays so it can be compared with a
            // before-GST cost: 105 at 5% gives 100 net.
            var net = _costBeforeGst && _priceWithGst ? pays * 100 / (100 + tax) : pays;
            var gain = Rounding.Money(net - cost);
            // The percentage is of the net sale price, not of the cost.
            var pct = net == 0 ? 0 : gain * 100 / net;
            return text + $" · cost ₹{cost:0.00}{(_costBeforeGst ? " before GST" : "")} · "
                + (gain < 0 ? $"loss ₹{-gain:0.00} on each" : $"margin ₹{gain:0.00} ({pct:0}%)");
        }
    }

    /// <summary>The discount leaves the customer paying no more than the cost.</summary>
    public bool DiscountBelowCost
    {
        get
        {
            var rate = SaleRateOrMrp;
            var off = Num.D(Discount);
            var cost = Num.D(Cost);
            var tax = Num.D(Gst);
            if (off <= 0 || off >= 100 || rate <= 0 || cost <= 0) return false;
            var pays = rate * (100 - off) / 100;
            // At or below cost counts, so selling exactly at cost is warned about too.
            return (_costBeforeGst && _priceWithGst ? pays * 100 / (100 + tax) : pays) <= cost;
        }
    }

    private decimal SaleRateOrMrp => Rate.Trim() == "" ? Num.D(Mrp) : Num.D(Rate);

    private void NotifyDiscount()
    {
        OnPropertyChanged(nameof(DiscountInfo));
        OnPropertyChanged(nameof(DiscountBelowCost));
    }

    partial void OnHsnChanged(string value) => OnPropertyChanged(nameof(HsnText));

    partial void OnGstChanged(string value)
    {
        NotifyDiscount();
        OnPropertyChanged(nameof(GstSplitText));
    }

    partial void OnCostChanged(string value) => NotifyDiscount();
    partial void OnMrpChanged(string value) => NotifyDiscount();
    partial void OnRateChanged(string value) => NotifyDiscount();
    partial void OnDiscountChanged(string value) => NotifyDiscount();

    partial void OnSupplyChanged(string value)
    {
        // A supply that is not taxable forces GST to 0, and the save check refuses anything else.
        if (ItemRules.Supply(value) is { } supply and not GstSupply.Taxable && Gst.Trim() != "0")
            Gst = "0";
        OnPropertyChanged(nameof(GstSplitText));
    }

    private async Task<bool> PostStockAsync(Guid id)
    {
        try
        {
            // The approval given for the item also goes with the stock post. _stockKey makes a
            // repeated post for this form count once.
            await app.Inventory.PostNewItemStockAsync(session, _stockKey, id, Num.D(StockNow),
                Num.D(Cost) > 0 ? Num.D(Cost) : null,
                NeedsApproval && ApproverUser.Trim() != "" ? new Approval(ApproverUser.Trim(), ApproverPin) : null);
            _stockPendingFor = null;
            // The stock posting changes the on-hand number behind the search screen.
            await app.Index.LoadAsync();
            return true;
        }
        catch (Exception ex) when (ex is PrilarexException or System.IO.IOException)
        {
            (Error, ErrorField) = ("Item saved, but its stock was not entered: "
                + (ex is System.IO.IOException ir ? SaveMessages.Unconfirmed(ir) : ex.Message)
                + " PgDn or Ctrl+W tries the stock again, Esc leaves it at 0.",
                nameof(StockNow));
            await app.Index.LoadAsync();
            return false;
        }
    }

    private static async Task<string?> MrpNoteAsync(CatalogService catalog, Guid? id, decimal newMrp)
    {
        if (id is not { } existing) return null;
        try { return await catalog.MrpChangeNoteAsync(existing, newMrp); }
        catch (Exception ex) when (ex is PrilarexException or System.IO.IOException or InvalidOperationException)
        { return null; }
    }

    /// <summary>One idempotency key for the whole form session: re-saving the dialog after a save
    /// means "fix it", and any stock quantity typed on a failed first save must go in exactly once.</summary>
    private readonly string _stockKey = Guid.NewGuid().ToString("N");

    /// <summary>After a failed save of a new item the stock may be on the row; the next save
    /// only retries that (keeping <see cref="_stockKey"/>), so fixed fields can't deadlock it.</summary>
    private Guid? _stockPendingFor;

    public async Task<Guid?> SaveAsync()
    {
        // A second Save while one is still running returns null at once, so the item is not saved
        // twice.
        if (_saving) return null;
        _saving = true;
        try
        {
            return await SaveCoreAsync();
        }
        finally { _saving = false; }
    }

    private async Task<Guid?> SaveCoreAsync()
    {
        Error = ""; ErrorField = "";
        if (Name.Trim() == "") return Fail("Enter the item name.", nameof(Name));
        // Every numeric box is checked before anything else reads it, because Num.D elsewhere
        // would turn bad text into a value without saying so.
        foreach (var (label, raw, field) in new[] {
            ("Sale rate", Rate, nameof(Rate)), ("Discount %", Discount, nameof(Discount)),
            (MrpLabel, Mrp, nameof(Mrp)),("Purchase cost", Cost, nameof(Cost)), ("GST %", Gst, nameof(Gst)),
            ("Reorder at", Reorder, nameof(Reorder)),
            ("Pieces per pack", PackFactor, nameof(PackFactor)),("Pack price", PackPrice, nameof(PackPrice)),
            ("Rate-A", RateA, nameof(RateA)), ("Rate-B", RateB, nameof(RateB)), ("Rate-C", RateC, nameof(RateC)),
            ("Default sale qty", DefaultSaleQty, nameof(DefaultSaleQty)), ("Maximum qty", MaxQty, nameof(MaxQty)),
            ("Reorder qty", ReorderQty, nameof(ReorderQty)), ("Days", ReorderDays, nameof(ReorderDays)),
            ("Maximum discount %", MaxDiscount, nameof(MaxDiscount)),
            ("Minimum margin %", MinMargin, nameof(MinMargin)),
            ("Purchase discount %", PurchaseDiscount, nameof(PurchaseDiscount))})
            if (raw.Trim() != "" && !Num.TryD(raw, out _)) return Fail($"{label}: '{raw.Trim()}' is not a number.", field);
        // Days as a whole number — a fraction of a day is not a day.
        if (Num.D(ReorderDays) is var rd && (rd != decimal.Truncate(rd) || rd < 0 || rd > 366))
            return Fail("Days: a whole number from 0 to 366, the days of sales to keep in stock (e.g. 15).", nameof(ReorderDays));
        // Sale rate decides what the customer is charged. For a new item the MRP stands in
        // when only the MRP was keyed; an existing item must keep what it charged.
        if (Rate.Trim() == "" && Num.D(Mrp) > 0) Rate = Mrp.Trim();
        if (Id == null && Num.D(Rate) <= 0)
            return Fail("Enter the sale rate (the price on the bill), or the MRP to sell at MRP.", nameof(Rate));

        // Opening stock is a quantity; anything that does not read as a number must not silently become 0.
        if (StockNow.Trim() != "" && (!Num.TryD(StockNow, out var stockNow) || stockNow < 0))
            return Fail($"Stock in shop: '{StockNow.Trim()}' is not a quantity.", nameof(StockNow));

        // After a failed stock post only the stock is retried, under the same _stockKey, so the
        // quantity goes in exactly once and the item is not saved again.
        if (_stockPendingFor is { } pendingId)
        {
            var posted = await PostStockAsync(pendingId);
            return posted ? pendingId : null;
        }

        // This runs after the stock retry, so a cashier who typed a scheme can still finish a
        // stock post that is pending.
        if (NeedsApproval && Num.D(SchemeBuy) > 0)
            return Fail("Free schemes are set by the manager signed in (Masters › Items). Clear the scheme to save.",
                        nameof(SchemeBuy));

        // A wrong digit changes the tax rate; checked when the HSN is new or changed.
        if (Id == null || Hsn.Trim() != _loadedHsn.Trim())
        {
            var hsnProblem = HsnInfo.Problem(Hsn);
            if (hsnProblem != null) return Fail(hsnProblem, nameof(Hsn));
        }

        // A supply that is not taxable carries 0% GST.
        if (ItemRules.Supply(Supply) is { } supplyNow and not GstSupply.Taxable && Num.D(Gst) != 0)
            return Fail(ItemRules.NeedsZeroGst(supplyNow), nameof(Gst));

        var negative = ItemRules.Negative(Negative) ?? NegativeStock.Shop;

        var barcodes = Barcodes.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).ToList();
        if (NewBarcode.Trim() != "" && !barcodes.Contains(NewBarcode.Trim())) barcodes.Add(NewBarcode.Trim());
        // A barcode usually means a packet, which is counted, not weighed. Warn once when a new
        // item, or one whose unit changed, is weighed in KG/G/L/ML and has a barcode; a second
        // Save with nothing changed keeps it.
        var weighedNow = Unit is "KG" or "G" or "L" or "ML";
        // The warning key covers the unit and the barcodes. Pressing Save again with both
        // unchanged goes past it; changing either brings it back.
        var weighedKey = $"{Unit}|{string.Join(",", barcodes)}";
        if (weighedNow && barcodes.Count > 0 && (Id == null || Unit != _loadedUnit)
            && _weighedWarnedFor != weighedKey)
        {
            _weighedWarnedFor = weighedKey;
            return Fail($"This item has a barcode, but Unit {Unit} means it is weighed: each scan asks for the weight and the price is per {Unit}. " +
                $"A packet (e.g. 200 g) should be Unit PCS, with the size in the name. Change Unit, or press Save again to keep {Unit}.",
                nameof(Unit));
        }

        // A discount must leave something to pay; one that sells at or below cost is warned about once.
        if (Num.D(Discount) is var off && (off < 0 || off >= 100))
            return Fail("Discount % must be from 0 to 99.", nameof(Discount));
        // The warned-for value is the whole DiscountInfo text, so a change in rate, discount, cost
        // or GST warns again.
        if (DiscountBelowCost && _belowCostWarnedFor != DiscountInfo)
        {
            _belowCostWarnedFor = DiscountInfo;
            return Fail($"With {Num.S(Num.D(Discount))}% off, the customer pays no more than this item costs: " +
                        $"{DiscountInfo}. Lower the discount, or press Save again to keep it.", nameof(Discount));
        }

        var margin = MinSaleRate();
        // Compared before rounding: rate 100 with 10% off gives 90, against a MinSaleRate of 92.40
        // (cost 80, margin 10%, GST 5%), so it warns.
        if (margin > 0 && SaleRateOrMrp * (100 - Num.D(Discount)) / 100 < margin)
        {
            // The warned-for key is the raw text of every box that feeds the check; changing any
            // of them warns again.
            if (_marginWarnedFor != $"{Rate}|{Discount}|{Cost}|{MinMargin}|{Gst}")
            {
                _marginWarnedFor = $"{Rate}|{Discount}|{Cost}|{MinMargin}|{Gst}";
                return Fail($"Sale rate ₹{SaleRateOrMrp:0.00}{(Num.D(Discount) > 0 ? $" less {Num.S(Num.D(Discount))}%" : "")} is below cost + {Num.S(Num.D(MinMargin))}% margin (₹{margin:0.00}). Raise the rate, or press Save again to keep it.",
                    nameof(Rate));
            }
        }

        // Whoever may not see the cost still hears, once, when the rate falls below the item's margin.
        if (!ShowsCost && Id is { } id
            && _marginWarnedFor != $"{Rate}|{Discount}|{Cost}|{MinMargin}|{Gst}")
        {
            // The cost is not on the form here, so the margin check is asked of the server for one
            // unit at the discounted rate.
            var problem = await app.Queries.BelowMarginAsync(session, id, 1m,
                Rounding.UnitPrice(SaleRateOrMrp * (100 - Num.D(Discount)) / 100));
            if (problem != null)
            {
                _marginWarnedFor = $"{Rate}|{Discount}|{Cost}|{MinMargin}|{Gst}";
                return Fail($"Sale rate{(Num.D(Discount) > 0 ? $" less {Num.S(Num.D(Discount))}%:" : "")} {problem}. Raise the rate, or press Save again to keep it.", nameof(Rate));
            }
        }

        // A row with the same name is usually the same product saved twice; asked once on save.
        if ((Id == null || SameNameRule.Key(Name) != SameNameRule.Key(_loadedName))
            && _sameNameWarnedFor != SameNameRule.Key(Name)
            && await app.Catalog.SameNameItemAsync(Name.Trim(), Id) is { } same)
        {
            _sameNameWarnedFor = SameNameRule.Key(Name);
            return Fail($"{same.Name} (code {same.Sku}) is already saved{(same.Removed ? " (removed: F9 in the item list brings it back)" : "")}. " +
                        "Check it is not the same item, or press Save again to add another with this name.", nameof(Name));
        }

        // The pack size, one line. If it is not the one the item already packs by, the line
        // settles whether it is an addition or a change of pack.
        List<(string unit, decimal factor, decimal? price)> packs = PackUnit.Trim() == ""
            ? [] : [(PackUnit.Trim().ToUpperInvariant(), Num.D(PackFactor), PackPrice.Trim() == "" ? null : Num.D(PackPrice))];
        var packBarcodes = PackBarcodes.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(c => (c, PackUnit.Trim().ToUpperInvariant())).ToList();
        // Typing the unit of a pack that is not shown would send that unit twice, so it is refused
        // with its existing factor.
        var notShown = _notShown.packs.FirstOrDefault(
            u => string.Equals(u.unit, PackUnit.Trim(), StringComparison.OrdinalIgnoreCase));
        if (notShown.unit != null)
            return Fail(ItemPacks.AlreadyAPack(notShown.unit, notShown.factor), nameof(PackUnit));
        packs.AddRange(_notShown.packs);
        packBarcodes.AddRange(_notShown.barcodes);

        bool isNew = Id == null;

        try
        {
            // The note is read before saving, while the stored MRP is still the old one. A failed
            // read only loses the note.
            var mrpNote = await MrpNoteAsync(app.Catalog, Id, Num.D(Mrp));
            var productId = await app.Catalog.SaveProductAsync(session, new ProductEdit
            {
                Id = Id, Name = Name.Trim(), Sku = Sku, Category = Category, Brand = Brand,
                Rack = Rack, BaseUnit = Unit,
                IsLoose = IsLoose || Unit is "KG" or "G" or "L" or "ML",  // a weighed unit is loose whatever the box says
                SalePrice = Num.D(Rate), DiscountPercent = Num.D(Discount), Mrp = Num.D(Mrp),
                PurchaseCost = Num.D(Cost), TaxRate = Num.D(Gst), Hsn = Hsn,
                ReorderLevel = Num.D(Reorder), TrackBatches = TrackBatches, Active = Active,
                ExpectedVersion = _version,
                Approval = NeedsApproval && ApproverUser.Trim() != "" ? new Approval(ApproverUser.Trim(), ApproverPin) : null,
                Barcodes = barcodes, Units = packs, PackBarcodes = packBarcodes,
                Discontinued = Status == "Discontinue",
                Hidden = Hide,
                FastCode = FastCode.Trim(),
                GstSupply = ItemRules.Supply(Supply),
                RateA = Num.D(RateA), RateB = Num.D(RateB), RateC = Num.D(RateC),
                BuyInPack = BuyInPack, DefaultSaleQty = Num.D(DefaultSaleQty),
                NegativeStock = negative,
                MaxQty = Num.D(MaxQty), ReorderQty = Num.D(ReorderQty), ReorderDays = (int)Num.D(ReorderDays),
                MaxDiscountPercent = Num.D(MaxDiscount),
                MinMarginPercent = ShowsCost ? Num.D(MinMargin) : null,
                PurchaseDiscountPercent = Num.D(PurchaseDiscount)
            });
            // From here the item exists. Id is set, so a later Save updates it, and the autosave
            // stops applying.
            _loadedName = Name; _loadedHsn = Hsn;
            Id = productId;
            // Marked pending at once, so a failure below still leaves the opening stock for the next Save.
            if (isNew && Num.D(StockNow) > 0) _stockPendingFor = productId;
            MrpChangeNote = mrpNote ?? "";
            var product = await app.Catalog.GetProductAsync(productId);
            // The new version is taken so the next save passes its ExpectedVersion check instead
            // of clashing with this one.
            _version = product?.Version;
            // The saved product's own list is the truth: a barcode that belongs to another pack,
            // or no pack at all, is reported rather than silently left out.
            var packError = product is null ? null
                : PackBarcode.NotSaved(Name.Trim(), packBarcodes, product.Barcodes);
            // A scheme line needs the item to exist first — it is the item that gives the free quantity.
            if (Num.D(SchemeBuy) > 0 && Num.D(SchemeFree) > 0)
            {
                var clock = app.Clock;
                // The scheme runs for one year from today in the shop's time zone.
                var today = FinancialYear.Today(clock, await app.TimeZoneAsync());
                await app.Catalog.SaveSchemeAsync(session, productId, Num.D(SchemeBuy), Num.D(SchemeFree),
                                                  today, today.AddYears(1));
            }

            // One TextBox, comma-separated, with the generated barcode now among them.
            Barcodes = string.Join(", ", barcodes);
            NewBarcode = "";

            // The item is saved, so Esc must keep it even if the stock posting below fails.
            // A failed first stock post keeps _stockKey and the same Save button pending.
            if (isNew && Num.D(StockNow) > 0)
            {
                // Set before posting: if the post fails, the next Save goes straight to the retry
                // path.
                _stockPendingFor = productId;
                if (!await PostStockAsync(productId)) return null;
            }

            // Anything that filters by on-hand must see it, not the list loaded minutes ago.
            await app.Index.LoadAsync();
            // The saved item needs no autosaved copy.
            if (isNew) await DiscardDraftAsync();
            // The item is saved; a pack barcode that did not go in is still reported.
            if (packError != null)
                return Fail(packError, nameof(PackBarcodes));
            return productId;
        }
        catch (PrilarexException ex) { Error = ex.Message; ErrorField = BoxFor(ex.Field); return null; }
        catch (System.IO.IOException ex)
        { Error = "Not saved: " + SaveMessages.Unconfirmed(ex); return null; }
    }
}
