using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The company list: every shop Alt+F2 reaches, with its financial years.</summary>
/// <remarks>
/// One list, three wordings. Enter lands on <see cref="CompanyListMode.Change"/>, which picks a
/// company (or one of its years); plain F2 opens <see cref="CompanyListMode.Year"/>, which picks
/// the year of the book that is open; alt+F2 opens <see cref="CompanyListMode.StartUp"/>, which
/// only looks. A shop other than this one cannot be opened from here yet — two companies on one
/// workstation are a departure that is not built — so those rows lead no further.
/// </remarks>
public sealed partial class CompanyListViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session? session;
    private readonly CompanyListMode mode;

    /// <param name="app">Paths, time and search.</param>
    /// <param name="session">The operator, or null at the pre-sign-in list (changed later).</param>
    public CompanyListViewModel(AppServices app, Session? session, CompanyListMode mode = CompanyListMode.Change)
    {
        this.app = app;
        this.session = session;
        this.mode = mode;
        Rows = [];
        Finder = new ListFind("Type the name:", FindMode.Seek);
        status = "";
    }

    /// <summary>The keys the list's bar draws, for this mode.</summary>
    public static IReadOnlyList<KeyHint> HintsFor(CompanyListMode mode) => mode switch
    {
        CompanyListMode.Year => YearHints,
        CompanyListMode.StartUp => StartUpHints,
        _ => ChangeHints,
    };

    /// <summary>Every line of the list: the shop's years, or its companies.</summary>
    public ObservableCollection<CompanyRow> Rows { get; }

    /// <summary>The ahead finder: type as it appears, and it moves there.</summary>
    public ListFind Finder { get; }

    /// <summary>What has been typed ahead of the list — kept for the screen that draws it.</summary>
    public string Find => Finder.Text;

    /// <summary>Which of the three words the list wears: "CHANGE FINANCIAL YEAR", "CHANGE COMPANY" or "LIST OF COMPANIES".</summary>
    public CompanyListMode Mode => mode;

    /// <summary>The screen's title, in the words of the list's mode.</summary>
    public string Title => mode switch
    {
        CompanyListMode.Year => "CHANGE FINANCIAL YEAR",
        CompanyListMode.StartUp => "LIST OF COMPANIES",
        _ => "CHANGE COMPANY",
    };

    /// <summary>The line the bar is on.</summary>
    [ObservableProperty]
    private int index;

    /// <summary>
    /// What the list says back to the operator: a notice (new company, index rebuilt, practice's
    /// licence), or why a company has no years to show. Empty when there is nothing to say.
    /// </summary>
    [ObservableProperty]
    private string status;

    /// <summary>
    /// <paramref name="title"/> with <paramref name="year"/> named on its second line
    /// (" · Reports on financial year NNNN-NNNN"), any year named before dropped; bare when the
    /// data's own year is open.
    /// </summary>
    public static string WithYear(string title, BooksYear? year)
    {
        // Ordinal search for the mark drops any year named earlier, so naming a year twice never
        // stacks two marks: "SALES · Reports on financial year X" with year Y becomes "SALES ·
        // Reports on financial year Y".
        var at = title.IndexOf(YearMark, StringComparison.Ordinal);
        var bare = at >= 0 ? title[..at] : title;
        // A null year gives the bare title, so passing null takes the year off the title.
        return year is null ? bare : bare + YearMark + year.Name;
    }

    /// <summary>What the year list says of the years Melrotro Prilarex holds for the shop.</summary>
    public static string YearWords(IReadOnlyList<BooksYear> years) =>
        years.Count != 1
            ? "Melrotro Prilarex keeps all of this shop's years in one book. Enter on a year: reports open on it, and the title bar says so. New bills are always dated today."
            : "Melrotro Prilarex holds one financial year for this shop, " + years[0].Name + ". Books of the years before it are not in Melrotro Prilarex; they stay in the software the shop used then.";

    /// <summary>The line the bar is on, or null when the list is empty.</summary>
    public CompanyRow? Selected => Index >= 0 && Index < Rows.Count ? Rows[Index] : null;

    /// <summary>Everything the reverse-video bar owns: where you are, the year, and any word about the line.</summary>
    public string Current => Selected is { } r ? Describe(r) : "";

    partial void OnIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(Current));
    }

    // === inquiry ===

    /// <summary>The shop's years, oldest first, and the other companies on the server.</summary>
    /// <remarks>
    /// A company Melrotro Prilarex cannot open has no years to offer, so its line says where the readings
    /// stand and Enter asks for that company's sign-in. This shop's own years follow what this
    /// computer holds: the years with entries, or the one the shop's start date stands in.
    /// </remarks>
    public async Task LoadAsync()
    {
        Rows.Clear();
        Status = "";
        Finder.Clear();
        try
        {
            var today = ShopTime.Today(app.Clock, await app.TimeZoneAsync());
            var (store, _) = await app.Setup.ContextAsync();
            var years = BooksYear.Span(await app.Queries.FirstEntryDateAsync(), today, store.FyStartMonth);
            // The working year counts only if it is still among the years this computer spans;
            // otherwise the latest year, years[^1], is the one in use.
            var inUse = app.WorkingYear is { } w && years.Contains(w) ? w : years[^1];
            var name = app.Paths.IsDemo || store.IsDemo ? store.Name + " (Practice)" : store.Name;

            // the second list — every financial year ever entered in the shop, the year open marked
            if (mode == CompanyListMode.Year)
            {
                foreach (var year in years)
                    Rows.Add(new CompanyRow(store.Code, name, CompanyKind.ThisShop, year, year == inUse, app.Company?.Id));
                // FindIndex gives -1 when no year is marked in use; Math.Max puts the bar on the
                // first line instead, and on 0 for an empty list.
                Index = Math.Max(0, Rows.ToList().FindIndex(r => r.InUse));
                // Setting Index to the value it already holds raises no change, so Selected and
                // Current are raised here by hand for the freshly filled rows.
                OnIndexChanged(Index);
                Status = YearWords(years);
                return;
            }

            // the first list — every shop, even if no years have entries
            bool mine = false;
            if (app.Server is { } server)
                foreach (var c in await server.GetAsync<List<CompanyDto>>("api/companies"))
                {
                    // The server's row for this shop is replaced by one row per year, each
                    // carrying the company id; mine stops the years being inserted a second time
                    // below.
                    if (c.Id == app.Company?.Id)
                    {
                        mine = true;
                        foreach (var year in years)
                            Rows.Add(new CompanyRow(c.Code, c.Name, CompanyKind.ThisShop, year, year == inUse, c.Id));
                    }
                    else Rows.Add(new CompanyRow(c.Code, c.Name, CompanyKind.ServerCompany, null, false, c.Id,
                        c.Problem ?? SignInForYears));
                }
            // When the server does not list this shop, or there is no server, its years still lead
            // the list: inserting at i keeps them oldest first and ahead of the server's
            // companies.
            if (!mine) for (var i = 0; i < years.Count; i++)
                    Rows.Insert(i, new CompanyRow(store.Code, name, CompanyKind.ThisShop, years[i], years[i] == inUse, null));

            // The bar starts on this shop's year in use; server companies are never InUse, so they
            // are never picked here.
            var at = Rows.ToList().FindIndex(r => r is { Kind: CompanyKind.ThisShop, InUse: true });
            Index = Math.Max(0, at);
            OnIndexChanged(Index);
        }
        catch (Exception e) when (e is PrilarexException or IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            Status = "The company list could not be read just now: " + e.Message;
        }
    }

    // === keys ===

    /// <summary>
    /// What the screen does with a key: move, show a year, hand off, or reach a screen of the works;
    /// null when the key is not the list's.
    /// </summary>
    public async Task<CompanyChoice?> KeyAsync(KeyInput k)
    {
        // Typing goes to the ahead finder before any key below, so a letter the finder takes is
        // never read as a command.
        if (Finder.Type(k)) { Seek(); return CompanyChoice.None; }
        switch (k.Key)
        {
            case K.Down when k.Mods == Mods.None: Move(1); return CompanyChoice.None;
            case K.Up when k.Mods == Mods.None: Move(-1); return CompanyChoice.None;
            case K.PageDown when k.Mods == Mods.None: Move(10); return CompanyChoice.None;
            case K.PageUp when k.Mods == Mods.None: Move(-10); return CompanyChoice.None;
            case K.Home when k.Mods == Mods.None: Move(-Rows.Count); return CompanyChoice.None;
            case K.End when k.Mods == Mods.None: Move(Rows.Count); return CompanyChoice.None;
            // The Mods guard binds to the whole pattern, so Enter and F8 both select only when
            // pressed without modifiers.
            case K.Enter or K.F8 when k.Mods == Mods.None: return Select();
            case K.F2 when k.Mods == Mods.None:
                Status = app.IsRemote ? NewWordsCounter : NewWords; return CompanyChoice.None;
            case K.F3 when k.Mods == Mods.None: return OwnerScreen("shop", "Shop details & GST", "F3");
            case K.F5 when k.Mods == Mods.None: Status = IndexWords; return CompanyChoice.None;
            case K.F6 when k.Mods == Mods.None: Status = app.IsRemote ? HideWordsCounter : HideWords; return CompanyChoice.None;
            // In the start-up list F7 answers like F2; in the other modes it only says every
            // company is shown.
            case K.F7 when k.Mods == Mods.None: Status = mode == CompanyListMode.StartUp
                    ? (app.IsRemote ? NewWordsCounter : NewWords) : AllWords; return CompanyChoice.None;
            case K.F9 when k.Mods == Mods.None: return OwnerScreen("restore", "Restore backup", "F9");
            case K.Char when k.Alt && k.Ch == 'P': Status = await LicenceInfoAsync(); return CompanyChoice.None;
            // Esc closes whatever modifiers are held.
            case K.Esc:
                return new CompanyChoice(CompanyAction.Close);
        }

        // Null tells the screen the key is not the list's, unlike CompanyChoice.None, which means
        // the list took the key and stays.
        return null;
    }

    /// <summary>F9 (restore) and F3 (shop) belong to the owner — offered to nobody else, offered on the way.</summary>
    private CompanyChoice OwnerScreen(string screen, string label, string key)
    {
        // a company other than this shop is not open, so both doors lead no further
        if (Selected is { Kind: not CompanyKind.ThisShop })
        {
            // This check comes before the sign-in checks, so a line for another company gets this
            // notice even from an owner.
            Status = $"Sign in to that company first (Enter), then press {key} on its line.";
            return CompanyChoice.None;
        }

        // At the list shown before sign-in there is no session, so an owner screen cannot open
        // until someone signs in.
        if (session is null) { Status = $"Sign in as the owner first; then {key} on this list opens {label}."; return CompanyChoice.None; }
        if (!session.IsAtLeast(UserRole.Owner))
        {
            Status = $"{label} needs Owner sign-in. Ctrl+U to change user.";
            return CompanyChoice.None;
        }

        Status = "";
        return new CompanyChoice(CompanyAction.Open, screen);
    }

    private void Move(int by)
    {
        // With no rows the clamp's upper bound would be -1, so the move is skipped.
        if (Rows.Count == 0) return;
        // Home and End move by the whole row count, and the clamp turns that into the first or
        // last line; PageUp and PageDown stop at the ends the same way.
        Index = Math.Clamp(Index + by, 0, Rows.Count - 1);
    }

    /// <summary>
    /// The ahead finder: the lines whose name — or, failing that, whose code — starts with the
    /// typed letters. Nothing there, and the bar does not move.
    /// </summary>
    private void Seek()
    {
        // Once the typed letters are cleared, any earlier "no company" notice goes with them.
        if (Find == "") { Status = ""; return; }
        // Names are tried first and codes only when no name matches, so a name match always wins
        // over a code match.
        var at = Finder.Seek(Rows.Select(r => r.Name).ToList(), -1);
        if (at < 0) at = Finder.Seek(Rows.Select(r => r.Code).ToList(), -1);
        if (at >= 0) { Index = at; Status = ""; }
        else Status = "No company starts with \"" + Find + "\".";
    }

    /// <summary>Enter: the year of this shop to report on, or the door to this other shop.</summary>
    private CompanyChoice Select()
    {
        var r = Selected;
        if (r is null) return CompanyChoice.None;
        if (r.Kind == CompanyKind.ThisShop)
        {
            // Enter on the year already open changes nothing and just closes the list.
            if (r.InUse) return new CompanyChoice(CompanyAction.Close);

            // the live year is the one the books are dated in — no work needed
            var current = Rows.Where(x => x.Kind == CompanyKind.ThisShop).Select(x => x.Year).LastOrDefault();
            // viewing another year turns the reports onto it; viewing the live one puts them back
            app.WorkingYear = r.Year == current ? null : r.Year;
            // The live year is the last year of this shop in the list, and choosing it sets
            // WorkingYear back to null so reports follow the current year again.
            Status = r.Year == current
                ? $"Financial year {r.Year?.Name}, the current one, again. Bills are dated today."
                : $"Financial year {r.Year?.Name} ({r.From} to {r.To}): reports open on it. New bills are still dated today.";
            return new CompanyChoice(CompanyAction.ViewYear, Year: r.Year);
        }

        // another company: the door on every screen behind this one, and here a sign-in — never
        // more than one shop open on this workstation
        app.LastCompanyId = r.CompanyId;
        // Only the company id is handed on; the sign-in itself happens on the screen that receives
        // this choice.
        return new CompanyChoice(CompanyAction.SignInTo, CompanyId: r.CompanyId);
    }

    /// <summary>Whether practice or this shop carries a licence — the Alt+P screen.</summary>
    private async Task<string> LicenceInfoAsync()
    {
        // the selected line, not the working shop — the company's line opens with its own licence
        if (Selected?.Kind == CompanyKind.ThisShop && app.Paths.IsDemo)
            return "Practice needs no licence. It is for learning; its bills are not the shop's.";
        // A counter, or a computer with no licence service, has no licence to read here.
        if (app.IsRemote || app.Licence is null)
            return "This shop's licence is kept on the Melrotro Prilarex server computer. Alt+P on its company list shows it.";

        try
        {
            var status = await app.Licence.CheckAsync();
            // A practice state answers before any band is worked out.
            if (status.State == LicenceState.Practice) return "Practice needs no licence. It is for learning; its bills are not the shop's.";

            var band = LicenceWords.Band(status, app.Clock.UtcNow, Prilarex.Core.Licence.TestKey);
            if (status is { State: LicenceState.Licensed, Licence: { } body })
                return $"Licensed for this shop on this computer until {ShopTime.Local(body.ValidUntil, app.TimeZone):dd-MM-yyyy}."
                        + (band is null ? "" : " " + band);
            // With no active licence the band, when there is one, speaks for the state; only
            // without a band is the no-licence notice shown.
            return band ?? "This shop has no licence on this computer yet. Enter the licence key from your distributor or Melrotro. Billing goes on meanwhile.";
        }
        catch (Exception e) when (e is PrilarexException or IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "The licence could not be checked just now: " + e.Message;
        }
    }

    /// <summary>What the bar says of a line: its company, its year, and any note on it.</summary>
    public static string Describe(CompanyRow r)
    {
        // A row with no year, as every server company has, leaves the year words empty.
        var when = r.Year is { } y ? $"financial year {y.Name} ({r.From} to {r.To})" : "";
        var c = r.Kind == CompanyKind.ThisShop
            ? $"{r.Name}: {when}{(r.InUse ? ", open now" : "")}"
            : $"{r.Name}: a company on the Melrotro Prilarex server";
        // The note is added only when it is not empty, after a full stop.
        return r.Note == "" ? c : $"{c}. {r.Note}";
    }

    // The bars of the company list, one for each mode.
    private static readonly KeyHint[] ChangeHints =
    [
        new("Enter", "Select"), new("F3", "Edit"), new("F7", "All"),
        new("Alt+P", "Licence Information"), new("Esc", "Back"),
    ];

    private static readonly KeyHint[] YearHints =
    [
        new("Enter", "Select"), new("Esc", "Back"),
    ];

    private static readonly KeyHint[] StartUpHints =
    [
        new("F8 / Enter", "Select"), new("F2", "New"), new("F3", "Edit"), new("F5", "Index"),
        new("F6", "Hide"), new("F7", "Extra Company"), new("F9", "Recover"),
        new("Alt+P", "Licence Information"), new("Esc", "Back"),
    ];

    public const string NewWords =
        "Melrotro Prilarex keeps one shop on a computer, with its own licence key. For another shop, ask your distributor for a licence key for it.";

    public const string NewWordsCounter = "Companies are added on the Melrotro Prilarex server computer, not on a counter.";

    public const string IndexWords =
        "Melrotro Prilarex needs no re-indexing. To check the shop's data: Utilities › Advanced support › Check data.";

    public const string HideWords = "Nothing to hide: the list has only the companies on this computer.";

    public const string HideWordsCounter = "Nothing to hide: the list has only the companies on the Melrotro Prilarex server.";

    public const string AllWords = "All the companies are in the list.";

    /// <summary>A company Melrotro Prilarex cannot open has no years to offer; Enter asks for its sign-in.</summary>
    public const string SignInForYears = "Enter: sign in to it to see its years.";

    public const string StartUpKey = "F1 Companies";

    public const string StartUpCaption = "Melrotro Prilarex — List of companies";

    /// <summary>What <see cref="WithYear"/> puts between a title and the year it names.</summary>
    public const string YearMark = " · Reports on financial year ";
}

/// <summary>A line of the switch-over list: its letter, its caption and the screen it opens.</summary>
public sealed record SwitchOverItem(char Letter, string Caption, string Screen, string Missing = "");

/// <summary>A chosen menu line: where it leads, its letter, and its words as they stand.</summary>
/// <param name="Alias">How the operator typed it after the atmark, "" for a click or an arrow key.</param>
public sealed record MenuHit(string Path, string HotKey, MenuEntry Entry, string Alias = "");

/// <summary>A menu alias: what the operator types after the atmark, and where it leads.</summary>
/// <param name="Words">The command key after the atmark: "d", "civ", "p", "export browse" …</param>
/// <param name="Screen">The screen it opens.</param>
public sealed record MenuAlias(string Words, string Screen);
