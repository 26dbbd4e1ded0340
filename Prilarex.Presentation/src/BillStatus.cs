using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// One row of the bill status screen: a caption and the words beside it.
/// </summary>
public sealed record BillStatusLine(string Caption, string Text);

/// <summary>
/// The bill status: type a bill number — the whole number or only its last
/// digits — and press Enter, and the bill comes back with what became of it:
/// who made it and when, whether it has been printed and by whom, whether it
/// is saved, modified or cancelled, the credit note that reversed it, what was
/// paid at the counter, what came back later as a return or was adjusted
/// later, and what is still due on it. Nothing here writes.
/// </summary>
public sealed partial class BillStatusViewModel : ObservableObject
{
    private readonly AppServices _app;

    public const string Title = "BILL STATUS";
    public const string AskWords = "Type the bill number (its last digits are enough), then press Enter.";

    /// <summary>The box the bill number is typed into.</summary>
    public const string NumberBoxId = "BillNumber";

    /// <summary>Whatever the cashier types into the bill number box.</summary>
    [ObservableProperty] private string _number;

    /// <summary>Says what to do, or why no bill is shown.</summary>
    [ObservableProperty] private string _status;

    public BillStatusViewModel(AppServices app)
    {
        _app = app;
        _number = "";
        _status = AskWords;
        Lines = new ObservableCollection<BillStatusLine>();
    }

    /// <summary>The status lines of the bill, for the face's list.</summary>
    public ObservableCollection<BillStatusLine> Lines { get; }

    /// <summary>The bill that the page last asked for, or <c>null</c> when nothing was found.</summary>
    public BillStatusInfo? Bill { get; private set; }

    /// <summary>The words under one of the page's captions, or <c>""</c>.</summary>
    public string Text(string caption) =>
        Lines.FirstOrDefault(l => l.Caption == caption)?.Text ?? "";

    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", Inv0);
    private static string Rs(decimal d) => "₹" + Inv.Inr(d);
    private static string Times(int n) => n == 1 ? "1 time" : n + " times";

    public static string ModeWords(TenderMode m) => m switch
    {
        TenderMode.Upi => "UPI",
        TenderMode.Loyalty => "Points",
        TenderMode.Credit => "Credit (udhaar)",
        _ => m.ToString(),
    };

    /// <summary>Reads the book for whatever is typed; bound to Enter.</summary>
    public async Task ShowAsync()
    {
        // Cleared first, so a failed or empty lookup never leaves the previous bill on screen.
        Lines.Clear();
        Bill = null;
        // The raw text goes to the query; matching on the last digits happens there, not here.
        string n = Number.Trim();
        if (n == "") { Status = AskWords; return; }

        BillStatusInfo? s;
        string zone;
        try
        {
            s = await _app.Queries.BillStatusAsync(n);
            zone = await _app.TimeZoneAsync();
        }
        catch (Exception ex) when (ex is PrilarexException or IOException) { Status = ex.Message; return; }

        if (s is null)
        {
            Status = "No sale bill has the number " + n + ".";
            return;
        }
        Bill = s;

        Put("Bill", $"{s.DocNo} dated {Day(s.Date)}, {(s.Party == "" ? "walk-in customer" : s.Party)}, {Rs(s.Total)}");

        // Checked in order: cancelled, then changed into another bill, then saved in place of one,
        // then modified, then plain saved; only the first that applies is shown.
        string status = s.CancelledOn is { } cd
            ? "Cancelled on " + Day(cd) + " by " + s.CancelledBy + (s.CancelReason == "" ? "" : ": " + s.CancelReason)
            : s.ChangedInto != ""
                ? "Changed into " + s.ChangedInto
                    + (s.CreditNote == "" ? "" : " with credit note " + s.CreditNote)
                    + (s.ChangedOn is { } co ? " on " + Day(co) : "")
                    + " by " + s.ChangedBy + " (Modify Bill)"
                : s.InPlaceOf != ""
                    ? "Saved in place of " + s.InPlaceOf + " (Modify Bill)"
                    : s.Modifications > 0
                        ? "Saved, modified " + Times(s.Modifications)
                        : "Saved";
        Put("Status", status);

        // Stamps are moved into the shop's time zone, fetched along with the bill, so they do not
        // follow the machine's own clock.
        string Who(BillStatusWho w) => w.Who + ", " + ShopTime.Local(w.At, zone).ToString("dd-MM-yyyy HH:mm", Inv0);

        Put("Made by", Who(s.Made));
        if (s.LastModified is { } lm) Put("Last modified by", Who(lm));

        Put("Printed", PrintedWords(s.PrintCount, s.Prints, zone));

        Put("Paid at the counter", s.Paid.Count == 0
            ? "Nothing"
            : string.Join(", ", s.Paid.Select(p => ModeWords(p.Mode) + " " + Rs(p.Amount))));
        // Shown only when not zero; a bill with no credit gets no credit row.
        if (s.Credit != 0) Put("On credit", Rs(s.Credit));

        foreach (BillStatusMoney r in s.Returns)
            Put("Returned", $"{r.DocNo} dated {Day(r.Date)}: {Rs(r.Amount)}");
        foreach (BillStatusMoney a in s.Adjusted)
            Put("Adjusted later", $"{DocTypes.Name(a.Type)} {a.DocNo} dated {Day(a.Date)}: {Rs(a.Amount)}");

        // Zero or a negative balance both read "Nothing due".
        Put("Balance due", s.Balance > 0 ? Rs(s.Balance) : "Nothing due");
        // Emptied last, so the prompt stays on screen until every row is in.
        Status = "";

        void Put(string caption, string text) => Lines.Add(new BillStatusLine(caption, text));
    }

    private static readonly CultureInfo Inv0 = CultureInfo.InvariantCulture;

    /// <summary>
    /// The words under <c>Printed</c>, from the bill's recorded prints in the
    /// shop's time zone; prints from before who-printed was recorded are only
    /// counted, said so.
    /// </summary>
    public static string PrintedWords(
        int printCount, IReadOnlyList<BillStatusWho> prints, string timeZone)
    {
        // The count can be larger than the recorded prints; the difference is the earlier prints
        // that have no name. Example: a count of 3 with 1 recorded print gives 2 earlier prints.
        int n = Math.Max(printCount, prints.Count);
        if (n == 0) return "Not printed";
        // Every print is older than the recording, so only the number can be given.
        if (prints.Count == 0)
            return "Printed " + Times(n) + " (before this version, Melrotro Prilarex did not record who printed)";

        string trail = string.Join(", ", prints.Select(
            p => p.Who + " " + ShopTime.Local(p.At, timeZone).ToString("dd-MM HH:mm", Inv0)));
        int plain = n - prints.Count;
        return plain == 0
            ? $"Printed {Times(n)}: {trail}"
            : $"Printed {Times(n)}: {trail} ({(plain == 1 ? "1 earlier print" : plain + " earlier prints")}"
                + " from before this version, when Melrotro Prilarex did not record who printed)";
    }

    /// <summary>The keys of the page.</summary>
    public static readonly IReadOnlyList<KeyHint> Hints =
    [
        new("Enter", "Show bill"), new("F12", "Calculator"), new("Esc", "Back"),
    ];
}
