using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Helpers shared by the GST return screens: the GSTR-3B service, the default period, the reports folder and safe file writing.
/// </summary>
public static class GstReturns
{
    /// <summary>The GSTR-3B service: local, or through the server when the app is connected to one.</summary>
    public static Gstr3bService Service(AppServices app)
    {
        ServerConnection remote = app.Server;
        return remote is null ? new Gstr3bService(app.Dbs, app.Clock) : RemoteServices.Create<Gstr3bService>(remote, app.Dbs, app.Clock);
    }

    /// <summary>Up to the 20th, last month; from the 21st, this month.</summary>
    public static (DateOnly Start, DateOnly End) DefaultPeriod(DateOnly today)
    {
        // Day 20 still means last month, e.g. 20-05 gives April and 21-05 gives May.
        DateOnly m = today.Day <= 20 ? today.AddMonths(-1) : today;
        return GstCommon.Month(m.Year, m.Month);
    }

    /// <summary>
    /// The Melrotro Prilarex Reports folder under Documents, where the exports and the upload files go.
    /// </summary>
    public static string ReportsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrotro Prilarex Reports");

    /// <summary>
    /// Writes a file, turning characters not allowed in file names into dashes; a failed write is reported in words instead of a crash.
    /// Null when the write failed (the words are on the line).
    /// </summary>
    internal static async Task<string> WriteAsync(string folder, string name, string text, bool bom, Action<string> status)
    {
        // The folder is kept as given; only the name is cleaned, e.g. "GSTR-1 04/2026" becomes
        // "GSTR-1 04-2026".
        string file = Path.Combine(folder, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)));
        try
        {
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(file, text, new System.Text.UTF8Encoding(bom));
            status("Saved " + file);
            return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The message suggests a likely cause, since a file held open by Excel typically fails
            // to write.
            status("Could not save " + file + ". If it is open in Excel, close it and try again.");
            return null;
        }
    }

    /// <summary>The stamp on every file this module writes: shop time, no seconds.</summary>
    internal static string Stamp(AppServices app) => ShopTime.Now(app.Clock, app.TimeZone).ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture);
}
