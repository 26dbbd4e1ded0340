using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
namespace Prilarex.Presentation;
/// <summary>A line on a report menu: the screen it opens and what opens it.</summary>
/// <param name="Keys">A word or two about what the report shows; the first is the screen's heading and the first letter is the key that opens it.</param>
/// <param name="Label">The line on the menu, tallied with the caption on the found Ctrl+F menu (W1 whole, P2 party wise).</param>
/// <param name="Screen">The key the front end's dialog registry knows.</param>
/// <param name="MinRole">The least role that sees the line: item wise sales is the administrator's alone; operators have no item report.</param>
public sealed record ReportMenuItem(string Keys, string Label, string Screen, UserRole MinRole = UserRole.Cashier);
/// <summary>
/// One of the report menus (outstandings; entry books; analytics; collections; auditor). Each is reachable at any time with the ALT+Function key printed with it,
/// the same one from whatever screen the user is on, so reports are not walked to through the structure tree; the structure keeps its own lines to the same screens,
/// a second way to reach a report.
/// </summary>
public sealed record ReportMenu(string Id, string Title, IReadOnlyList<ReportMenuItem> Items)
{
    /// <summary>The menu as a screen, for closing it (Esc) or switching to another (<c>menu:&lt;id&gt;</c>).</summary>
    public string Screen => "menu:" + Id;
}
/// <summary>
/// The report menus: outstandings (the customers' and the suppliers' balances); entry books (day; debit notes; credit notes; receipt;
/// payment; contra; sale; purchase; ledger; journal; debit and credit notes together); analytics (party, company and operator); collections; auditor. Each name is the phrase
/// the manual uses for the report it opens; the lines within a menu are in the manual's own order, so the structure tree and the manual can share the order unchanged.
/// </summary>
public static class ReportMenus
{
    /// <summary>The menu with that id, or nothing: the dialog registry opens them by id.</summary>
    public static ReportMenu Find(string id) => All.FirstOrDefault(m => m.Id == id);
    /// <summary>Outstandings.</summary>
    public static readonly ReportMenu Outstandings = new("outstandings", "Outstandings",
    [
        new("W1", "Whole", "report:custdues"),
        new("P2", "Party Wise", "report:custdues.party"),
        new("A3", "Ageing", "report:custageing"),
        new("4", "Creditors: Whole", "report:supdues"),
        new("5", "Creditors: Party Wise", "report:supdues.party"),
        new("6", "Creditors: Ageing", "report:supageing"),
        new("N7", "Pending C/N, D/N, advances", "report:pending"),
    ]);
    /// <summary>Entry books.</summary>
    public static readonly ReportMenu EntryBooks = new("entrybooks", "Entry books",
    [
        new("D1", "Day book", "report:book.day"),
        new("N2", "Debit notes (purchase returns)", "report:book.dn"),
        new("C3", "Credit notes (sale returns)", "report:book.cn"),
        new("R4", "Receipt book", "report:book.receipt"),
        new("P5", "Payment book", "report:book.payment"),
        new("O6", "Contra book (cash and bank)", "report:book.contra"),
        new("S7", "Sale book", "report:book.sale"),
        new("U8", "Purchase book", "report:book.purchase"),
        new("L9", "Ledger day book", "report:book.ledgers"),
        new("J", "Journal book", "report:book.journal"),
        new("T", "Debit / Credit note book", "report:book.notes"),
    ]);
    /// <summary>Analytics.</summary>
    public static readonly ReportMenu Analytics = new("analytics", "Analytical summaries",
    [
        new("P1", "Party wise sales", "report:sum.party"),
        new("C2", "Company wise sales", "report:sum.company"),
        // The administrator's alone.
        new("I3", "Item wise sales", "report:items", UserRole.Owner),
        new("O4", "Operator wise sales", "report:sum.operator"),
    ]);
    /// <summary>Collections.</summary>
    public static readonly ReportMenu Collections = new("collections", "Collection reports",
    [
        new("E1", "Collection entry summary", "report:coll.operator"),
        new("P2", "Party collection", "report:coll.party"),
    ]);
    /// <summary>The auditor's reports: the unchecked vouchers (what has to be looked at to release them) and the cash ones above a sum.</summary>
    public static readonly ReportMenu Auditor = new("auditor", "Auditor reports",
    [
        new("U1", "Unchecked vouchers", "unchecked", UserRole.Manager),
        new("C2", "Cash transaction above", "report:cash.above"),
        new("P3", "Party cash receipt", "report:cash.party"),
        new("S4", "Supplier cash payment", "report:cash.supplier"),
    ]);
    /// <summary>Every menu, for walking all of the manual's reports without knowing the shelves, and for finding a menu by id.</summary>
    public static readonly IReadOnlyList<ReportMenu> All = [Outstandings, EntryBooks, Analytics, Collections, Auditor];
}
/// <summary>
/// The logic of a report menu screen: which line the highlight is on, and what the keys do. Whether a line gated by role is on offer
/// to the user is told by <see cref="Can"/> (item wise sales is the administrator's alone).
/// </summary>
public sealed partial class ReportMenuViewModel(ReportMenu menu, Session? who = null) : ObservableObject
{
    /// <summary>
    /// With no session, Can answers false for every line, since the null comparison is not true.
    /// </summary>
    private readonly Session? who = who;

