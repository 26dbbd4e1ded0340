using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Owner corrections and stock counts.</summary>
public sealed partial class StockAdjustViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;

    [ObservableProperty] private IndexedProduct? _product;
    [ObservableProperty] private string _change;
    [ObservableProperty] private string _counted;
    [ObservableProperty] private AdjustmentReason _reason;
    [ObservableProperty] private string _narration;
    [ObservableProperty] private string _status;
    public AdjustmentReason[] Reasons { get; }

    /// <summary>True below an owner: a correction posts only when an owner's or
    /// manager's PIN is entered. A manager's may be for the own account too;
    /// they never see cost.</summary>
    public bool AsksApproval => !session.IsAtLeast(UserRole.Owner);
    [ObservableProperty] private string _approverUser;
    public const string ReviewLine = "Saved for the owner to review. A manager may approve it here (optional).";
    public const string ClearToSave = "Clear the manager boxes to save it for the owner to review.";
    public string ApproverPin { get; set; }
    public string Missing { get; private set; }

    public StockAdjustViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _change = ""; _counted = ""; _narration = ""; _status = "";
        Reasons = Enum.GetValues<AdjustmentReason>();
        _approverUser = "";
        ApproverPin = "";
        Missing = "";
        Lots = [];
        _lotIndex = -1;
    }

    public async Task<bool> SaveAsync()
    {
        Missing = "";
        if (Product is null)
        {
            Status = "Choose the item.";
            return false;
        }

        // Only a *filled-in* manager's account asks for a PIN; left blank the save waits
        // for the owner to review.
        var approval = AsksApproval && ApproverUser.Trim() != ""
            ? new Approval(ApproverUser.Trim(), ApproverPin)
            : null;
        try
        {
            // A blank box means "not given", not zero; a typed 0 is a real change or count.
            var change = Change.Trim() == "" ? (decimal?)null : Num.D(Change);
            var counted = Counted.Trim() == "" ? (decimal?)null : Num.D(Counted);
            if (change is null && counted is null)
            {
                Status = "Enter + / − quantity, or the counted quantity.";
                Missing = "Change";
                return false;
            }

            // Where lots are kept the line must name one; an item without kept lots has an empty
            // list and posts with no lot id.
            if (Lots.Count > 0 && Lot is null)
            {
                Status = ChooseLot;
                Missing = "Lot";
                return false;
            }

            // A counted quantity wins: the reason becomes Count and the plus/minus change is
            // dropped from the line, so both boxes filled posts only the count.
            var result = await app.Inventory.PostAdjustmentAsync(session, new AdjustmentRequest(
                Guid.NewGuid().ToString("N"),
                counted is null ? Reason : AdjustmentReason.Count,
                [new AdjustmentLine(Product.Id, counted is null ? change : null, counted,
                    BatchId: Lot?.Id)],
                Narration, approval));
            // The index is reloaded after posting so searches and on-hand figures reflect the new
            // stock.
            await app.Index.LoadAsync();
            Status = AsksApproval && approval is null
                ? "Saved " + result.DocNo + ", for the owner to review."
                : "Saved " + result.DocNo + ".";
            return true;
        }
        catch (PrilarexException exception) when (approval is not null && exception.Field == "Approval")
        {
            Status = exception.Message + " Clear the manager boxes to save it for the owner to review.";
            Missing = "Approval";
            return false;
        }
        catch (PrilarexException exception)
        {
            Status = exception.Message;
            return false;
        }
    }

    /// <summary>A quantity lot is stock at one MRP, chosen per line.</summary>
    public ObservableCollection<LotLine> Lots { get; }
    [ObservableProperty] private int _lotIndex;
    /// <summary>
    /// Any index outside the list, including the starting -1, reads as no lot chosen.
    /// </summary>
    public LotLine? Lot => LotIndex >= 0 && LotIndex < Lots.Count ? Lots[LotIndex] : null;
    public const string ChooseLot = "Choose the MRP lot: ↑ ↓ or a click on its row.";

    /// <summary>
    /// Lot and LotWords are computed from LotIndex, so their change is raised by hand here.
    /// </summary>
    partial void OnLotIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Lot));
        OnPropertyChanged(nameof(LotWords));
    }

    /// <summary>The item's going MRP lots ahead of a posting; the adjustment line is
    /// then carried against the one the counter chose.</summary>
    public async Task LoadLotsAsync(CatalogService catalog, Guid? chosen = null)
    {
        // Clearing first and resetting to -1 keeps a lot from the previous item from being posted
        // against this one.
        Lots.Clear();
        LotIndex = -1;
        var item = Product;
        if (item is null || !MrpLots.Kept(item.TrackBatches, item.IsLoose)) return;
        var rows = await StockLotsViewModel.LotsOrNoneAsync(catalog, item.Id);
        foreach (var lot in rows) Lots.Add(new LotLine(lot));
        // A lot asked for by id is re-selected when still listed; otherwise the default pick
        // applies, and an empty list leaves the index at -1.
        var index = chosen is { } c ? rows.ToList().FindIndex(l => l.Id == c) : -1;
        LotIndex = index >= 0 ? index : DefaultLot(rows);
    }

    /// <summary>The lot the counter is most likely counting (they know
    /// their own stock by MRP label): the one still in hand, else the bill-time one,
    /// else the last.</summary>
    private static int DefaultLot(IReadOnlyList<LotRow> lots)
    {
        var list = lots.ToList();
        var index = list.FindIndex(l => l.OnHand > 0);
        if (index < 0) index = list.FindIndex(l => l.AtItemMrp);
        // With lots at 0, 5 and 3 on hand the first with stock, index 1, is picked. An empty list
        // returns -1, no lot.
        return index >= 0 ? index : list.Count - 1;
    }

    public void MoveLot(int by)
    {
        // Arrow moves stop at the first and last rows; from -1 a move up of -1 still lands on row
        // 0.
        if (Lots.Count > 0)
            LotIndex = Math.Clamp(LotIndex + by, 0, Lots.Count - 1);
    }

    public string LotWords
    {
        get
        {
            var lot = Lot;
            return lot is null ? "" : " (MRP " + MrpLots.Money(lot.Mrp) + ")";
        }
    }
}
