using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>A person or firm used on a bill: a customer or a supplier, one screen for both.</summary>
public sealed partial class PartyEditViewModel : ObservableObject
{
    private readonly AppServices _app;
    private readonly Session _session;
    private readonly string _openingKey;

    public PartyEditViewModel(AppServices app, Session session, PartyKind kind)
    {
        _app = app;
        _session = session;
        Kind = kind;
        // The default side follows the usual case: a supplier is owed money (Cr), and a customer
        // owes money (Dr).
        _openingDrCr = kind == PartyKind.Supplier ? "Cr" : "Dr";
        // The key is made once for each screen, so a second save press sends the same key to
        // PostOpeningBalanceAsync.
        _openingKey = Guid.NewGuid().ToString("N");
    }

    public Guid? Id { get; private set; }
    public PartyKind Kind { get; }

    /// <summary>The GST registration categories, in the order the screen offers them.</summary>
    public static IReadOnlyList<string> RegTypes { get; } =
        new[] { "Other", "Registered", "Composition", "Unregistered", "Consumer" };

    /// <summary>Set after a successful save, so the form can close and hand back the party to pick.</summary>
    public Guid? SavedId { get; private set; }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _gstin = "";
    [ObservableProperty] private string _creditLimit = "";
    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _errorField = "";

    public const string RateLevelLabel = "Rate level (blank = sale rate, A, B, C)";
    /// <summary>Blank means the ordinary sale rate; otherwise "A", "B" or "C".</summary>
    [ObservableProperty] private string _rateLevel = "";

    /// <summary>A second phone number, optional.</summary>
    [ObservableProperty] private string _phone2 = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _area = "";
    [ObservableProperty] private string _route = "";

    /// <summary>GST registration, one of RegTypes; text that is none of them saves as Other.</summary>
    [ObservableProperty] private string _regType = "Other";

    /// <summary>A two-digit GST state code; StateName follows it.</summary>
    [ObservableProperty] private string _stateCode = "";
    [ObservableProperty] private string _stateName = "";

    [ObservableProperty] private string _creditDays = "";

    /// <summary>The amount a new party owes, or is owed, on the day the books start;
    /// OpeningDrCr says which way round it is.</summary>
    [ObservableProperty] private string _openingBalance = "";

    [ObservableProperty] private string _openingDrCr;

    /// <summary>With no id, prefills a new party: typed text becomes the Phone when it is all
    /// digits, otherwise the Name; address and stateCode prefill those fields. With an id,
    /// loads that party for editing.</summary>
    public async Task LoadAsync(Guid? id, string? prefill = null, string address = "", string stateCode = "")
    {
        if (id is null)
        {
            if (prefill is not null)
            {
                var text = prefill.Trim();
                // Text that is all digits counts as a phone number. Blank or whitespace text falls
                // to Name, and Name gets it untrimmed.
                if (text != "" && text.All(char.IsDigit)) Phone = text;
                else Name = prefill;
            }
            if (address != "") Address = address;
            if (stateCode != "") StateCode = stateCode;
            return;
        }
        var p = await _app.Queries.PartyAsync(id.Value);
        if (p is null) return;
        Id = p.Id;
        Name = p.Name;
        Phone = p.Phone;
        Address = p.Address;
        Gstin = p.Gstin;
        CreditLimit = Num.S(p.CreditLimit);
        Active = p.Active;
        // Sale is shown as blank, which matches the blank-means-sale rule in SaveAsync.
        RateLevel = p.RateLevel != PriceLevel.None ? p.RateLevel.ToString() : "";
        Phone2 = p.Phone2;
        Email = p.Email;
        Area = p.Area;
        Route = p.Route;
        RegType = p.RegType.ToString();
        StateCode = p.StateCode;
        // A value of 0 is shown as blank, and blank saves as 0 again.
        CreditDays = p.CreditDays == 0 ? "" : p.CreditDays.ToString(CultureInfo.InvariantCulture);
        // Id changes only through this load or a save, so the screen is told here that the opening
        // field is now locked.
        OnPropertyChanged(nameof(OpeningAllowed));
    }

    private Guid? Fail(string message, string field)
    {
        Error = message;
        ErrorField = field;
        return null;
    }

    /// <summary>The screen's keys: PgDn or Ctrl+W saves.</summary>
    public static readonly IReadOnlyList<KeyHint> KeyTable = new[]
    {
        new KeyHint("PgDn", "Save"), new KeyHint("Ctrl+W", "Save"), new KeyHint("Enter", "Next"), new KeyHint("Esc", "Cancel"),
    };

    public static string HelpLine => string.Join("  ", KeyTable.Select(h => h.Keys + "-" + h.Action));

    /// <summary>Ctrl+W, or PgDn with no modifiers and Num Lock on.</summary>
    public static bool IsSaveKey(KeyInput k) => (k.Key == K.Char && k.Ctrl && !k.Alt && char.ToUpperInvariant(k.Ch) == 'W'
        || k.Key == K.PageDown && k.Mods == Mods.None && !k.NumLockOff);