    /// <summary>The menu being worked.</summary>
    public ReportMenu Menu { get; } = menu;
    /// <summary>The line the highlight is on, in the manual's order throughout.</summary>
    [ObservableProperty]
    private int _index;
    /// <summary>Whether the line is on offer to this user.</summary>
    public bool Can(ReportMenuItem item) => who?.IsAtLeast(item.MinRole) == true;

    /// <summary>A key on the menu: where the highlight goes and, on a key that names the line (Enter, a letter), the screen the line opens. Function keys are the screen's. Down and Up stay on the ends (the list is not a ring).</summary>
    public string? Key(KeyInput k)
    {
        // Every line is walked, role-gated ones included; offering them or not is left to Can.
        IReadOnlyList<ReportMenuItem> shown = Menu.Items;
        // An empty menu takes no key at all, so Index is never set to -1 by End or Down.
        if (shown.Count == 0) return null;
        switch (k.Key)
        {
            // Down at the last line and Up at the first leave the highlight where it is: with
            // three lines, Index 2 plus one is held at 2.
            case K.Down: Index = Math.Min(shown.Count - 1, Index + 1); return null;
            case K.Up: Index = Math.Max(0, Index - 1); return null;
            case K.Home: Index = 0; return null;
            case K.End: Index = shown.Count - 1; return null;
            case K.Enter:
                // Index is clamped again here because it is a settable property and may have been
                // left past the end; Enter then opens the nearest end line rather than failing.
                int selected = Math.Clamp(Index, 0, shown.Count - 1);
                return shown[selected].Screen;
            case K.Char when !k.Ctrl && !k.Alt:
                // A letter opens the first line whose Keys holds it in upper case, anywhere in the
                // word, not only the first letter; so in the outstandings menu 'A' finds "A3" and
                // '4' finds "4", and a letter two lines share goes to the earlier one. Lines are
                // matched whether or not Can allows them to this user.
                int match = shown.ToList().FindIndex(x => x.Keys.Contains(char.ToUpperInvariant(k.Ch)));
                if (match < 0) return null;
                Index = match;
                return shown[match].Screen;
            default:
                return null;
        }
    }
}
/// <summary>One choice on a window's button row: the letter that presses it, and the words on the button.</summary>
public sealed record BoxButton(char Key, string Caption);
/// <summary>One entry in a window's option group: what is sent when it is chosen, and the words on it.</summary>
public sealed record OptionChoice(string Value, string Caption);
/// <summary>
/// One preliminary of a report: what the options window asks before the run. Built per screen by the registry, then sent with whatever
/// the rest of the criteria ask as <c>field=value</c>, the names being the report's own flags.
/// </summary>
public sealed record ReportOption(string Name, string Caption, ReportOptionKind Kind, string Default = "",
    IReadOnlyList<OptionChoice>? Choices = null)
{
    /// <summary>The message shown when a typed time cannot be read.</summary>
    public const string TimesWrong = "Times as hh:mm, 24-hour (for example 14:30), or leave them blank for the whole day.";

    /// <summary>The start of a date range, a date option that defaults to today.</summary>
    public static ReportOption From(string caption = "From") => new("from", caption, ReportOptionKind.Date, "today");
    /// <summary>The end of the range the two options build: see <see cref="From"/>.</summary>
    public static ReportOption To(string caption = "To") => new("to", caption, ReportOptionKind.Date, "today");
    /// <summary>Reads a time typed in one of the accepted shapes: true with no time when the text is blank, false when it cannot be read.</summary>
    public static bool TryTime(string text, out TimeOnly? time)
    {
        // time starts as null so that every false return leaves no stale value behind.
        time = null;
        string typed = text.Trim();
        // Blank input is a success with no time, which the options window takes as the whole day.
        if (typed == "") return true;
        // Three digits are a one-digit hour and its minutes ('930' is 09:30).
        if (typed.Length == 3 && typed.All(char.IsAsciiDigit)) typed = "0" + typed;
        // The invariant culture keeps the colon fixed as the separator whatever the machine's
        // settings are; "%H" lets a lone hour like "14" be read, the % marking a one-letter custom
        // format rather than a standard one.
        if (!TimeOnly.TryParseExact(typed, TimeShapes, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out TimeOnly parsed))
            return false;
        time = parsed;
        return true;
    }

    /// <summary>The shapes a time is typed in: H:mm, HH:mm, HHmm and the hour alone.</summary>
    private static readonly string[] TimeShapes = ["H:mm", "HH:mm", "HHmm", "%H"];

    /// <summary>The Yes/No list (toggles press Yes or No rather than name themselves).</summary>
    public static readonly IReadOnlyList<OptionChoice> YesNo = [new("yes", "Yes"), new("no", "No")];
    /// <summary>A choice the window reads from the company's own records: the registry says which to read.</summary>
    public Func<AppServices, Task<IReadOnlyList<OptionChoice>>>? Load { get; init; }
}
