using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ObriZa.Diagnostics;

/// <summary>
/// In-process performance counters: timed scopes (Measure), event counts (Count) and observed
/// sizes (Observe). DumpToClipboardAndFile writes a snapshot for support (hotkey in App).
/// </summary>
public static class PerfMetrics
{
    private sealed class Stat
    {
        public long Count;
        public double Sum, Min = double.MaxValue, Max = double.MinValue;

        public void Add(double value)
        {
            lock (this)
            {
                Count++;
                Sum += value;
                if (value < Min) Min = value;
                if (value > Max) Max = value;
            }
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start = Stopwatch.GetTimestamp();

        public Scope(string name) { _name = name; }

        public void Dispose() =>
            Timings.GetOrAdd(_name, _ => new Stat()).Add(Stopwatch.GetElapsedTime(_start).TotalMilliseconds);
    }

    private static readonly ConcurrentDictionary<string, Stat> Timings = new();
    private static readonly ConcurrentDictionary<string, Stat> Observations = new();
    private static readonly ConcurrentDictionary<string, long> Counters = new();
    private static DateTime? _startedAt;

    /// <summary>Times the block until the returned scope is disposed (milliseconds).</summary>
    public static IDisposable Measure(string name) => new Scope(name);

    public static void Count(string name) => Counters.AddOrUpdate(name, 1, (_, c) => c + 1);

    public static void Observe(string name, int value) => Observations.GetOrAdd(name, _ => new Stat()).Add(value);

    /// <summary>Marks the start of the measured session; later calls change nothing.</summary>
    public static void EnsureStarted()
    {
        if (_startedAt != null) return;
        _startedAt = DateTime.Now;
        Log.Information("PerfMetrics started at {StartedAt:u}", _startedAt);
    }

    /// <summary>
    /// Puts the current statistics on the clipboard and in a text file next to the logs.
    /// Returns the file path, or null when the file could not be written.
    /// </summary>
    public static string? DumpToClipboardAndFile()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"ObriZa PerfMetrics {DateTime.Now:yyyy-MM-dd HH:mm:ss}" +
                      (_startedAt is { } s ? $" (sinds {s:HH:mm:ss}, {(DateTime.Now - s):hh\\:mm\\:ss})" : ""));
        sb.AppendLine();
        sb.AppendLine("== Measure (ms): name | n | total | avg | min | max");
        foreach (var (name, st) in Timings.OrderByDescending(t => t.Value.Sum))
            sb.AppendLine($"{name} | {st.Count} | {st.Sum:F1} | {st.Sum / st.Count:F1} | {st.Min:F1} | {st.Max:F1}");
        sb.AppendLine();
        sb.AppendLine("== Count: name | n");
        foreach (var (name, n) in Counters.OrderBy(c => c.Key))
            sb.AppendLine($"{name} | {n}");
        sb.AppendLine();
        sb.AppendLine("== Observe: name | n | total | avg | min | max");
        foreach (var (name, st) in Observations.OrderBy(o => o.Key))
            sb.AppendLine($"{name} | {st.Count} | {st.Sum} | {st.Sum / st.Count:F1} | {st.Min} | {st.Max}");
        string text = sb.ToString();

        try { System.Windows.Clipboard.SetText(text); }
        catch (Exception ex) { Log.Warning(ex, "PerfMetrics: could not copy to clipboard."); }

        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "Logs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"ObriZa_Perf_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(path, text);
            return path;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PerfMetrics: could not write the snapshot file.");
            return null;
        }
    }
}
