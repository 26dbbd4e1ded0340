using System.Printing;
using System.Text;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop.Hardware;

/// <summary>Plain receipt text sent straight to a text printer as a RAW job, with the ESC/POS codes for bold,
/// centred and large lines and the paper cut at the end.</summary>
public static class NativeRawPrinting
{
    // ESC @ resets the printer, so a job never starts in the last job's bold or alignment.
    private static readonly byte[] Reset = [0x1B, 0x40];
    // GS V 66 3: feed three lines past the cutter, then a partial cut.
    private static readonly byte[] FeedAndCut = [0x1D, 0x56, 0x42, 0x03];

    /// <summary>Whether <paramref name="name"/> is a Windows print queue that takes RAW text: it exists here and
    /// its driver is the text-only one. False for any queue that cannot be read.</summary>
    public static bool ResolveWindows(string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var queue = WindowsReceiptPrinter.Queue(name);
            return BillPrinting.TextOnlyDriver(queue.QueueDriver?.Name);
        }
        catch (Exception e) when (e is PrintSystemException or IOException or InvalidOperationException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Prints the lines and cuts the paper.</summary>
    /// <exception cref="IOException">The queue could not be opened or took only part of the job.</exception>
    public static void PrintAndCut(string name, IReadOnlyList<ReceiptLine> lines)
    {
        if (!RawPrinter.Send(name, Bytes(lines)))
            throw new IOException($"Printer '{name}' did not take the bill.");
    }

    /// <summary>The job's bytes: each line in its alignment, weight and size, then the feed and cut.</summary>
    private static byte[] Bytes(IReadOnlyList<ReceiptLine> lines)
    {
        List<byte> job = [.. Reset];
        foreach (var line in lines)
        {
            job.AddRange([0x1B, 0x61, (byte)(line.Center ? 1 : 0)]);          // ESC a: left or centred
            job.AddRange([0x1B, 0x45, (byte)(line.Bold ? 1 : 0)]);            // ESC E: bold on or off
            job.AddRange([0x1D, 0x21, (byte)(line.Large ? 0x11 : 0x00)]);     // GS !: double width and height
            // A text printer has no image for a QR line, so its caption is printed in its place.
            string text = line.Qr is null ? line.Text : (line.Caption ?? "").Replace("**", "");
            // The printer's character set is ASCII; anything else prints as '?'.
            job.AddRange(Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n")));
            job.AddRange([0x0D, 0x0A]);
        }
        job.AddRange(FeedAndCut);
        return [.. job];
    }
}
