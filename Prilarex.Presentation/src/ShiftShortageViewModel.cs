using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The screen that runs the shift's cash count. It reads the cash the till holds and books the
/// difference to Cash short / excess.</summary>
public sealed partial class ShiftShortageViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;
    [ObservableProperty] private string _dateText;
    /// <summary>What was counted, as the owner typed it. Blank until they count.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference), nameof(DifferenceText))]
    private string _counted;
    [ObservableProperty] private string _remark;
    [ObservableProperty] private string _status;
    /// <summary>What the cash book holds on this date, the first number the owner reads.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference), nameof(DifferenceText), nameof(BookText))]
    private decimal _book;
    /// <summary>
    /// Regenerated only after a booking succeeds, never on a failed or matching save.
    /// </summary>
    private string _key;
    private DateOnly _today;

    public const string CountFirst = "Count the cash in the drawer first and type it in Counted cash (0 if the drawer is empty).";

    public ShiftShortageViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _dateText = ""; _counted = ""; _remark = ""; _status = "";
        // One key per attempted shift; the posting service receives it with each save, so a
        // retried save after an unconfirmed failure carries the same key.
        _key = Guid.NewGuid().ToString("N");
    }

    /// <summary>Counted cash less the cash book: below zero is short, above zero is excess.</summary>
    public decimal Difference => Num.D(Counted) - Book;
    /// <summary>The cash book's balance on the chosen date, in money form.</summary>
    public string BookText => SingleEntryViewModel.Money(Book);

    /// <summary>The difference in words, the one number the owner has to read before posting.</summary>
    public string DifferenceText => Counted.Trim() == "" ? ""
        : Difference == 0m ? "Matches the cash book: nothing to shift."
        : Difference < 0m ? $"Short {SingleEntryViewModel.Money(-Difference)}"
        : $"Excess {SingleEntryViewModel.Money(Difference)}";

    public async Task LoadAsync()
    {
        // Today by default: count the drawer as it stands, and the answer is what today ended on.
        // Changing the date is the way to book an open slip some other day.
        _today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        DateText = Dates.Show(_today);
        await LoadBookAsync();
    }

    /// <summary>Reloads the cash book's balance on the chosen date, as a closing balance: whatever was in
    /// the drawer before that date still counts. Returns false on a date it cannot read.</summary>
    public async Task<bool> LoadBookAsync()
    {
        // On a date it cannot read, Book keeps the previous date's balance.
        if (!Dates.TryParse(DateText, _today, out var on)) { Status = "Type the date as dd-mm-yyyy."; return false; }
        DateText = Dates.Show(on);
        // Cash is the ledger Cash Account itself, 1000.
        Book = (await app.Accounts.CashBookAsync("1000", on)).Current;
        Status = $"Cash book on {Dates.Show(on)}: {BookText}. Type the cash counted in the drawer.";
        return true;
    }

    /// <summary>
    /// Returns null on every path that books nothing, including a matching count and any handled
    /// error.
    /// </summary>
    public async Task<PostResult?> SaveAsync()
    {
        if (!Dates.TryParse(DateText, _today, out var date)) { Status = "Type the date as dd-mm-yyyy."; return null; }
        // A blank box is refused rather than read as zero, so an empty drawer must be typed as 0.
        if (Counted.Trim() == "" || !Num.TryD(Counted, out var counted))
        { Status = CountFirst; return null; }
        try
        {
            var done = await app.Accounts.ShiftShortageAsync(session, _key, date, counted, Remark.Trim());
            // A null result means the count equals the book; the key is kept and the fields stay
            // as typed.
            if (done is null) { Status = "The count matches the cash book: nothing to shift."; return null; }
            // A fresh key only once the shift is booked; a save that failed goes again with the same key.
            _key = Guid.NewGuid().ToString("N");
            // Captured before Counted is cleared, since clearing it blanks DifferenceText.
            var outcome = DifferenceText;
            Counted = "";
            Remark = "";
            // Reloads so the status shows the cash book after the booking, which should now equal
            // the count; a failed read leaves the figure as it was, as the shift is booked.
            try { await LoadBookAsync(); }
            catch (Exception x) when (x is IOException or SqliteException or DbUpdateException) { }
            Status = $"Saved {done.DocNo}: {outcome} booked to Cash short / excess. Cash book now {BookText}.";
            return done;
        }
        catch (Exception x) when (x is IOException or SqliteException or DbUpdateException)
        { Status = SaveMessages.Unconfirmed(x); return null; }
        catch (PrilarexException x) { Status = x.Message; return null; }
    }
}
