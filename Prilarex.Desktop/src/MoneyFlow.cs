using Prilarex.Data;
using Prilarex.Presentation;
using Prilarex.Data.Services;

namespace Prilarex.Desktop;

/// <summary>What a money voucher's screen says once the voucher is posted.</summary>
public static class MoneyFlow
{
    /// <summary>The line added to the status after a save: the voucher's number and amount, a note when the same voucher
    /// had been posted before (nothing is posted twice), and the shop's own saved message; where the voucher was saved
    /// for printing, where its printed copy comes from. Null when nothing was posted.</summary>
    public static string? Confirmation(PostResult? result, bool print, string savedMessage)
    {
        if (result is null) return null;
        string line = $"      {result.DocNo}  ₹{Ui.Money(result.Total)}";
        if (result.WasDuplicate) line += "  (posted before: kept once)";
        if (savedMessage.Trim() != "") line += "      " + savedMessage.Trim();
        // The voucher screen has no printer of its own: the copy prints from the voucher's document screen.
        if (print) line += $"      Print: open {result.DocNo} from the day book (Enter), then Print.";
        return line;
    }
}

/// <summary>What a voucher screen asks of the app for the line it shows after a save.</summary>
public static class VoucherSaveWords
{
    /// <summary>The language the screens speak now: English with Hindi while the Hindi captions are on.</summary>
    public static string LanguageOf(this AppServices app, Session s) =>
        Bilingual.On ? StorePolicy.EnglishWithHindi : StorePolicy.EnglishOnly;

    /// <summary>Where a counter that works for several companies saved the voucher; nothing on the shop's own
    /// computer, which has one.</summary>
    public static Task<string> SavedMessageAsync(this AppServices app, Guid storeId) =>
        Task.FromResult(app.Company is { } c && c.Id == storeId ? "Saved in " + c.Name : "");
}
