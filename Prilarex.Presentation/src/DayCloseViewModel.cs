using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Cash denominations row: how many notes of this value are in the drawer.
/// </summary>
public sealed partial class DenominationRow : ObservableObject
{
	/// <summary>
	/// Count starts blank rather than "0", so an untouched row adds nothing and the drawer total
	/// only appears once something is typed.
	/// </summary>
	public DenominationRow(int note) { Note = note; _count = ""; }
	public int Note { get; }
	/// <summary>
	/// Worked example: Note 200 with Count "3" gives 600; a blank or unparsed Count goes through
	/// Num.D.
	/// </summary>
	public decimal Total => Note * Num.D(Count);

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Total))]
	private string _count;
}

public sealed partial class DayCloseViewModel : ObservableObject
{
    /// <summary>
    /// Largest note first, so the count grid lists the rows in this order.
    /// </summary>
    public static readonly int[] CurrencyNotes = [500, 200, 100, 50, 20, 10, 5, 2, 1];
    private readonly AppServices _app;
    private readonly Session _session;

    public DayCloseViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
        Denominations = new ObservableCollection<DenominationRow>(CurrencyNotes.Select(n => new DenominationRow(n)));
        _counted = ""; _notes = ""; _status = ""; _reopenReason = "";
        ClosedDays = [];
        Missing = "";
    }

	public ObservableCollection<DenominationRow> Denominations { get; }
	public ObservableCollection<DateOnly> ClosedDays { get; }
	public bool IsClosed => Summary?.AlreadyClosed ?? false;

    public string Missing { get; private set; }

    /// <summary> Load the day's summary (defaults to today). </summary>
    public async Task LoadAsync(DateOnly? date = null)
    {
        // Today is taken in the shop's time zone, so near midnight it can differ from the
        // machine's local date.
        Date = date ?? FinancialYear.Today(_app.Clock, await _app.TimeZoneAsync());
        Summary = await _app.Accounts.DaySummaryAsync(_session, Date);
        // Only the most recent 60 closed days are fetched for the list.
        var closed = await _app.Accounts.ClosedDaysAsync(60);
        ClosedDays.Clear();
        foreach (var d in closed) ClosedDays.Add(d);
        // Each call adds another handler to the same rows, so after several loads one edit
        // recomputes Counted once per load; the result is the same sum.
        foreach (var d in Denominations)
            d.PropertyChanged += (_, _) => Counted = Num.S(Denominations.Sum(x => x.Total));
    }

    [ObservableProperty] private string _counted;
    [ObservableProperty] private string _notes;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClosed))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    [NotifyPropertyChangedFor(nameof(Difference))]
    private DayCloseSummary? _summary;
    [ObservableProperty] private string _status;
    [ObservableProperty] private DateOnly _date;
    /// <summary> Why the day is reopened — owners/admins type it; goes in the audit log. </summary>
    [ObservableProperty] private string _reopenReason;

	/// <summary>
	/// Difference is computed, not stored, so it needs its own notification when Counted changes.
	/// </summary>
	partial void OnCountedChanged(string value) => OnPropertyChanged(nameof(Difference));

    /// <summary> Tells the user to count the drawer before closing, instead of
    /// silently closing on "cash matches" because the box was blank (which would
    /// re-run the day recount against a zero figure). </summary>
    public const string CountFirst = "Count the cash in the drawer first and type it in Counted cash (0 if the drawer is empty).";

	/// <summary> The day summary as plain text (select-and-copy-able). </summary>
	public string SummaryText => Summary is { } s ? BuildSummary(s) : "";

	private static string BuildSummary(DayCloseSummary s)
	{
		var lines = new List<string>
		{
			$"Date             {s.Date:dd-MM-yyyy}{(s.AlreadyClosed ? "   (CLOSED)" : "")}",
			$"Bills            {s.Bills}   Returns {s.Returns}   Modified bills: {s.ModifiedBills}",
			Row("Sales", s.Sales), Row("Returns", s.ReturnsTotal),
			Row("Opening cash", s.OpeningCash), Row("Cash receipts", s.CashReceipts),
			Row("Cash expenses", s.CashExpenses), Row("Cash payments", s.CashPayments),
			Row("EXPECTED CASH", s.ExpectedCash),
		};
		// Short/excess and the counted figure are shown only for a closed day that has both values
		// recorded.
		if (s is { AlreadyClosed: true, CountedCash: { } counted, CashDifference: { } diff })
		{
			lines.Add(Row(diff < 0 ? "Cash short" : diff > 0 ? "Cash excess" : "Cash matches", diff));
			lines.Add(Row("COUNTED CASH", counted));
		}
		lines.Add("");
		lines.AddRange(s.Tenders.Select(t => Row(TenderNames.KeyName(t.Key), t.Value)));
		lines.Add("");
		lines.Add("UPI/card totals are as confirmed at the counter; check the bank statement for settlement.");

		return string.Join("\n", lines);
	}

	/// <summary>
	/// Label padded to 16 and amount right-aligned in 12, so the amounts line up in a monospaced
	/// view.
	/// </summary>
	internal static string Row(string label, decimal amount) => $"{label,-16} {amount,12:0.00}";

	/// <summary>
	/// Negative means short, positive excess; with no summary loaded the expected cash counts as 0.
	/// </summary>
	public decimal Difference => Num.D(Counted) - (Summary?.ExpectedCash ?? 0);

    public async Task<bool> CloseAsync()
    {
        // Closing without counting locks in a figure recomputed against a zero
        // count — a silent, irreversible-by-accident mistake. Stop and say so.
        Missing = "";
        // "0" is accepted as a real count; only a blank or whitespace box is refused.
        if (Counted.Trim() == "")
        {
            Status = CountFirst;
            // Names the property so the view can point the user at the empty field.
            Missing = nameof(Counted);
            return false;
        }
        try
        {
            await _app.Accounts.CloseDayAsync(_session, Date, Num.D(Counted), Notes);
            // Difference is read before the reload, against the summary the user saw.
            Status = Difference is 0 ? "Day closed. Cash matches."
                : $"Day closed. {(Difference < 0 ? "Short" : "Excess")} ₹{Math.Abs(Difference):0.00} recorded.";
            // Reload picks up the closed state and the recorded counted cash and difference.
            await LoadAsync(Date);
            return true;
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
            return false;
        }
    }

    public async Task<bool> ReopenAsync()
    {
		// Reopening a closed day lets bills be edited again — in a strict
		// business that should leave a reason, not just a name.
		if (_session.IsAtLeast(UserRole.Owner) && ReopenReason.Trim() == "")
		{
			Status = "Type why the day is reopened: it goes in the audit log.";
			return false;
		}
		try
        {
			await _app.Accounts.ReopenDayAsync(_session, Date, ReopenReason.Trim());
            // Cleared only after a successful reopen, so a failed attempt keeps the typed reason.
            ReopenReason = "";
			await LoadAsync(Date);
			Status = $"Day {Date:dd-MM-yyyy} is open again: bills can be saved on it. Closing it again recounts the day.";
			return true;
        }
		catch (PrilarexException e) { Status = e.Message; return false; }
	}
}
