using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// <b>Freeze data up to a date</b>: one date, or blank for nothing frozen. Today is never frozen (<see cref="FreezeService"/>): the counter always bills.
/// </summary>
public sealed partial class FreezeDataViewModel : ObservableObject
{
    /// <summary>
    /// What the line under the date input says: what frozen means and what it never touches.
    /// </summary>
    public const string Help =
        "Nothing dated on or before this date can be entered, changed or cancelled: no bill, purchase, return, voucher or stock entry, by anyone, the owner too. "
        + "Only the owner moves the date. Today is never frozen, so the counter always bills. Blank: nothing is frozen.";

    private readonly AppServices app;
    private readonly Session session;

    [ObservableProperty] private string _upTo;
    [ObservableProperty] private string _status;
    [ObservableProperty] private SaveChangesPrompt _prompt;
    private string _saved;

    public FreezeDataViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _upTo = "";
        _status = "";
        _saved = "";
        // Fire and forget: the constructor cannot await, so the box and line fill in once the
        // saved date arrives.
        _ = LoadAsync();
    }

    /// <summary>Takes this screen down: Escape with nothing changed, and a save confirmed from the save-changes prompt.</summary>
    public event Action Done;

    /// <summary>The date in the box differs from the one last saved.</summary>
    public bool Changed => UpTo.Trim() != _saved;

    public async Task LoadAsync()
    {
        DateOnly? frozen = await app.Setup.FrozenUpToAsync();
        // Both fields get the shown form, so Changed stays false until the owner edits the box.
        _saved = UpTo = frozen is { } d ? Dates.Show(d) : "";
        Status = frozen is { } f ? "Data is frozen up to " + Dates.Show(f) + "." : "Nothing is frozen.";
    }

    /// <summary>
    /// <c>false</c> means keep this screen open: the date not understood, or the service refusing, and the refusal is on the line. Blank
    /// clears the freeze.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        DateOnly? upTo = null;
        if (UpTo.Trim() != "")
        {
            // Today in shop time is passed so the parser can complete a partial date against it.
            if (!Dates.TryParse(UpTo, Prilarex.Data.ShopTime.Today(app.Clock, await app.TimeZoneAsync()), out DateOnly d))
            {
                Status = "Date not understood. Type it as dd-mm-yyyy, for example 31-03-2026, or leave it blank.";
                return false;
            }
            upTo = d;
        }
        try
        {
            await app.Setup.FreezeDataAsync(session, upTo);
            // Rewrites the box in the shown form, so a typed variant of the same date does not
            // count as a change afterwards.
            _saved = UpTo = upTo is { } v ? Dates.Show(v) : "";
            Status = upTo is { } done ? "Saved. Data is frozen up to " + Dates.Show(done) + ": nothing on or before it can be entered, changed or cancelled." : "Saved. Nothing is frozen.";
            return true;
        }
        catch (PrilarexException e)
        {
            // The service's refusal text goes on the line as it stands, and the screen stays open.
            Status = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Page Down or Ctrl+W saves; Escape closes, asking first when the date was changed. While the prompt is open it takes every key.
    /// False when the key meant nothing here.
    /// </summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        // An open prompt swallows every key, even ones it does not answer, so nothing behind it
        // reacts.
        if (Prompt is { } prompt)
        {
            if (prompt.Answer(k) is { } answer)
            {
                await AnswerAsync(answer);
            }
            return true;
        }
        // Only an unmodified Page Down saves; Ctrl+W checks the Ctrl flag alone, with the
        // character compared as uppercase 'W'.
        if ((k.Key == K.PageDown && k.Mods == Mods.None) || (k.Key == K.Char && k.Ctrl && k.Ch == 'W'))
        {
            await SaveAsync();
            return true;
        }
        if (k.Key != K.Esc)
        {
            return false;
        }
        if (Changed)
        {
            Prompt = new SaveChangesPrompt();
        }
        else
        {
            Done?.Invoke();
        }
        return true;
    }

    /// <summary>The save-changes prompt's answer: Yes saves and closes, Quit drops the change and closes.</summary>
    public async Task AnswerAsync(SaveAnswer answer)
    {
        // The prompt is cleared first, so a failed save leaves the screen open with the refusal
        // showing and no prompt.
        Prompt = null;
        switch (answer)
        {
            case SaveAnswer.Yes:
                if (await SaveAsync())
                {
                    Done?.Invoke();
                }
                break;
            case SaveAnswer.Quit:
                // Putting the saved date back makes Changed false again.
                UpTo = _saved;
                Done?.Invoke();
                break;
        }
    }
}
