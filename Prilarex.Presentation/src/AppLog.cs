using Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>
/// The application's log: one file per day, in a folder asked for at each write. Lines that
/// cannot be written (a full or locked disk) are held and written with the next line; past
/// <see cref="MaxHeld"/> the oldest are dropped and counted, and the count is logged once
/// writing works again.
/// </summary>
public sealed class AppLog {
    public const int MaxHeld = 500;

    readonly Func<string> _folder;
    readonly Func<DateTimeOffset> _now;
    readonly Action<string, string> _append;
    readonly object _gate = new();
    readonly Queue<(DateTimeOffset At, string Line)> _held = new();
    int _lost;

    public AppLog(Func<string> folder, Func<DateTimeOffset>? now = null,
        Action<string, string>? append = null) {
        _folder = folder;
        _now = now ?? (() => DateTimeOffset.Now);
        _append = append ?? File.AppendAllText;
    }

    /// <summary>Lines waiting for the disk.</summary>
    public int Held {
        get {
            lock (_gate) return _held.Count;
        }
    }

    public static string FileFor(string folder, DateTimeOffset at) =>
        Path.Combine(folder,
            "prilarex-" + at.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log");

    public void Write(string message) {
        lock (_gate) {
            var at = _now();
            // The line is queued before the write is tried, so a failed write leaves it held
            // together with the earlier ones, and it goes out in order on the next call.
            _held.Enqueue((at, Line(at, message)));
            try {
                string dir = _folder();
                // The lost-lines notice is written ahead of the held lines and is stamped with
                // this call's time, not with the time the lines were dropped.
                if (_lost > 0) {
                    _append(FileFor(dir, at),
                        Line(at, $"Log: {_lost} earlier lines were lost while the disk was full"));
                    _lost = 0;
                }
                // Held lines go out in order, each day's run in one append.
                while (_held.Count > 0) {
                    string file = FileFor(dir, _held.Peek().At);
                    // A run stops at the first line of another day, so lines held across midnight
                    // go to their own day's file; the same folder serves every run in this write.
                    var run = _held.TakeWhile(h => FileFor(dir, h.At) == file).ToList();
                    _append(file, string.Concat(run.Select(h => h.Line)));
                    // Dequeuing only after the append succeeds means a failure partway keeps every
                    // unwritten run held, and the runs already written are never repeated.
                    for (int i = 0; i < run.Count; i++) _held.Dequeue();
                }
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // Past MaxHeld the oldest lines go first, so the newest are the ones kept; each
                // dropped line is counted for the notice written once the disk takes lines again.
                while (_held.Count > MaxHeld) {
                    _held.Dequeue();
                    _lost++;
                }
            }
        }
    }

    static string Line(DateTimeOffset at, string message) =>
        LogStamp.Of(at) + " " + message + Environment.NewLine;
}
