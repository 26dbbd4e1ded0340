using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Opening stock and balances at the cut-over, one at a time: an item's stock (at its MRP, or
/// at another MRP as a lot of its own), a customer's or supplier's balance, and the cash in the
/// drawer. Each post takes its own key, so pressing the save key twice posts once.
/// </summary>
public sealed partial class OpeningViewModel(AppServices app, Session session) : ObservableObject
{
    /// <summary>The cash account the drawer's opening goes to.</summary>
    private const string CashAccount = "1000";

    /// <summary>The item whose stock is entered; null while the typed text names none.</summary>
    [ObservableProperty] private IndexedProduct? _product;
    [ObservableProperty] private string _qty = "";
    [ObservableProperty] private string _cost = "";
    [ObservableProperty] private string _mrp = "";
    /// <summary>The sale rate of a lot at another MRP; blank keeps the item's.</summary>
    [ObservableProperty] private string _saleRate = "";
    [ObservableProperty] private string _mfg = "";

    /// <summary>The customer or supplier whose balance is entered.</summary>
    [ObservableProperty] private Party? _party;
    [ObservableProperty] private string _balance = "";
    [ObservableProperty] private string _cash = "";
    [ObservableProperty] private string _status = "";

    /// <summary>The field the last refused post wants filled (Product, Mrp, SaleRate, Mfg,
    /// Party), so the screen can put the cursor there; blank when none.</summary>
    [ObservableProperty] private string _missing = "";

    /// <summary>One key per section, renewed after each post.</summary>
    private string _stockKey = Guid.NewGuid().ToString("N"), _partyKey = Guid.NewGuid().ToString("N"),
        _cashKey = Guid.NewGuid().ToString("N");

    /// <summary>Posts the item's opening stock.</summary>
    public async Task StockAsync()
    {
        Missing = "";
        if (Product is not { } item) { Refuse("Product", "Choose the item from the list first."); return; }
        if (!Num.TryD(Qty, out var qty) || qty <= 0) { Refuse("", "Type the quantity in the item's base unit, more than 0."); return; }
        // A blank cost is 0: the service then takes the item's average or last purchase cost.
        var cost = Cost.Trim() == "" ? 0m : Num.TryD(Cost, out var c) && c >= 0 ? c : -1m;
        if (cost < 0) { Refuse("", "Type the cost per unit in figures, or leave it blank."); return; }
        decimal? mrp = null;
        if (Mrp.Trim() != "")
        {
            if (!Num.TryD(Mrp, out var m) || m <= 0) { Refuse("Mrp", "Type the MRP in figures, or leave it blank for the item's MRP."); return; }
            mrp = m;
        }
        // A sale rate belongs to a lot at another MRP only; at the item's own MRP the item's rate stands.
        decimal? rate = null;
        if (SaleRate.Trim() != "")
        {
            if (mrp is null || mrp == item.Mrp) { Refuse("SaleRate", "A sale rate is typed only for stock at another MRP: clear it, or type that MRP."); return; }
            if (!Num.TryD(SaleRate, out var r) || r <= 0) { Refuse("SaleRate", "Type the sale rate in figures."); return; }
            rate = r;
        }
        DateOnly? made = null;
        if (Mfg.Trim() != "")
        {
            if (!ImportService.TryDate(Mfg.Trim(), out var d)) { Refuse("Mfg", "Type the Mfg date as dd-mm-yyyy, or leave it blank."); return; }
            made = d;
        }
        if (await PostedAsync(() => app.Inventory.PostOpeningStockAsync(session, _stockKey,
                [new OpeningStockLine(item.Id, qty, cost, Mrp: mrp, MfgDate: made, SalePrice: rate)])) is { } done)
        {
            _stockKey = Guid.NewGuid().ToString("N");
            Status = $"Opening stock of {item.Name} saved ({done.DocNo}).";
            Qty = Cost = Mrp = SaleRate = Mfg = "";
        }
    }

    /// <summary>Posts the chosen party's opening balance: what a customer owes, or what the
    /// shop owes a supplier.</summary>
    public async Task PartyAsync()
    {
        Missing = "";
        if (Party is not { } party) { Refuse("Party", "Choose the customer or supplier from the list first."); return; }
        if (!Num.TryD(Balance, out var amount) || amount == 0) { Refuse("", "Type the balance in figures."); return; }
        if (await PostedAsync(() => app.Accounts.PostOpeningBalanceAsync(session, _partyKey, party.Id, amount)) is { } done)
        {
            _partyKey = Guid.NewGuid().ToString("N");
            Status = $"Opening balance of {party.Name} saved ({done.DocNo}).";
            Balance = "";
        }
    }

    /// <summary>Posts the cash in the drawer at the cut-over.</summary>
    public async Task CashAsync()
    {
        Missing = "";
        if (!Num.TryD(Cash, out var amount) || amount <= 0) { Refuse("", "Type the cash in the drawer in figures, more than 0."); return; }
        if (await PostedAsync(() => app.Accounts.PostOpeningAccountAsync(session, _cashKey, CashAccount, amount)) is { } done)
        {
            _cashKey = Guid.NewGuid().ToString("N");
            Status = $"Opening cash saved ({done.DocNo}).";
            Cash = "";
        }
    }

    private void Refuse(string field, string why)
    {
        Missing = field;
        Status = why;
    }

    /// <summary>Runs a post; a refusal goes on the status line and gives null.</summary>
    private async Task<PostResult?> PostedAsync(Func<Task<PostResult>> post)
    {
        try { return await post(); }
        catch (Exception ex) when (ex is PrilarexException or IOException)
        {
            Status = ex.Message;
            return null;
        }
    }
}