    /// <summary>Save when the key is a save shortcut.</summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        if (!IsSaveKey(k)) return false;
        await SaveAsync();
        return true;
    }

    private string? _sameNameAsked;

    public bool OpeningAllowed => !Id.HasValue;
    /// <summary>Saves the party. A new party's opening balance is posted after it, and only
    /// the owner may give one.</summary>
    public async Task<Guid?> SaveAsync()
    {
        Error = "";
        ErrorField = "";
        var rateLevel = RateLevel.Trim().ToUpperInvariant() switch
        {
            "" => PriceLevel.None,
            "A" => PriceLevel.A,
            "B" => PriceLevel.B,
            "C" => PriceLevel.C,
            _ => (PriceLevel?)null,
        };
        if (rateLevel is null) return Fail("Rate level: leave it blank for the sale rate, or A, B or C.", nameof(RateLevel));
        // The match ignores case. Unknown text saves as Other, as RegType describes.
        if (!Enum.TryParse<GstRegistration>(RegType, true, out var regType)) regType = GstRegistration.Other;
        int creditDays = 0;
        // NumberStyles.None rejects a sign, spaces and separators. Input like "-5" or "1,000"
        // fails, but the upper limit given in the message is not checked here.
        if (CreditDays.Trim() != "" && !int.TryParse(CreditDays.Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out creditDays))
            return Fail("Credit days: type a number of days from 0 (no limit) to 999.", nameof(CreditDays));

        decimal limit = 0;
        if (CreditLimit.Trim() != "" && !Num.TryD(CreditLimit, out limit))
            return Fail("Credit limit: type an amount in rupees, or 0 for no limit.", nameof(CreditLimit));

        decimal opening = 0;
        // An existing party never reads OpeningBalance. Zero passes the owner check, so anyone may
        // leave it as 0.
        if (OpeningAllowed && OpeningBalance.Trim() != "")
        {
            if (!Num.TryD(OpeningBalance, out opening) || opening < 0)
                return Fail("Opening balance: type the amount in rupees, and choose Dr or Cr for who owes whom.", nameof(OpeningBalance));
            // Only a nonzero amount needs the owner role.
            if (opening != 0 && !_session.IsAtLeast(UserRole.Owner))
                return Fail("Only the owner gives an opening balance. Leave it empty and save; the owner adds it in "
                    + "Masters › Opening stock and balances.", nameof(OpeningBalance));
        }

        var name = Name.Trim();
        var edit = new Prilarex.Data.Services.PartyEdit(Id, Kind, Name, Phone, Address, Gstin, StateCode, limit, Active,
            rateLevel.Value)
        {
            RegType = regType, Area = Area, Route = Route, Phone2 = Phone2, Email = Email, CreditDays = creditDays,
            SameNameOk = _sameNameAsked is not null && SameNameRule.Key(_sameNameAsked) == SameNameRule.Key(name),
        };
        Guid id;
        try { id = await _app.Catalog.SavePartyAsync(_session, edit); }
        catch (PrilarexException ex) when (ex.Field == "DuplicateName")
        {
            // The name kept here is the trimmed one, and it is compared with the trimmed name on
            // the next press.
            _sameNameAsked = name;   // the next save press lets this name through
            return Fail(ex.Message + " Press PgDn or Ctrl+W again to save this one as well, or change the name.", nameof(Name));
        }
        catch (PrilarexException ex) { return Fail(ex.Message, ex.Field ?? ""); }
        // Taken before Id is set. After a first save Id is no longer null, so a later press on the
        // same screen cannot post the opening balance again.
        bool createdHere = Id is null;
        Id = id;
        if (createdHere && opening != 0)
        {
            bool isDr = OpeningDrCr.Trim().Equals("Dr", StringComparison.OrdinalIgnoreCase);
            // Dr means the party owes the shop. A customer's Dr or a supplier's Cr gives a
            // positive amount; the other two cases give a negative one. For example, a supplier
            // with 500 Cr posts +500, and a customer with 500 Cr posts -500.
            decimal signed = Kind == PartyKind.Customer == isDr ? opening : -opening;
            try { await _app.Accounts.PostOpeningBalanceAsync(_session, _openingKey, id, signed); }
            catch (PrilarexException ex)
            {
                // Id is already set, so OpeningAllowed is now false. The field locks even though
                // nothing was posted, and the owner has to add the balance elsewhere.
                OnPropertyChanged(nameof(OpeningAllowed));
                return Fail(name + " is saved, but the opening balance is not: " + ex.Message +
                    " The owner can add it in Masters › Opening stock and balances.", nameof(OpeningBalance));
            }
        }
        OnPropertyChanged(nameof(OpeningAllowed));
        SavedId = id;
        return id;
    }

    /// <summary>GSTIN carries its own state as its first two digits, so typing one is typing
    /// the state code too; a GSTIN also marks an Other party as Registered.</summary>
    partial void OnGstinChanged(string value)
    {
        var g = value.Trim();
        // The code is copied only when the first two characters are a valid state. That change
        // then sets StateName through OnStateCodeChanged.
        if (g.Length >= 2 && GstStates.Valid(g[..2])) StateCode = g[..2];
        // This only moves Other to Registered. A category chosen on purpose, such as Composition,
        // is left alone.
        if (g.Length > 0 && RegType == "Other") RegType = "Registered";
    }
    partial void OnStateCodeChanged(string value) => StateName = GstStates.Name(value.Trim());
}
