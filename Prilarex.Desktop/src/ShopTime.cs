using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Wall-clock display of a stored UTC instant in the store's zone.</summary>
public sealed class ShopTime : IValueConverter
{
    public string Zone { get; set; } = "Asia/Kolkata";

    /// <summary>
    /// An unset DateTime shows as blank instead of a converted time.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is DateTime utc && utc != default
            ? Prilarex.Data.ShopTime.Local(utc, Zone).ToString("HH:mm", CultureInfo.InvariantCulture)
            : "";

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();

    /// <summary>Inserts a "Time" column into a bill grid and binds it to the store's zone.</summary>
    public static void AddColumn(DataGrid grid, int at, AppServices app)
    {
        var conv = new ShopTime();
        grid.Columns.Insert(at, new DataGridTextColumn { Header = "Time", Width = 70, Binding = new Binding("PostedAt") { Converter = conv, Mode = BindingMode.OneWay } });
        // Until the store zone loads, times show in the default zone; the refresh redraws them,
        // and a failed lookup keeps the default.
        grid.Loaded += async (_, _) => { try { conv.Zone = (await app.Setup.ContextAsync()).Item1.TimeZone; grid.Items.Refresh(); } catch (Exception) { } };
    }
}
