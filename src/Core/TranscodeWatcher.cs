using System.Collections.Concurrent;
using System.Text.Json;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Common.Configuration;
using Jellyfin.Database.Implementations.Entities;

namespace TranscodeDoctor.Core;

/// <summary>O transcodare care s-a întâmplat: cine, ce, de ce și cum.</summary>
public sealed class TranscodeEntry
{
    public DateTimeOffset At { get; set; }
    public string User { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
    public string[] Reasons { get; set; } = [];
    public string Hardware { get; set; } = "none";
    /// <summary>codec video, rezoluție, codec audio ale ieșirii transcodării.</summary>
    public string Output { get; set; } = string.Empty;
    public bool Video { get; set; }
    public bool CpuFallback { get; set; }
    public float? Framerate { get; set; }
}

/// <summary>
/// Urmărește pe server transcodările care se întâmplă: le trece în istoric, și alertează când
/// sunt pe procesor deși accelerarea e configurată.
///
/// Ce spune Jellyfin despre o sesiune e TranscodingInfo: ce codecuri se transcodează, cu ce
/// accelerare merge, dacă e video direct sau nu. Motivele vin ca nume de enum, așa cum
/// le dă și panoul web.
/// </summary>
public sealed class TranscodeWatcher : IHostedService, IDisposable
{
    /// <summary>
    /// Newest entries are kept first; anything past 500 is cut on each Add.
    /// </summary>
    internal const int MaxHistory = 500;
    /// <summary>
    /// Static, so the dedup keys are shared by all instances and persist for the process lifetime.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTimeOffset> Seen = new(StringComparer.Ordinal);
    static readonly object HistoryGate = new();
    /// <summary>
    /// Loaded lazily from disk once; afterwards the in-memory list is the source and the file is
    /// only written.
    /// </summary>
    static List<TranscodeEntry>? _history;
    readonly ISessionManager _sessions;
    readonly IServerConfigurationManager _config;
    readonly IActivityManager _activity;
    readonly ILogger<TranscodeWatcher> _logger;
    Timer? _timer;

    public TranscodeWatcher(ISessionManager sessions, IServerConfigurationManager config, IActivityManager activity, ILogger<TranscodeWatcher> logger)
    {
        _sessions = sessions;
        _config = config;
        _activity = activity;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // La fiecare 15 secunde, ce sesiuni transcodează acum.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stops further ticks without disposing; Dispose releases the timer.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public void Dispose() => _timer?.Dispose();

    void Tick()
    {
        // Without a full license nothing is recorded or alerted.
        if (!Licensing.LicenseGate.AllowsFull) return;
        try
        {
            // Read once per tick, so a settings change applies from the next tick.
            bool configured = _config.GetEncodingOptions().HardwareAccelerationType != MediaBrowser.Model.Entities.HardwareAccelerationType.none;

            foreach (var session in _sessions.Sessions)
            {
                var info = session.TranscodingInfo;
                // PlaybackProgress vine de la fiecare câteva secunde, aceeași transcodare nu
                // trebuie anunțată de mii de ori.
                string key = session.Id + "|" + session.NowPlayingItem?.Id + "|" + session.PlayState?.MediaSourceId;
                // TryAdd fails for a key already seen, so each transcode is recorded and alerted
                // only once while its key is kept.
                if (info is null || session.NowPlayingItem is null || string.IsNullOrEmpty(key) || !Seen.TryAdd(key, DateTimeOffset.UtcNow))
                    continue;

                var entry = Describe(
                    session.UserName ?? string.Empty,
                    session.Client ?? string.Empty,
                    session.DeviceName ?? string.Empty,
                    session.NowPlayingItem.Name ?? string.Empty,
                    info,
                    configured);
                Add(entry);

                if (entry.CpuFallback)
                {
                    // Alerts default to on when the plugin instance is missing.
                    if (Plugin.Instance?.Configuration.AlertCpuFallback ?? true)
                    {
                        _logger.LogWarning("Transcode Doctor: {Item} pentru {User} se transcodează pe procesor deși accelerarea e configurată",
                            entry.Item, entry.User);
                        // Tabelul Activity e al Jellyfin, apare și în panou, nu e o tabelă nouă.
                        _activity.CreateAsync(new ActivityLog(
                            $"Transcode Doctor: {entry.Item} se transcodează pe procesor (accelerarea hardware nu a fost folosită)",
                            nameof(TranscodeDoctor),
                            Guid.Empty)
                        {
                            ShortOverview = $"{entry.User} · {entry.Client}",
                            LogSeverity = LogLevel.Warning,
                        });
                    }
                }
            }

            // Cheile mai vechi de 12 ore se uită.
            foreach (string old in Seen.Where(p => DateTimeOffset.UtcNow - p.Value > TimeSpan.FromHours(12)).Select(p => p.Key).ToList())
                Seen.TryRemove(old, out _);
        }
        catch (Exception e)
        {
            // Any failure only skips this tick; the timer keeps running.
            _logger.LogDebug(e, "Transcode Doctor: tic eșuat");
        }
    }

    /// <summary>Ce transcodare descrie o sesiune Jellyfin.</summary>
    internal static TranscodeEntry Describe(string user, string client, string device, string item, TranscodingInfo info, bool accelerationConfigured)
    {
        // TranscodeReasons is a flags enum; with no flags its text is "0", filtered out below.
        var reasons = Reasons.Names(info.TranscodeReasons.ToString());
        string accel = info.HardwareAccelerationType?.ToString().ToLowerInvariant() ?? "none";
        // Only a transcoded video stream counts; audio-only transcodes (no video codec) never raise CPU fallback.
        bool video = !info.IsVideoDirect && !string.IsNullOrEmpty(info.VideoCodec);
        return new TranscodeEntry
        {
            At = DateTimeOffset.UtcNow,
            User = user,
            Client = client,
            Device = device,
            Item = item,
            Reasons = [.. reasons.Where(r => r != "0")],
            Video = video,
            Hardware = accel,
            // CPU pe video, cu accelerare configurată, de asta e alertă.
            CpuFallback = video && accelerationConfigured && accel == "none",
            Framerate = info.Framerate,
            Output = string.Join(" ", new[]
            {
                info.VideoCodec,
                info.Width is int w && info.Height is int h ? $"{w}x{h}" : null,
                info.AudioCodec,
            }.Where(s => !string.IsNullOrEmpty(s))),
        };
    }

    public static IReadOnlyList<TranscodeEntry> History(int count)
    {
        // Copies under the lock so callers never enumerate the shared list while Add changes it.
        lock (HistoryGate) return [.. LoadHistory().Take(count)];
    }

    static void Add(TranscodeEntry entry)
    {
        lock (HistoryGate)
        {
            var all = LoadHistory();
            all.Insert(0, entry);
            if (all.Count > MaxHistory) all.RemoveRange(MaxHistory, all.Count - MaxHistory);
            try
            {
                string? path = HistoryPath;
                // Without the plugin instance the entry stays only in memory.
                if (path is null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to .tmp and then moving over the target keeps a crash from leaving a
                // half-written history.json.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(all));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    static string? HistoryPath => Plugin.Instance is { } p ? Path.Combine(p.StoreDirectory, "history.json") : null;

    static List<TranscodeEntry> LoadHistory()
    {
        if (_history is not null) return _history;
        try
        {
            string? path = HistoryPath;
            // A file holding JSON null gives an empty list instead of null.
            _history = path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize<List<TranscodeEntry>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or corrupt history starts empty and is overwritten on the next Add.
            _history = [];
        }
        return _history;
    }
}
