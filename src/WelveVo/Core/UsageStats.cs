using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelveVo.Core;

/// <summary>What everyone's stats files add up to over a range of days.</summary>
public sealed class UsageSummary
{
    public int Runs { get; set; }
    public double HoursSaved { get; set; }
    /// <summary>People with at least one run in the range.</summary>
    public int ActiveUsers { get; set; }
    /// <summary>Runs per template, keyed by the template id in "N" form.</summary>
    public Dictionary<string, int> TemplateRuns { get; } = new();
    /// <summary>Every day of the range in order, keyed yyyy-MM-dd, days without runs included.</summary>
    public SortedDictionary<string, int> RunsByDay { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Anonymous usage counts. Each user has one file in the shared folder's Stats folder, named by
/// a one-way id, holding runs, time saved and template runs per day; the administrators' page
/// adds up every file.
/// </summary>
public sealed class UsageStats
{
    /// <summary>Days older than this are dropped from a user's file when it is written.</summary>
    private const int KeepDays = 90;
    // Rough typing speeds a run is counted against: 4 characters a second, half a second a key.
    private const double SecondsPerChar = 0.25, SecondsPerKey = 0.5;

    private readonly string _file;
    private readonly object _gate = new(), _flushGate = new();
    private Dictionary<string, DayCounts> _pending = new();

    public UsageStats(string sharedFolder, string userId)
    {
        _file = Path.Combine(sharedFolder, "Stats", userId + ".json");
    }

    /// <summary>A one-way id for this person under this licence, so no name is stored.</summary>
    public static string UserId(string licenceOrCustomerId, string sid)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(licenceOrCustomerId + "\n" + sid));
        return string.Concat(hash.Take(16).Select(b => b.ToString("x2")));
    }

    /// <summary>Counts one run of <paramref name="macro"/>; kept in memory until Flush.</summary>
    public void Record(Macro macro, bool isTemplate, DateTime when)
    {
        double seconds = macro.Steps.Sum(s =>
            s.Type == StepType.Text ? (s.Text?.Length ?? 0) * SecondsPerChar :
            s.Type == StepType.KeyDown && !KeyNames.IsModifier(s.VirtualKey) ? SecondsPerKey : 0);
        lock (_gate)
        {
            var day = Day(_pending, Key(when));
            day.Runs++;
            day.Seconds += seconds * Math.Max(1, macro.RepeatCount);
            if (isTemplate)
            {
                Add(day.Templates, macro.Id.ToString("N"), 1);
            }
        }
    }

    /// <summary>
    /// Adds the pending counts to this user's file. Never throws: when the file cannot be written
    /// the counts stay pending for the next try.
    /// </summary>
    public void Flush(DateTime now)
    {
        lock (_flushGate)
        {
            Dictionary<string, DayCounts> batch;
            lock (_gate)
            {
                if (_pending.Count == 0) return;
                batch = _pending;
                _pending = new();
            }
            try
            {
                // Unlike Aggregate, an unreadable file is not taken as empty: that would overwrite
                // this user's history after a network hiccup.
                var days = File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, DayCounts>>(File.ReadAllText(_file)) ?? new()
                    : new();
                Merge(days, batch);
                string oldest = Key(now.AddDays(-KeepDays));
                foreach (var old in days.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList()) days.Remove(old);
                // Written aside and swapped in, so the administrators' page never reads half a file.
                string temp = _file + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(days));
                if (File.Exists(_file)) File.Replace(temp, _file, null);
                else File.Move(temp, _file);
            }
            catch (Exception ex)
            {
                lock (_gate) Merge(_pending, batch);
                AuditLog.Write("STATS_FLUSH_FAILED", ex.Message);
            }
        }
    }

    /// <summary>Everyone's counts for the <paramref name="days"/> days ending <paramref name="today"/>.</summary>
    public static UsageSummary Aggregate(string sharedFolder, int days, DateTime today)
    {
        var summary = new UsageSummary();
        for (int i = days - 1; i >= 0; i--) summary.RunsByDay[Key(today.AddDays(-i))] = 0;
        string dir = Path.Combine(sharedFolder, "Stats");
        if (!Directory.Exists(dir)) return summary;

        double seconds = 0;
        foreach (string file in Directory.GetFiles(dir, "*.json"))
        {
            var counts = Read(file);
            if (counts is null) continue;
            bool active = false;
            foreach (var (day, c) in counts)
            {
                if (!summary.RunsByDay.ContainsKey(day) || c.Runs <= 0) continue;
                active = true;
                summary.RunsByDay[day] += c.Runs;
                summary.Runs += c.Runs;
                seconds += c.Seconds;
                foreach (var (id, n) in c.Templates) Add(summary.TemplateRuns, id, n);
            }
            if (active) summary.ActiveUsers++;
        }
        summary.HoursSaved = seconds / 3600;
        return summary;
    }

    private static string Key(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DayCounts Day(Dictionary<string, DayCounts> days, string key)
    {
        if (!days.TryGetValue(key, out var day)) days[key] = day = new DayCounts();
        return day;
    }

    private static void Add(Dictionary<string, int> counts, string id, int n) =>
        counts[id] = counts.TryGetValue(id, out int t) ? t + n : n;

    private static void Merge(Dictionary<string, DayCounts> into, Dictionary<string, DayCounts> from)
    {
        foreach (var (key, c) in from)
        {
            var day = Day(into, key);
            day.Runs += c.Runs;
            day.Seconds += c.Seconds;
            foreach (var (id, n) in c.Templates) Add(day.Templates, id, n);
        }
    }

    /// <summary>A stats file, or null when it is missing or unreadable (one bad file must not hide the rest).</summary>
    private static Dictionary<string, DayCounts>? Read(string file)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, DayCounts>>(File.ReadAllText(file)); }
        catch { return null; }
    }

    private sealed class DayCounts
    {
        public int Runs { get; set; }
        public double Seconds { get; set; }
        public Dictionary<string, int> Templates { get; set; } = new();
    }
}
