using System.Text.Json;
using System.Text.Json.Serialization;

namespace lornenix.Services;

/// <summary>Print styles and the label shown next to the quantity (e.g. "Single Photo 4×4").</summary>
public static class PrintKinds
{
    public const string Strip = "strip";
    public const string Grid = "grid";
    public const string Standard = "standard";
    public const string Id68 = "id68";
    public const string Id44 = "id44";

    /// <summary>
    /// An unknown kind is shown as its raw key rather than failing.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Strip => "Photo Strips (2×6)",
        Grid => "Photo Grid",
        Standard => "Standard (6×4)",
        Id68 => "Photo 6×8",
        Id44 => "Single Photo 4×4",
        _ => kind
    };

    /// <summary>
    /// The report lists lines in this order. A kind missing from this array gets no cost, revenue
    /// or line, but its prints still count in TotalPrints.
    /// </summary>
    public static readonly string[] All = { Strip, Grid, Standard, Id68, Id44 };
}

/// <summary>Label for the sheet the operator has to load.</summary>
public static class MediaTypes
{
    public const string M4x6 = "4x6";
    public const string M6x8 = "6x8";
    /// <summary>
    /// Any value other than 6x8, including null, is labelled 4×6.
    /// </summary>
    public static string Label(string media) => media == M6x8 ? "6×8" : "4×6";
}

/// <summary>
/// Monetary values: a format-independent parser (accepts 7.5, 7,5 and 1.234,56)
/// and formatting/editing aids.
/// </summary>
public static class Money
{
    public static decimal Parse(string? text, decimal fallback = 0m)
    {
        return ParseOptional(text) ?? fallback;
    }

