using Prilarex.Data.Services;

namespace Prilarex.Desktop.Hardware;

/// <summary>The receipt formats as the Windows printer lays them out: which one goes out as plain text, and the
/// width, type size and columns of each.</summary>
public static class Receipts
{
    /// <summary>The plain-text format: the older A4 text, which a text printer can take as it is.</summary>
    public const string FormatPlain = BillLayout.PlainA4;

    /// <summary>The printable width of the format's paper in millimetres: a 58 mm roll prints 48 mm of it, an
    /// 80 mm roll 72 mm, and A4 leaves 10 mm each side.</summary>
    public static double PaperMm(string format) => format switch
    {
        BillLayout.Thermal58 => 48,
        BillLayout.PlainA4 => 190,
        _ => 72,
    };

    /// <summary>The largest type the format prints in, in points; the layout shrinks it until the format's
    /// columns fit the width.</summary>
    public static double PaperPt(string format) => format == BillLayout.PlainA4 ? 10 : 9;

    /// <summary>The characters on one line of the format, the same count the receipt text is built to
    /// (<see cref="ReceiptService.Columns"/>).</summary>
    public static int NavPerLine(string format) => ReceiptService.Columns(format);
}
