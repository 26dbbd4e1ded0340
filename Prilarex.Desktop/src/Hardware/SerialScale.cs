using System.IO.Ports;
using Prilarex.Presentation;

namespace Prilarex.Desktop.Hardware;

/// <summary>Reads a digital scale on a serial port: asks for a weight, reads until a positive kilogram figure or a second and a half passes. Any failure is null - an unreadable scale never blocks a sale, it only means the box is weighed off the scale.</summary>
public sealed class SerialScale : IScale
{
    private readonly Func<(string? port, int baud)> config;
    public SerialScale(Func<(string? port, int baud)> config) => this.config = config;

    public Task<decimal?> ReadKgAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var (portName, baud) = config();
            if (string.IsNullOrWhiteSpace(portName)) return (decimal?)null;
            try
            {
                // 8 data bits, no parity and one stop bit, with lines ending in CRLF; each read
                // waits at most half a second.
                using var port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                    { ReadTimeout = 500, NewLine = "\r\n" };
                port.Open();
                // W followed by CRLF asks the scale for a reading.
                port.Write("W\r\n");
                // Reads go on until 1.5 seconds have passed or the call is cancelled; zero,
                // negative and unparsed lines are skipped.
                for (var deadline = DateTime.UtcNow.AddMilliseconds(1500);
                     DateTime.UtcNow < deadline && !ct.IsCancellationRequested;)
                    try
                    {
                        if (ScaleProtocol.Parse(port.ReadLine()) is { } kg && kg > 0) return kg;
                    }
                    catch (TimeoutException) { }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            return null;
        }, ct);
}