    /// <summary>Parses a currency value, or null when it's empty/invalid.</summary>
    public static decimal? ParseOptional(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Currency symbols, spaces and letters are dropped first, so "R$ 7,50" becomes "7,50".
        var filtered = new string(text.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray());
        if (filtered.Length == 0) return null;

        // In case both separators appear, the last one is the decimal separator.
        var lastDot = filtered.LastIndexOf('.');
        var lastComma = filtered.LastIndexOf(',');
        // When both separators appear, the last one is the decimal point. "1.234,56" and
        // "1,234.56" both become 1234.56.
        if (lastDot >= 0 && lastComma >= 0)
            filtered = lastComma > lastDot
                ? filtered.Replace(".", "").Replace(',', '.')
                : filtered.Replace(",", "");
        else
            filtered = filtered.Replace(',', '.');

        return decimal.TryParse(filtered, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// The amount always has exactly two decimals and culture group separators. Format(1234.5m,
    /// "R$") gives "R$ 1,234.50" in en-US.
    /// </summary>
    public static string Format(decimal value, string symbol)
    {
        // The currency symbol is user-defined; the amount is displayed using the
        // operating system culture.
        var amount = value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        return string.IsNullOrWhiteSpace(symbol) ? amount : symbol + " " + amount;
    }

    /// <summary>Numeric representation for editing, using the user's culture.</summary>
    public static string Edit(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Editing a value that may be empty.</summary>
    public static string EditOptional(decimal? value) => value is null ? string.Empty : Edit(value.Value);
}

/// <summary>
/// Costs (what the print costs us) and prices (what the customer pays) per print
/// style (<see cref="PrintKinds"/>). The base cost of a sheet varies with the media
/// type (4×6 or 6×8); an optional per-sheet cost override per style ignores the
/// sheet type (leave it empty → use the base).
/// </summary>
public class FinanceSettings
{
    /// <summary>Cost of a sheet loaded as 4×6.</summary>
    public decimal Cost4x6 { get; set; }
    /// <summary>Cost of a sheet loaded as 6×8.</summary>
    public decimal Cost6x8 { get; set; }

    /// <summary>Sheet cost override per style; null → base by media type.</summary>
    public decimal? CostOverrideStrip { get; set; }
    /// <summary>
    /// These are sheet costs that apply to every media type for the style.
    /// </summary>
    public decimal? CostOverrideGrid { get; set; }
    public decimal? CostOverrideStandard { get; set; }
    public decimal? CostOverrideId68 { get; set; }
    public decimal? CostOverrideId44 { get; set; }

    public string CurrencySymbol { get; set; } = "R$";

    /// <summary>Revenue price per print of each style.</summary>
    public decimal PriceStrip { get; set; }
    public decimal PriceGrid { get; set; }
    public decimal PriceStandard { get; set; }
    public decimal PriceId68 { get; set; }
    public decimal PriceId44 { get; set; }

    /// <summary>Flat fee and extra costs applied to a newly started event.</summary>
    public decimal DefaultFlatFee { get; set; }
    public decimal DefaultExtraCosts { get; set; }

    /// <summary>Cost of a sheet by media type (null/default → <see cref="MediaTypes.M4x6"/>).</summary>
    public decimal SheetCost(string? media) => media == MediaTypes.M6x8 ? Cost6x8 : Cost4x6;

    /// <summary>Sheet cost override per style; null → none (use the base by media type).</summary>
    public decimal? CostOverride(string kind) => kind switch
    {
        PrintKinds.Strip => CostOverrideStrip,
        PrintKinds.Grid => CostOverrideGrid,
        PrintKinds.Standard => CostOverrideStandard,
        PrintKinds.Id68 => CostOverrideId68,
        PrintKinds.Id44 => CostOverrideId44,
        _ => null,
    };

    /// <summary>Effective sheet cost for a style + sheet type (override wins; if none, the base by media type).</summary>
    public decimal CostFor(string kind, string? media) => CostOverride(kind) ?? SheetCost(media);

    /// <summary>Price per print of a style; an unknown style has no unit price.</summary>
    public decimal PriceFor(string kind) => kind switch
    {
        PrintKinds.Strip => PriceStrip,
        PrintKinds.Grid => PriceGrid,
        PrintKinds.Standard => PriceStandard,
        PrintKinds.Id68 => PriceId68,
        PrintKinds.Id44 => PriceId44,
        _ => 0m,
    };

    /// <summary>
    /// A shallow copy is enough here because every property is a decimal, a nullable decimal or a
    /// string.
    /// </summary>
    public FinanceSettings Clone() => (FinanceSettings)MemberwiseClone();
}

/// <summary>An event with its sheet and print count.</summary>
public class EventRecord
{
    /// <summary>Count per "kind|media" key (e.g., "strip|4x6").</summary>
    public Dictionary<string, int> Counts { get; set; } = new();
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime? EndedAt { get; set; }
    public decimal FlatFee { get; set; }
    public decimal ExtraCosts { get; set; }

    /// <summary>Free-text notes about the event (displayed on the report).</summary>
    public string Notes { get; set; } = "";
    /// <summary>Prices and costs frozen at the moment the event starts.</summary>
    public FinanceSettings Pricing { get; set; } = new();

    /// <summary>
    /// Kind and media must not contain '|'. CountFor, SheetsFor and ComputeTotals split keys on it.
    /// </summary>
    public static string Key(string kind, string media) => kind + "|" + media;

    public void AddPrint(string kind, string media)
    {
        var key = Key(kind, media);
        Counts[key] = Counts.TryGetValue(key, out var c) ? c + 1 : 1;
    }

    public int CountFor(string kind)
    {
        var total = 0;
        foreach (var (k, v) in Counts)
            if (k.StartsWith(kind + "|", StringComparison.Ordinal)) total += v;
        return total;
    }

    /// <summary>Number of prints made on a given media type.</summary>
    public int SheetsFor(string media)
    {
        var total = 0;
        foreach (var (k, v) in Counts)
            if (k.EndsWith("|" + media, StringComparison.Ordinal)) total += v;
        return total;
    }

    public int TotalPrints => Counts.Values.Sum();
    /// <summary>
    /// While the event is running, the duration keeps growing against the current clock.
    /// </summary>
    public TimeSpan Duration => (EndedAt ?? DateTime.Now) - StartedAt;
}

/// <summary>Print display line for the report (one per print style used).</summary>
  public class EventLine
  {
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    public int Count { get; init; }
    public decimal Cost { get; init; }
    public decimal Revenue { get; init; }
    public decimal Profit => Revenue - Cost;
}

/// <summary>Totals for an event.</summary>
public class EventTotals
{
    public int TotalPrints { get; init; }
    public int Sheets4x6 { get; init; }
    public int Sheets6x8 { get; init; }
    public decimal MediaCost { get; init; }
    public decimal ExtraCosts { get; init; }
    public decimal TotalCost => MediaCost + ExtraCosts;
    public decimal PrintsRevenue { get; init; }
    public decimal FlatFee { get; init; }
    public decimal TotalRevenue => PrintsRevenue + FlatFee;
    public decimal Profit => TotalRevenue - TotalCost;
    /// <summary>
    /// Only media cost is used here, with no extra costs. ProfitPerPrint uses full profit. With
    /// media 20, extras 30, revenue 100 and 10 prints, this gives 2 per print, profit 50, 5 profit
    /// per print and a 50% margin.
    /// </summary>
    public decimal CostPerPrint => TotalPrints <= 0 ? 0m : MediaCost / TotalPrints;
    public decimal ProfitPerPrint => TotalPrints <= 0 ? 0m : Profit / TotalPrints;
    /// <summary>
    /// The margin is 0 when there is no revenue and negative on a loss.
    /// </summary>
    public double MarginPercent => TotalRevenue <= 0 ? 0 : (double)(Profit / TotalRevenue) * 100.0;
    public List<EventLine> Lines { get; init; } = new();
}

/// <summary>Persisted finance data: settings, running event and history.</summary>
public class FinanceData
{
    public FinanceSettings Settings { get; set; } = new();
    public EventRecord? CurrentEvent { get; set; }
    public List<EventRecord> History { get; set; } = new();
}

/// <summary>Manages the event ledger (costs, prices, current event, history) in finance.json.</summary>
  public class FinanceManager
  {
    private const int MaxHistory = 200;
    private readonly string _financePath;
    private readonly object _lock = new();
    private FinanceData _data = new();
    private readonly Action<string> _logger;
    // Set when finance.json exists but could not be loaded; the next save keeps a copy first.
    private bool _keepUnreadableFile;

    public event EventHandler? Changed;

    public FinanceManager(Action<string> logger)
    {
        _logger = logger;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxleraPrintServer");
        Directory.CreateDirectory(dir);
        _financePath = Path.Combine(dir, "finance.json");
        Load();
    }

    public FinanceSettings Settings
    {
        // This returns the stored settings object itself, not a copy.
        get { lock (_lock) return _data.Settings; }
    }

    public EventRecord? CurrentEvent
    {
        get { lock (_lock) return _data.CurrentEvent; }
    }

    public IReadOnlyList<EventRecord> History
    {
        // The list is a snapshot, but the records inside it are the live instances.
        get { lock (_lock) return [.. _data.History]; }
    }

    public bool HasActiveEvent
    {
        get { lock (_lock) return _data.CurrentEvent is not null; }
    }

    public string CurrencySymbol
    {
        get { lock (_lock) return _data.Settings.CurrencySymbol; }
    }

    public void Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_financePath))
                {
                    var json = File.ReadAllText(_financePath);
                    var d = JsonSerializer.Deserialize<FinanceData>(json);
                    if (d is not null)
                    {
                        // JSON with null or missing sections would otherwise leave these
                        // properties null.
                        d.Settings ??= new FinanceSettings();
                        d.History ??= new List<EventRecord>();
                        _data = d;
                        _logger("[FINANCE] Finance data loaded");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to load finance data: {ex.Message}");
                _keepUnreadableFile = File.Exists(_financePath);
            }

            // Any read or parse failure falls back to defaults. The next save first copies the
            // unreadable file aside, so its settings and history are not lost.
            _data = new FinanceData();
            _logger("[FINANCE] Using default finance data");
        }
    }

