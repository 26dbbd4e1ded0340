using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>One line of a bill being entered or edited.</summary>
public sealed partial class PurchaseLine : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _qty;
    [ObservableProperty]
    private decimal _free;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _rate;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _disc;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _disc2;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _gst;
    [ObservableProperty]
    private decimal _mrp;
    [ObservableProperty]
    private decimal _saleRate;
    [ObservableProperty]
    private decimal _rateA;
    [ObservableProperty]
    private decimal _rateB;
    [ObservableProperty]
    private decimal _rateC;
    private readonly (decimal A, decimal B, decimal C) _itemLevels;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private TaxFigures? _tax;

    public bool MfgShown { get; set; }

    public required Guid ProductId { get; init; }
    public required string Name { get; init; }
    public required string BaseUnit { get; init; }
    public bool TrackBatches { get; init; }
    public decimal OriginalSaleRate { get; init; }

    /// <summary>The product's own level rates; setting them also fills the three level cells.</summary>
    public (decimal A, decimal B, decimal C) ItemLevels
    {
        get => _itemLevels;
        // The level cells start equal to the product's rates, so LevelRatesChanged reads false
        // until one is edited.
        init
        {
            _itemLevels = value;
            RateA = value.A;
            RateB = value.B;
            RateC = value.C;
        }
    }

    public bool HasLevelRates => ItemLevels.A != 0m || ItemLevels.B != 0m || ItemLevels.C != 0m;

    public bool LevelRatesChanged => RateA != ItemLevels.A || RateB != ItemLevels.B || RateC != ItemLevels.C;

    public decimal LastCost { get; init; }

    public bool Lowered(PurchaseField f) => _lowered.Contains(f);
    public IReadOnlyList<string> KeptAboveMrp => _kept;
    public void AnswerAboveMrp(PurchaseField f, string label, decimal mrp, bool lower)
    {
        // Keeping a price above MRP only records its label once; nothing is changed on the line.
        if (!lower) { if (!_kept.Contains(label)) _kept.Add(label); return; }
        switch (f)
        {
            case PurchaseField.SaleRate: SaleRate = mrp; break;
            case PurchaseField.RateA: RateA = mrp; break;
            case PurchaseField.RateB: RateB = mrp; break;
            case PurchaseField.RateC: RateC = mrp; break;
            // Other fields are not price levels, so they are neither lowered nor recorded.
            default: return;
        }
        _lowered.Add(f);
    }

    /// <summary>The taxable cost of one <b>unit</b>, <i>after</i> the item discounts and <i>before</i> GST;
    /// 0 while the line cannot be worked.</summary>
    public decimal CostBeforeGst
    {
        get
        {
            var w = Worked();
            // Free goods count in the divisor, so they lower the unit cost: taxable 900 over 9
            // paid plus 1 free at factor 1 gives 90.
            var boxes = (Qty + Free) * Factor;
            if (w is null || boxes <= 0m) return 0m;
            return w.Taxable / boxes;
        }
    }

    public bool RateIncludesGst { get; init; }
    public bool TaxShown { get; set; }
    public decimal CessRate { get; init; }

    /// <summary>
    /// Falls back to 1 when Unit matches no pack or the matching pack has a zero or negative Each,
    /// so cost per unit never divides by zero here.
    /// </summary>
    public decimal Factor => Packs.FirstOrDefault(p => p.Name == Unit).Each is > 0m ? Packs.First(p => p.Name == Unit).Each : 1m;

    public decimal Net
    {
        get
        {
            var w = Worked();
            return w is null ? 0 : w.Gross - w.ItemDiscount;
        }
    }

    public decimal Amount
    {
        // With GST-inclusive rates Net already holds the tax; otherwise shown tax figures are
        // added, else the worked line total is used.
        get => RateIncludesGst ? Net : Tax is { } t ? Net + t.Total : (Worked()?.LineTotal ?? 0m);
    }

    /// <summary>The worked amounts of this line, or <c>null</c> when it has no quantity or the billing refused it.</summary>
    private BillLineResult? Worked()
    {
        if (Qty <= 0m) return null;

        // A billing refusal counts as "cannot be worked", so Net, Amount and CostBeforeGst all
        // read 0 instead of throwing. The line does not know the supplier's state; its net, cost
        // and total are the same whichever way the tax splits, so it is worked as a local supply.
        try { return PurchaseService.Work([PurchaseService.LineInput(Qty, Rate, Disc, Gst, CessRate, Disc2)], RateIncludesGst ? PriceMode.TaxInclusive : PriceMode.TaxExclusive, SupplyType.IntraState).Lines[0]; }
        catch (Prilarex.Core.BillingException) { return null; }
    }

    /// <summary>
    /// A new MRP invalidates earlier answers about prices kept above it, so they are asked again.
    /// </summary>
    partial void OnMrpChanged(decimal value) => _kept.Clear();

    [ObservableProperty]
    private string _mfg = "";

    public IReadOnlyList<(string Name, decimal Each, decimal? Rate)> Packs { get; init; } = [];

    [ObservableProperty]
    private string _unit = "";
    [ObservableProperty]
    private string _batch = "";
    [ObservableProperty]
    private string _expiry = "";

    private readonly HashSet<PurchaseField> _lowered = [];
    private readonly List<string> _kept = [];

    public string SupplierItemCode { get; init; } = "";
}
