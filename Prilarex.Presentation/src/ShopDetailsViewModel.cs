/*
 * Backs the screen that edits the shop's details and licences. LoadAsync fills the fields from the
 * stored shop and licences and may put a licence-expiry note on Status. SaveAsync parses the
 * licence dates, saves the shop, then saves the licences, and reports on Status what a regime
 * change means for bills and Modify Bill. A refused save puts the reason on Status and the field
 * on Missing. _saved holds the last stored regime, so both SaveAsync and OnRegimeChanged compare
 * against it; until LoadAsync runs it holds the enum's default value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The shop's details that print on every bill: address, tax regime and licences.</summary>
public sealed partial class ShopDetailsViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;
    public const string Help = "These print on every bill, from the next bill on.";

    /// <summary>The tax regimes a shop can take, which bindings offer as a choice.</summary>
    public IReadOnlyList<TaxRegime> Regimes { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private TaxRegime _regime;
    [ObservableProperty] private string _gstin;
    [ObservableProperty] private string _stateCode;
    [ObservableProperty] private string _status;
    // The last regime saved, so changing it reports what that means for Modify Bill.
    private TaxRegime _saved;

    // The drug and food licences, the shop's email, and the jurisdiction.
    [ObservableProperty] private string _email;
    [ObservableProperty] private string _drugLicenceNo;
    [ObservableProperty] private string _drugLicenceExpiry;
    [ObservableProperty] private string _foodLicenceNo;
    [ObservableProperty] private string _foodLicenceExpiry;
    [ObservableProperty] private string _jurisdiction;

    /// <summary>Which field is wrong when a save is refused.</summary>
    public string Missing { get; private set; }

    /// <summary>
    /// Every string starts empty so bindings never see null before LoadAsync runs.
    /// </summary>
    public ShopDetailsViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _name = ""; _address = ""; _phone = ""; _gstin = ""; _stateCode = ""; _status = "";
        Regimes = [TaxRegime.Regular, TaxRegime.Composition, TaxRegime.Unregistered];
        Missing = "";
        _email = ""; _drugLicenceNo = ""; _drugLicenceExpiry = ""; _foodLicenceNo = ""; _foodLicenceExpiry = "";
        _jurisdiction = "";
    }

    public async Task LoadAsync()
    {
        var store = (await app.Setup.ContextAsync()).Store;
        Name = store.Name;
        Address = store.Address;
        Phone = store.Phone;
        // _saved is set before Regime, so the OnRegimeChanged that this assignment may raise
        // compares the stored regime with itself and clears Status instead of showing a Modify
        // Bill line.
        _saved = store.Regime;
        Regime = store.Regime;
        // Gstin is assigned after Regime, because a stored Unregistered regime makes
        // OnRegimeChanged clear Gstin.
        Gstin = store.Gstin;
        StateCode = store.StateCode;
        await LoadLicencesAsync(app);
    }

    /// <summary>The line that says what changing a shop's regime means for Modify Bill.</summary>
    public static string? ModifyBillLine(TaxRegime from, TaxRegime to)
    {
        // For example, Regular to Unregistered returns the first line, Unregistered to Composition
        // returns the second, and Regular to Composition returns null.
        if (from != TaxRegime.Unregistered && to == TaxRegime.Unregistered)
            return "From now on, Modify Bill changes a bill under its own number.";
        if (from == TaxRegime.Unregistered && to != TaxRegime.Unregistered)
            return "From now on, Modify Bill keeps the old bill and makes a credit note and a new bill (GST rule).";
        return null;
    }

    /// <summary>True when the details were saved; otherwise the reason is on Status and the field on Missing.</summary>
    public async Task<bool> SaveAsync()
    {
        Missing = "";
        try
        {
            // The licence dates are parsed before anything is stored, so a date that cannot be
            // read throws here and leaves the shop record as it was.
            var licences = await TypedLicencesAsync(app);
            var store = await app.Setup.UpdateShopAsync(session, new ShopDetails(Name, Address, Phone, Regime, Gstin, StateCode));
            var expiryNote = await SaveLicencesAsync(app, session, licences);
            // Gstin and StateCode are read back from the returned store, so the screen shows what
            // was stored rather than what was typed.
            Gstin = store.Gstin;
            StateCode = store.StateCode;
            var change = _saved != store.Regime
                ? $"Saved. From the next bill the shop is {store.Regime}: " +
                  (store.Regime == TaxRegime.Regular ? "bills are TAX INVOICEs with GST." : "bills are BILLs OF SUPPLY with no GST.")
                : "Saved. The next bill prints these details.";
            // This reads _saved before the next line moves it to the new regime; swapping the two
            // lines would always give no Modify Bill line.
            Status = change + (ModifyBillLine(_saved, store.Regime) is { } line ? " " + line : "");
            _saved = store.Regime;
            // The expiry note from the licences is appended after the regime message.
            Status += expiryNote;
            return true;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            // ex.Field may be null, so Missing falls back to empty.
            Missing = ex.Field ?? "";
            return false;
        }
    }

    private static async Task<DateOnly> TodayAsync(AppServices a)
    {
        var clock = a.Clock; var offset = await a.TimeZoneAsync();
        return FinancialYear.Today(clock, offset);
    }

    private void Show(ShopLicences l)
    {
        Email = l.Email;
        DrugLicenceNo = l.DrugLicenceNo;
        DrugLicenceExpiry = l.DrugLicenceExpiry is { } d1 ? Dates.Show(d1) : "";
        FoodLicenceNo = l.FoodLicenceNo;
        FoodLicenceExpiry = l.FoodLicenceExpiry is { } d2 ? Dates.Show(d2) : "";
        Jurisdiction = l.Jurisdiction;
    }

    private async Task<ShopLicences> TypedLicencesAsync(AppServices a)
    {
        var today = await TodayAsync(a);
        return ShopLicences.Checked(new ShopLicences(Email, DrugLicenceNo, Expiry(DrugLicenceExpiry, "drug licence", "DrugLicenceExpiry", today),
            FoodLicenceNo, Expiry(FoodLicenceExpiry, "food licence", "FoodLicenceExpiry", today), Jurisdiction));
    }

    private async Task LoadLicencesAsync(AppServices a)
    {
        var licences = await a.Setup.ShopLicencesAsync();
        Show(licences);
        var note = licences.ExpiryNote(await TodayAsync(a));
        // Status is replaced only when there is a non-empty note, and the note is trimmed first.
        if (note is { Length: > 0 }) Status = note.Trim();
    }

    private async Task<string> SaveLicencesAsync(AppServices a, Session s, ShopLicences l)
    {
        var licences = await a.Setup.SaveShopLicencesAsync(s, l);
        Show(licences);
        return licences.ExpiryNote(await TodayAsync(a));
    }

    private static DateOnly? Expiry(string text, string what, string field, DateOnly today)
    {
        // A blank or all-space expiry means no date, so nothing is checked and null is stored.
        if (text.Trim() == "") return null;
        // The field name goes into the exception, so SaveAsync can put it on Missing.
        return Dates.TryParse(text, today, out var d)
            ? d
            : throw new PrilarexException("The " + what + "'s expiry date is not understood. Type it as dd-mm-yyyy, for example 31-03-2027, or leave it blank.", field);
    }

    // Changing the regime says what it means for Modify Bill, so the shopkeeper knows before saving.
    partial void OnRegimeChanged(TaxRegime value)
    {
        // An Unregistered shop has no GSTIN, so the field is cleared as soon as that regime is
        // picked.
        if (value == TaxRegime.Unregistered) Gstin = "";
        // This compares with the saved regime, not the previous pick. With Regular saved, picking
        // Unregistered shows the first Modify Bill line, and then picking Composition clears
        // Status.
        Status = ModifyBillLine(_saved, value) ?? "";
    }
}
