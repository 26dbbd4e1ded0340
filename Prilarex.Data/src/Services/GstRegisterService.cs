/*
 * Checks bills' GST against the party's GSTIN and state, keeps the GSTR Settings and sent-to-CA
 * marks as JSON setting rows, saves edited party GST fields in bulk, and prepares CMP-08 and
 * GSTR-4 figures for composition shops. Settings are read through ReadAsync, where a missing row
 * or unreadable JSON falls back to a default. Both saves run every check before touching any row,
 * write through a PostingScope with audit rows, and end with one CommitAsync. GSTR-4 runs the
 * CMP-08 core once per quarter, reusing one composition rate and one taxable-items map.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

// How the shop files its GST, and the checks, registers and return figures built on it.
public partial class GstRegisterService : ServiceBase
{
    // The shop's GSTR Settings, kept as JSON under one settings key.
    public const string SettingsKey = "gst.returns";

    // The marks of bills sent to the CA.
    public const string SentKey = "gst.sent-to-ca";

    public GstRegisterService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    /// <summary>
    /// Returns the problem with a bill's tax split for the given party, or null. who is the party's
    /// word ("customer" or another), and fix is the remedy put into the message.
    /// </summary>
    private static string Supply(string gstin, string shopState, Document d, Party? party, string who, string fix)
    {
        var inter = GstCommon.IsInterState(shopState, d);
        // With no GSTIN, only inter-state customer bills are judged: an unknown place of supply is
        // reported first, then any IGST on the bill.
        if (gstin == "")
        {
            if (who != "customer" || !inter) return null;
            if (!GstCommon.IsKnown(GstCommon.PlaceOfSupply(shopState, d, party)))
                return GstCommon.UnknownStateProblem(shopState, d, party);
            return d.Igst != 0 ? "IGST on a bill with no customer GSTIN: check the place of supply with your CA." : null;
        }
        // An invalid GSTIN or an unknown shop state is not judged here.
        if (!Gst.Valid(gstin) || shopState == "") return null;
        // The buyer's state comes from the GSTIN. For example, shop state 27 and a GSTIN of state
        // 29 on an intra-state bill with CGST make the first message.
        var buyer = GstStates.OfGstin(gstin);
        if (buyer != shopState && !inter && (d.Cgst != 0 || d.Sgst != 0))
            return $"The {who}'s GSTIN is of {GstCommon.StateLabel(buyer)}, another state, but the bill has CGST + SGST. Between states it is IGST: check the party's state, then {fix}.";
        // The reverse case: the GSTIN is of the shop's own state, yet the bill is inter-state and
        // carries IGST.
        if (buyer == shopState && inter && d.Igst != 0)
            return $"The {who}'s GSTIN is of {GstCommon.StateLabel(buyer)}, the shop's own state, but the bill has IGST. Within the state it is CGST + SGST: check the party's state, then {fix}.";
        return null;
    }

    private static GstCheckRow Doc(string check, Document d, string problem) =>
        new(check, d.BusinessDate, d.DocNo, d.PartyName, problem, d.Id, null, null);

    /// <summary>
    /// Invariant culture keeps the form dd-MM-yyyy whatever the machine's locale.
    /// </summary>
    internal static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing zeros: 0.50 gives "0.5%" and 1.00 gives "1%".
    /// </summary>
    internal static string Pct(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// An empty string is returned as it is, so s[0] is never read on it.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Reads and writes one setting, kept as JSON under its key. JSON that cannot be
    // read counts as no setting.
    private static async Task<T?> ReadAsync<T>(PrilarexDb db, string key) where T : class
    {
        // Only the Value column is read, untracked; no row gives null.
        var json = await db.Settings.AsNoTracking().Where(x => x.Key == key).Select(x => x.Value).FirstOrDefaultAsync();
        if (json is null) return null;
        // Only JsonException is caught; a deserialized null also gives null.
        try { return JsonSerializer.Deserialize<T>(json, Json.Options); }
        catch (JsonException) { return null; }
    }

    private static async Task WriteAsync<T>(PrilarexDb db, string key, T value)
    {
        var json = JsonSerializer.Serialize(value, Json.Options);
        // FindAsync returns a tracked row, so setting Value updates it; nothing is saved until the
        // caller commits.
        if (await db.Settings.FindAsync(key) is { } row) row.Value = json;
        else db.Settings.Add(new Setting { Key = key, Value = json });
    }

    /// <summary>
    /// Missing or unreadable settings give a default GstrSettings, so callers never get null.
    /// </summary>
    private static async Task<GstrSettings> SettingsAsync(PrilarexDb db) =>
        await ReadAsync<GstrSettings>(db, SettingsKey) ?? new GstrSettings();

    private static async Task<List<GstSentMark>> MarksAsync(PrilarexDb db) =>
        await ReadAsync<List<GstSentMark>>(db, SentKey) ?? [];

    /// <summary>
    /// A blank or all-space user name reads as "the owner".
    /// </summary>
    private static string Who(Session s) => s.UserName.Trim() == "" ? "the owner" : s.UserName.Trim();

    private static string None(string v) => v.Trim() == "" ? "(none)" : v.Trim();

    // How the shop files, in words for the GSTR Settings page.
    private static string FilingWords(TaxRegime regime, GstrSettings g) => regime switch
    {
        TaxRegime.Unregistered => "The shop is not registered under GST (Masters › Shop details & GST): it files no GST returns.",
        TaxRegime.Composition => $"Composition scheme: CMP-08 every quarter and GSTR-4 every year, at {Pct(g.CompositionRate)} of the taxable turnover " +
            $"({Pct(g.CompositionRate / 2)} CGST + {Pct(g.CompositionRate / 2)} SGST). The registration is changed in Masters › Shop details & GST.",
        _ => (g.Filing == GstFiling.Quarterly
                ? "Regular, quarterly (QRMP): GSTR-1 and GSTR-3B every quarter; the tax is paid every month (PMT-06)."
                : "Regular: GSTR-1 and GSTR-3B every month.") +
            " The registration is changed in Masters › Shop details & GST.",
    } + " Melrotro Prilarex prepares the returns; your CA checks and files them.";

    // What the GSTR Settings page shows: the settings, and how the shop files.
    public virtual async Task<GstrSettingsView> GstrSettingsAsync(Session s)
    {
        RequireRole(s, UserRole.Manager, "GSTR Settings");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var g = await SettingsAsync(db);
        // An empty state means the shop's state is not known, and the label is then left blank
        // too.
        var state = Gstr3bService.ShopState(store);
        return new GstrSettingsView(g, store.Regime, store.Gstin, state, state == "" ? "" : GstCommon.StateLabel(state), FilingWords(store.Regime, g));
    }

    // Saves the settings, and writes an edit trail row that names what changed. Only the
    // owner.
    public virtual async Task SaveGstrSettingsAsync(Session s, GstrSettings settings)
    {
        // Every check below runs before the database is opened.
        RequireRole(s, UserRole.Owner, "Changing GSTR Settings");
        // Rejects a number cast to GstFiling that names no member.
        if (!Enum.IsDefined(settings.Filing))
            throw new PrilarexException("Choose Monthly or Quarterly (QRMP).", "Filing");
        var name = settings.CaName.Trim();
        var firm = settings.CaFirm.Trim();
        CheckName(name, "CaName");
        CheckName(firm, "CaFirm");
        // The lengths are checked on the trimmed text, which is also what is saved.
        if (name.Length > 80) throw new PrilarexException("The CA's name is too long: 80 letters at most.", "CaName");
        if (firm.Length > 120) throw new PrilarexException("The firm's name is too long: 120 letters at most.", "CaFirm");
        // A 12-digit number with the country prefix 91 is kept as its 10 digits.
        var phone = new string(settings.CaPhone.Where(char.IsAsciiDigit).ToArray());
        if (phone.Length == 12 && phone.StartsWith("91", StringComparison.Ordinal)) phone = phone[2..];
        // An empty phone is allowed; any other count of digits is refused.
        if (phone != "" && phone.Length != 10) throw new PrilarexException("Type the CA's 10-digit mobile number, or leave it empty.", "CaPhone");
        var email = settings.CaEmail.Trim();
        if (email != "" && (email.Length > 120 || !EmailShape.IsMatch(email)))
            throw new PrilarexException("Type the CA's email as name@example.com, or leave it empty.", "CaEmail");
        // The rate must be one of CompositionRates; no other value is saved.
        if (!CompositionRates.Contains(settings.CompositionRate))
            throw new PrilarexException("Composition GST is 1% for a shop that trades or makes goods (0.5% CGST + 0.5% SGST); 5% is for a restaurant and 6% for services. Check the rate with your CA.", "CompositionRate");
        // The trimmed and cleaned fields replace the typed ones; the other fields come from
        // settings as given.
        var clean = settings with { CaName = name, CaFirm = firm, CaPhone = phone, CaEmail = email };
        await using var db = Dbs.Create();
        // The old settings are read inside the same scope that writes the new ones.
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var old = await SettingsAsync(db);
        // Record equality compares every field, so a save that changes nothing writes no setting
        // and no audit row.
        if (old == clean) return;
        // Each unchanged field gives null, and OfType<string> drops those when the audit text is
        // joined. Phone and email changes are named without their values.
        var words = new[]
        {
            old.Filing == clean.Filing ? null : $"returns {old.Filing} -> {clean.Filing}",
            old.CaName == clean.CaName ? null : "CA " + None(old.CaName) + " -> " + None(clean.CaName),
            old.CaFirm == clean.CaFirm ? null : "firm " + None(old.CaFirm) + " -> " + None(clean.CaFirm),
            old.CaPhone == clean.CaPhone ? null : "CA's phone changed",
            old.CaEmail == clean.CaEmail ? null : "CA's email changed",
            old.CompositionRate == clean.CompositionRate ? null : "composition " + Pct(old.CompositionRate) + " -> " + Pct(clean.CompositionRate),
        };
        await WriteAsync(db, SettingsKey, clean);
        scope.Audit("gst.settings", "Setting", null, "GSTR Settings: " + string.Join("; ", words.OfType<string>()));
        await scope.CommitAsync();
    }

    // What is wrong with a party's entered GST fields, in the order they are checked:
    // the GSTIN's shape, then a state that does not match the GSTIN, then a state code
    // that is not a GST state code. Null when all is well.
    private static (string Field, string Problem)? PartyProblem(Party p)
    {
        // The GSTIN is trimmed and uppercased before it is judged.
        var g = p.Gstin.Trim().ToUpperInvariant();
        if (g != "" && !Gst.Valid(g)) return ("Party GSTIN", "GSTIN " + g + " is not valid (its shape or check character is wrong). Type it from the party's GST certificate.");
        // A GSTIN's first two characters are its state code. For example, state 27 with a GSTIN
        // starting 29 is a mismatch.
        if (g != "" && p.StateCode != "" && p.StateCode != g[..2]) return ("Party state", $"State {GstCommon.StateLabel(p.StateCode)} does not match the GSTIN, which is of {GstCommon.StateLabel(g[..2])}. " + "Bills take CGST + SGST or IGST from the state: correct it.");
        // A state is judged on its own only when it is filled in.
        if (p.StateCode != "" && !GstCommon.IsStateCode(p.StateCode)) return ("Party state", "State code " + p.StateCode + " is not a GST state code (Maharashtra 27, Karnataka 29).");
        return null;
    }

    // The words for a party's GST type; any other type goes by whether it has a GSTIN.
    private static string TypeWords(GstRegistration reg, string gstin) => reg switch
    {
        GstRegistration.Registered => "Registered",
        GstRegistration.Composition => "Composition",
        GstRegistration.Unregistered => "Unregistered",
        GstRegistration.Consumer => "Consumer",
        _ => gstin == "" ? "Unregistered" : "Registered",
    };

    // Saves the GSTIN, state and GST type edited on the lines, with an audit row for
    // every party changed, and returns how many changed. A party changed since the list
    // was opened stops the save.
    public virtual async Task<int> SavePartyGstAsync(Session s, IReadOnlyList<PartyGstEdit> edits)
    {
        RequireRole(s, UserRole.Manager, "Party GST No. / State");
        // An empty list returns 0 without opening the database.
        if (edits.Count == 0) return 0;
        if (edits.Select(e => e.Id).Distinct().Count() != edits.Count)
            throw new PrilarexException("A party is in the list twice. Open the list again (nothing was saved).", null);
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var ids = edits.Select(e => e.Id).ToList();
        // All the parties are loaded in one query and tracked, so the field changes below are
        // saved on commit.
        var byId = await db.Parties.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        List<(Party Party, string Gstin, string StateCode, GstRegistration RegType)> changes = [];
        foreach (var e in edits)
        {
            var party = byId.GetValueOrDefault(e.Id) ?? throw new PrilarexException("A party in the list is no longer there. Open the list again (nothing was saved).", null);
            // Version is the party's concurrency check: any save since the list was read stops the
            // whole save.
            if (party.Version != e.Version) throw new PrilarexException(party.Name + " was changed after this list was opened. Open the list again (nothing was saved).", null);
            (string Gstin, string StateCode, GstRegistration RegType) saved;
            // Removes every whitespace character, inside the GSTIN too, then uppercases.
            var typed = new string(e.Gstin.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            // A GSTIN counts as new when it differs from the saved one and the party is not
            // already Registered or Composition.
            var isNew = typed != "" && typed != party.Gstin && party.RegType is not (GstRegistration.Registered or GstRegistration.Composition);
            // A type chosen on the line wins. Otherwise clearing the GSTIN makes the party
            // Unregistered, a new GSTIN takes Other until a type is chosen, and any other edit
            // keeps the party's type.
            var type = e.RegType ?? (typed == "" && party.Gstin != "" ? GstRegistration.Unregistered : isNew ? GstRegistration.Other : party.RegType);
            try
            {
                // PartyGstRule.Check gives the values that are compared and saved; a refusal is
                // rethrown with the party's name.
                saved = PartyGstRule.Check(typed, e.StateCode, type);
            }
            catch (PrilarexException ex)
            {
                throw new PrilarexException(party.Name + ": " + ex.Message + " Nothing was saved.", ex.Field);
            }
            // This runs only after Check has passed, so a new GSTIN with no type chosen is refused
            // even when it is valid.
            if (isNew && e.RegType is null)
                throw new PrilarexException(party.Name + ": choose the party's GST type for this GSTIN on its line: R for Registered (regular GST) or C for Composition. Nothing was saved.", "RegType");
            // Lines that change nothing are left out, so they get no audit row and no version
            // bump.
            if (saved.Gstin != party.Gstin || saved.StateCode != party.StateCode || saved.RegType != party.RegType)
                changes.Add((party, saved.Gstin, saved.StateCode, saved.RegType));
        }
        // Changes are applied only after every line has passed, so one bad line leaves every party
        // as it was.
        foreach (var (party, gstin, state, type) in changes)
        {
            // The audit text is built before the fields are overwritten, because it reads the old
            // values from the party.
            scope.Audit("party.gst", "Party", party.Id, $"{party.Name}: GSTIN {None(party.Gstin)} -> {None(gstin)}, state {None(party.StateCode)} -> {None(state)}" +
                (type != party.RegType ? $", GST type {party.RegType} -> {type}" : ""));
            party.Gstin = gstin;
            party.StateCode = state;
            party.RegType = type;
            // The bump makes a list opened before this save fail the version check.
            party.Version++;
            party.UpdatedAt = scope.Now;
            // The snapshot is taken after the fields are set, so it carries the new values.
            scope.Emit("Party", party.Id, party.Version, "party.upserted", Snapshots.Party(party));
        }
        await scope.CommitAsync();
        return changes.Count;
    }

    // For every item, whether it bears tax: a GST rate above zero and a taxable GST type.
    private static async Task<Dictionary<Guid, bool>> TaxableItemsAsync(PrilarexDb db) =>
        await db.Products.AsNoTracking().Select(p => new { p.Id, p.TaxRate, p.GstSupply })
            .ToDictionaryAsync(p => p.Id, p => p.TaxRate != 0 && p.GstSupply == GstSupply.Taxable);

    // CMP-08 figures for a range of dates: the outward supplies on bills made under
    // composition, split into taxable and exempt, and the tax at the composition rate.
    private static async Task<Cmp08Return> Cmp08CoreAsync(PrilarexDb db, Store store, decimal rate, DateOnly from, DateOnly to, Dictionary<Guid, bool> taxable)
    {
        // Only documents made under composition count, whatever the shop's regime is now.
        var docs = (await DocsAsync(db, GstSide.Sales, from, to)).Where(d => d.Regime == TaxRegime.Composition).ToList();
        decimal supplies = 0, tax = 0;
        foreach (var d in docs) foreach (var l in d.Lines)
            {
                // Every line adds to the outward supplies, but only lines of taxable items add to
                // the taxable turnover kept in tax.
                var v = S(d, l.Taxable);
                supplies += v;
                if (taxable.GetValueOrDefault(l.ProductId)) tax += v;
            }
        // Dividing by 200 gives half the tax, the CGST share, which is equal to the SGST share.
        // For example, a taxable turnover of 100000 at 1% gives 500 CGST and 500 SGST.
        var owed = Math.Round(tax * rate / 200, 2, MidpointRounding.AwayFromZero);
        List<String> notes = [
            $"Composition tax: {Pct(rate)} of the turnover of taxable goods ({Pct(rate / 2)} CGST + {Pct(rate / 2)} SGST). Exempt goods (₹{Inv.Inr(supplies - tax)}) " +
                "are in the outward supplies but pay no tax.",
            "A composition bill carries no GST, so each item is taken as taxable or exempt from Item Master as it is now (its GST % and GST type).",
            "Inward supplies on reverse charge and interest are 0 here: Prilarex records none. Add any with your CA.",
        ];
        if (store.Regime != TaxRegime.Composition)
            notes.Add($"The shop is {store.Regime} now (Masters › Shop details & GST): only bills made under composition are counted.");
        notes.Add("Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.");
        // The exempt turnover is supplies minus taxable, and owed is passed twice as CGST and
        // SGST. Only documents that IsBill accepts are counted.
        return new Cmp08Return(store.Gstin, from, to, rate, supplies, tax, supplies - tax, owed, owed, docs.Count(IsBill), notes);
    }

    // CMP-08 for one whole quarter, prepared on demand: Prilarex does not file it. Only
    // bills made under composition are counted.
    public virtual async Task<Cmp08Return> Cmp08Async(Session s, DateOnly from, DateOnly to)
    {
        RequireRole(s, UserRole.Manager, "CMP-08");
        // Quarter gives the whole quarter containing from, and both ends of the range must match
        // it exactly.
        var whole = GstCommon.Quarter(from);
        if ((from, to) != whole)
            throw new PrilarexException($"CMP-08 is for a whole quarter ({Day(whole.From)} to {Day(whole.To)}). Change the dates.", "Date");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        return await Cmp08CoreAsync(db, store, (await SettingsAsync(db)).CompositionRate, from, to, await TaxableItemsAsync(db));
    }

    // A GST year is chosen by its 1 April.
    private static void CheckGstYear(DateOnly fyStart)
    {
        // Only a 1 April is accepted, so each quarter stepped from it in Gstr4Async starts on a
        // quarter's first day.
        if (fyStart.Month != 4 || fyStart.Day != 1)
            throw new PrilarexException("A GST year runs from 1 April to 31 March. Choose the year by its 1 April.", "Date");
    }

    // GSTR-4 for the year that began on fyStart, prepared on demand: each quarter as
    // CMP-08 works it out, purchases from registered suppliers by GSTIN, and purchases
    // from unregistered suppliers, all from bills made under composition. Prilarex does not
    // file GST returns.
    public virtual async Task<Gstr4Return> Gstr4Async(Session s, DateOnly fyStart)
    {
        RequireRole(s, UserRole.Manager, "GSTR-4");
        CheckGstYear(fyStart);
        // The year ends the day before the next 1 April.
        var to = fyStart.AddYears(1).AddDays(-1);
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var rate = (await SettingsAsync(db)).CompositionRate;
        var taxable = await TaxableItemsAsync(db);
        List<Cmp08Return> quarters = [];
        // Steps three months at a time from 1 April, so four quarters are made, each read with its
        // own document query.
        for (var q = fyStart; q <= to; q = q.AddMonths(3))
            quarters.Add(await Cmp08CoreAsync(db, store, rate, q, q.AddMonths(3).AddDays(-1), taxable));
        var purchases = (await DocsAsync(db, GstSide.Purchases, fyStart, to)).Where(d => d.Regime == TaxRegime.Composition).ToList();
        // Purchases are grouped by trimmed, uppercased GSTIN in ordinal order, and each row takes
        // the party name of the last document in its group.
        List<Gstr4Inward> reg = purchases.Where(d => d.PartyGstin.Trim() != "").GroupBy(d => d.PartyGstin.Trim().ToUpperInvariant())
            .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => Of(g.Key, g.Last().PartyName, g.ToList())).ToList();
        // Purchases with a blank GSTIN make up one row under an empty GSTIN.
        var none = Of("", "Unregistered suppliers", [.. purchases.Where(d => d.PartyGstin.Trim() == "")]);
        List<string> notes = [
            "Table 4A: purchases from registered suppliers, by GSTIN, returns taken off (a composition shop takes no input tax credit). Table 4C: purchases from unregistered suppliers; Prilarex works out no reverse-charge tax on them.",
            "Table 5: each quarter as CMP-08 works it out. Table 6: the year's taxable turnover at the composition rate.",
            "Tables 7 and 8 (TDS and TCS credit; tax, interest and late fee paid): Prilarex does not know what was paid. Your CA fills them.",
            "Each item is taken as taxable or exempt from Item Master as it is now.",
        ];
        if (store.Regime != TaxRegime.Composition)
            notes.Add($"The shop is {store.Regime} now (Masters › Shop details & GST): only bills made under composition are counted.");
        notes.Add("Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.");
        return new Gstr4Return(store.Gstin, fyStart, to, quarters, reg, none, notes);
    }
}
