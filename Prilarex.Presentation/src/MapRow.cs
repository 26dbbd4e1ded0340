using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>One Prilarex field paired with the file column it reads.</summary>
public sealed partial class MapRow(Prilarex.Data.Services.ImportField importField, IReadOnlyList<string> headers) : ObservableObject
{
    /// <summary>What the column reads when no column of the file is chosen for the field.</summary>
    public const string NotInFile = "(not in the file)";

    /// <summary>
    /// The attribute raises the ColumnText change whenever Column is set, so the row's description
    /// follows the chosen column.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnText))]
    private int _column = -1;

    public Prilarex.Data.Services.ImportField Field => importField;

    public IReadOnlyList<string> Headers => headers;

    public string Label => importField.Label + (importField.Required ? " (needed)" : "");

    /// <summary>
    /// Out-of-range indexes, including the -1 default, read as NotInFile. Column is zero-based but
    /// shown one-based: index 2 with header "Email" reads "Email (column 3)", and a blank header
    /// reads "Column 3".
    /// </summary>
    public string ColumnText => Column >= 0 && Column < headers.Count
        ? (string.IsNullOrEmpty(headers[Column])
            ? $"Column {Column + 1}"
            : $"{headers[Column]} (column {Column + 1})")
        : NotInFile;
}