    /// <summary>
    /// Call this only while holding _lock. Errors are logged rather than thrown, so memory and file
    /// can diverge.
    /// </summary>
    private void SaveLocked()
    {
        try
        {
            if (_keepUnreadableFile && File.Exists(_financePath))
            {
                // Throws while the file is still locked, so it is not overwritten either.
                File.Copy(_financePath, $"{_financePath}.{DateTime.Now:yyyyMMdd-HHmmss}.bak");
                _logger("[FINANCE] Unreadable finance data kept as a .bak copy");
            }
            _keepUnreadableFile = false;
            var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_financePath, json);
        }
        catch (Exception ex)
        {
            _logger($"[ERROR] Failed to save finance data: {ex.Message}");
        }
    }

    public void Save() { lock (_lock) SaveLocked(); }

    public void UpdateSettings(FinanceSettings settings)
    {
        lock (_lock)
        {
            _data.Settings = settings;
            // A running event takes the new costs/prices only while it has no prints yet; once
            // prints are recorded its pricing stays frozen, so they are never repriced.
            if (_data.CurrentEvent is { TotalPrints: 0 } ev)
                ev.Pricing = settings.Clone();
            SaveLocked();
        }
        // Raised after the lock is released so handlers never run while holding it.
        RaiseChanged();
    }

    public EventRecord StartEvent(string? name = null)
    {
        var ev = StartEventLocked(name);
        RaiseChanged();
        return ev;
    }

    /// <summary>Does the actual event start; the caller is responsible for <see cref="RaiseChanged"/>.</summary>
    private EventRecord StartEventLocked(string? name)
    {
        lock (_lock)
        {
            // The lock is re-entrant, so this nested call is fine. The closed event moves to
            // history, and only one Changed is raised, by the caller.
            if (_data.CurrentEvent is not null) EndEventLocked(); // auto-close one that was left running
            var ev = new EventRecord
            {
                Name = string.IsNullOrWhiteSpace(name) ? $"Event {DateTime.Now:dd/MM/yyyy HH:mm}" : name.Trim(),
                StartedAt = DateTime.Now,
                FlatFee = _data.Settings.DefaultFlatFee,
                ExtraCosts = _data.Settings.DefaultExtraCosts,
                Pricing = _data.Settings.Clone(),
            };
            _data.CurrentEvent = ev;
            _logger($"[FINANCE] Event started: {ev.Name}");
            SaveLocked();
            return ev;
        }
    }

    public EventRecord? EndEvent()
    {
        var ev = EndEventLocked();
        if (ev is not null) RaiseChanged();
        return ev;
    }

    private EventRecord? EndEventLocked()
    {
        lock (_lock)
        {
            var ev = _data.CurrentEvent;
            if (ev is null) return null;
            ev.EndedAt = DateTime.Now;
            _data.CurrentEvent = null;
            // History is newest first. Trimming beyond MaxHistory drops the oldest events.
            _data.History.Insert(0, ev);
            if (_data.History.Count > MaxHistory) _data.History.RemoveRange(MaxHistory, _data.History.Count - MaxHistory);
            var totals = ComputeTotals(ev);
            _logger($"[FINANCE] Event closed: {ev.Name} - {totals.TotalPrints} prints, " +
                    $"cost {Money.Format(totals.TotalCost, ev.Pricing.CurrencySymbol)}, " +
                    $"profit {Money.Format(totals.Profit, ev.Pricing.CurrencySymbol)}");
            SaveLocked();
            return ev;
        }
    }

    public void RecordPrint(string kind, string media)
    {
        lock (_lock)
        {
            // StartEventLocked re-enters the same lock, and its own Changed is replaced by the
            // single one raised below.
            var ev = _data.CurrentEvent ?? StartEventLocked(null); // prints outside an event open one automatically
            ev.AddPrint(kind, media);
            SaveLocked();
        }
        RaiseChanged();
    }

    /// <summary>Edits name, revenue and costs of the running event (values from the UI).</summary>
    public void UpdateCurrentEvent(string? name, decimal flatFee, decimal extraCosts, string? notes = null)
    {
        lock (_lock)
        {
            var ev = _data.CurrentEvent;
            if (ev is null) return;
            // A blank name keeps the old one. Null notes keep the existing text, while an empty
            // string clears it.
            if (!string.IsNullOrWhiteSpace(name)) ev.Name = name.Trim();
            ev.FlatFee = flatFee;
            ev.ExtraCosts = extraCosts;
            if (notes is not null) ev.Notes = notes;
            SaveLocked();
        }
        RaiseChanged();
    }

    public bool DeleteHistoryEvent(string id)
    {
        lock (_lock)
        {
            // An unknown id returns false without saving or raising Changed.
            if (_data.History.RemoveAll(e => e.Id == id) == 0) return false;
            SaveLocked();
        }
        RaiseChanged();
        return true;
    }

    public void ClearHistory()
    {
        lock (_lock)
        {
            _data.History.Clear();
            SaveLocked();
        }
        RaiseChanged();
    }

    /// <summary>Totals for the running event, or null if there's none.</summary>
    public EventTotals? ComputeCurrentTotals()
    {
        // Counts is read under the lock because RecordPrint mutates it.
        lock (_lock)
            return _data.CurrentEvent is { } ev ? ComputeTotals(ev) : null;
    }

    public (string Name, DateTime Start, TimeSpan Duration, decimal Revenue, decimal Costs)? CurrentEventInfo()
    {
        lock (_lock)
        {
            var ev = _data.CurrentEvent;
            if (ev is null) return null;
            return (ev.Name, ev.StartedAt, ev.Duration, ev.FlatFee, ev.ExtraCosts);
        }
    }

    /// <summary>Each style has its own sheet cost, multiplied by the amount printed on each media type.</summary>
    public static EventTotals ComputeTotals(EventRecord record)
    {
        // Records deserialized without Pricing fall back to all-zero costs and prices.
        var pricing = record.Pricing ?? new FinanceSettings();
        decimal mediaCost = 0m, printsRevenue = 0m;
        var lines = new List<EventLine>();
        foreach (var kind in PrintKinds.All)
        {
            int n = 0;
            decimal cost = 0m;
            foreach (var (key, cnt) in record.Counts)
            {
                if (!key.StartsWith(kind + "|", StringComparison.Ordinal)) continue;
                // This is the media part after "kind|". The override, if set, ignores it.
                var media = key[(kind.Length + 1)..];
                n += cnt;
                cost += pricing.CostFor(kind, media) * cnt;
            }
            if (n == 0) continue;
            // The price is per print and does not depend on the media type.
            var revenue = pricing.PriceFor(kind) * n;
            mediaCost += cost;
            printsRevenue += revenue;
            lines.Add(new EventLine { Kind = kind, Label = PrintKinds.Label(kind), Count = n, Cost = cost, Revenue = revenue });
        }
        return new EventTotals
        {
            TotalPrints = record.TotalPrints,
            Sheets4x6 = record.SheetsFor(MediaTypes.M4x6),
            Sheets6x8 = record.SheetsFor(MediaTypes.M6x8),
            MediaCost = mediaCost,
            ExtraCosts = record.ExtraCosts,
            PrintsRevenue = printsRevenue,
            FlatFee = record.FlatFee,
            Lines = lines,
        };
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
