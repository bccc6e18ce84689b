/*
 * Keeps an in-memory log of the most recent 1000 formatted lines, pushes a copy of it to
 * subscribers, and appends every line to a file under local app data. D, W and E all go through
 * Record, which formats the line, updates the buffer under _gate, raises EntriesChanged outside
 * the lock and then writes the line to disk.
 */
using System.Collections.ObjectModel;

namespace DaldeVia.Core.Core;

/// <summary>
/// App log store backing the support screen. Keeps the last 1000 entries in a ring buffer,
/// appends each entry to a file and surfaces UI updates on an event.
/// </summary>
public static class ApexLog
{
    private const int MaxLines = 1000;
    private static readonly LinkedList<string> _lines = new();
    private static readonly object _gate = new();

    public static event Action<IReadOnlyList<string>>? EntriesChanged;

    private static bool HasSubscribers => EntriesChanged is not null;

    public static void D(string tag, string message) => Record("D", tag, message);
    public static void W(string tag, string message) => Record("W", tag, message);
    /// <summary>
    /// With an exception the message gains its type name and text, e.g. "save -- IOException:
    /// denied".
    /// </summary>
    public static void E(string tag, string message, Exception? ex = null) =>
        Record("E", tag, ex is null ? message : $"{message} -- {ex.GetType().Name}: {ex.Message}");

    private static void Record(string level, string tag, string message)
    {
        // Uses local time with milliseconds and no date, so lines from different days sort only by
        // file order.
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level}/{tag}: {message}";
        List<string>? snapshot = null;
        lock (_gate)
        {
            _lines.AddLast(line);
            while (_lines.Count > MaxLines) _lines.RemoveFirst();
            // The list copy is made only when someone listens, and is taken inside the lock so
            // handlers get a consistent view.
            if (HasSubscribers) snapshot = new List<string>(_lines);
        }
        if (snapshot is not null) EntriesChanged?.Invoke(new ReadOnlyCollection<string>(snapshot));
        DiskAppend(line);
    }

    private static readonly object _diskGate = new();
    private static readonly string _diskPath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "DaldeVia", "apexlog.txt");

    private static void DiskAppend(string line)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_diskPath);
            if (dir is not null) System.IO.Directory.CreateDirectory(dir);
            // Disk failures are swallowed so logging never throws to callers.
            lock (_diskGate) System.IO.File.AppendAllText(_diskPath, line + "\n");
        }
        catch { }
    }

    /// <summary>Push the current buffer contents to subscribers (used when the log screen opens).</summary>
    public static void RefreshSnapshot()
    {
        List<string> snapshot;
        lock (_gate) snapshot = new List<string>(_lines);
        EntriesChanged?.Invoke(new ReadOnlyCollection<string>(snapshot));
    }

    public static void Clear()
    {
        lock (_gate) _lines.Clear();
        EntriesChanged?.Invoke(Array.Empty<string>());
    }

    public static string AsText()
    {
        lock (_gate) return string.Join("\n", _lines);
    }

    public static IReadOnlyList<string> Snapshot()
    {
        lock (_gate) return new ReadOnlyCollection<string>(new List<string>(_lines));
    }
}
