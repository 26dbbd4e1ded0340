namespace Prilarex.Desktop;

/// <summary>A report row: its cells, and whether it is a total or a band line.</summary>
public sealed class ReportRowView
{
    /// <summary>
    /// A row is a band line only when asked for; by default it is an ordinary or total row.
    /// </summary>
    public ReportRowView(string[] cells, bool total, bool band = false)
        => (Cells, Total, Band) = (cells, total, band);

    public string[] Cells { get; }
    public bool Total { get; }
    public bool Band { get; }
}
