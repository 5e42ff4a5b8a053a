using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace TranscodeDoctor.Core;

/// <summary>Raportul ultimei rulări: mediul, rezultatele testelor și recomandarea.</summary>
public sealed class DoctorReport
{
    /// <summary>idle înainte de prima rulare, running în timpul ei, done după.</summary>
    public string State { get; set; } = "idle";

    public EnvironmentCheck Environment { get; set; } = new();

    public List<TestResult> Results { get; set; } = [];

    /// <summary>Recomandarea; null până se termină o rulare.</summary>
    public Recommendation? Recommendation { get; set; }

    /// <summary>Câte fluxuri simultane ar duce codarea recomandată.</summary>
    public int EstimatedStreams { get; set; }
}

/// <summary>
/// Rulează testele hardware pe serverul real, ține raportul și aplică sau anulează recomandarea
/// în setările de codare ale serverului.
/// </summary>
public sealed class Doctor
{
    static readonly TimeSpan SampleTimeout = TimeSpan.FromMinutes(10);
    static readonly TimeSpan TestTimeout = TimeSpan.FromMinutes(1);
    readonly IServerConfigurationManager _config;
    readonly ILogger<Doctor> _logger;
    readonly object _gate = new();
    // A finished report replaces the old one whole, so readers never see a half-filled list.
    volatile DoctorReport _report = new();
    Task _run = Task.CompletedTask;

    public Doctor(IServerConfigurationManager config, ILogger<Doctor> logger)
    {
        _config = config;
        _logger = logger;
    }

    public DoctorReport Report => _report;

    static string BackupPath => Path.Combine(Plugin.Instance!.StoreDirectory, "encoding-backup.json");

    /// <summary>Pornește o rulare în fundal; cât timp una merge, întoarce doar sarcina ei.</summary>
    public Task Start()
    {
        lock (_gate)
        {
            if (_report.State == "running") return _run;
            _report = new DoctorReport { State = "running" };
            return _run = Task.Run(RunAll);
        }
    }

    void RunAll()
    {
        var report = new DoctorReport { State = "done" };
        string? node = null;
        try
        {
            string ffmpeg = _config.GetEncodingOptions().EncoderAppPath;
            report.Environment = HardwareTests.CheckEnvironment(ffmpeg);
            if (report.Environment.FfmpegFound)
            {
                string samples = Path.Combine(Plugin.Instance!.StoreDirectory, "samples");
                Directory.CreateDirectory(samples);
                foreach (var (file, args) in HardwareTests.SampleCommands(samples))
                {
                    string path = Path.Combine(samples, file);
                    // A sample that failed or timed out is not kept half-written.
                    if (!File.Exists(path) && HardwareTests.Run(ffmpeg, args, SampleTimeout).Exit != 0) File.Delete(path);
                }

                node = report.Environment.RenderNodes.Except(report.Environment.RenderNodesDenied).FirstOrDefault();
                foreach (var method in HardwareTests.Methods)
                    foreach (var test in HardwareTests.Cases)
                        report.Results.Add(RunTest(ffmpeg, method, test, samples, node));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Transcode Doctor: rularea testelor a eșuat");
        }
        report.Recommendation = Recommender.Recommend(report.Results, node);
        report.EstimatedStreams = Recommender.EstimatedStreams(report.Recommendation.EncodeSpeed);
        _report = report;
    }

    static TestResult RunTest(string ffmpeg, AccelMethod method, TestCase test, string samples, string? node)
    {
        var result = new TestResult { Method = method.Id, Test = test.Id };
        if (test.Sample is not null && !File.Exists(Path.Combine(samples, test.Sample)))
        {
            result.Skipped = true;
            return result;
        }
        var (exit, output) = HardwareTests.Run(ffmpeg, HardwareTests.TestArguments(method, test, samples, node), TestTimeout);
        result.Ok = exit == 0;
        result.Speed = HardwareTests.ParseSpeed(output);
        result.Error = result.Ok ? null : HardwareTests.ErrorTail(output);
        return result;
    }

    /// <summary>Scrie recomandarea în setările de codare, după o copie a celor de acum.</summary>
    public void Apply()
    {
        var report = _report;
        var rec = report.Recommendation!;
        EncodingOptions options = _config.GetEncodingOptions();
        Directory.CreateDirectory(Plugin.Instance!.StoreDirectory);
        File.WriteAllText(BackupPath, JsonSerializer.Serialize(options));

        var skipped = report.Results.Where(r => r.Skipped)
            .Select(r => HardwareTests.Cases.First(c => c.Id == r.Test).Codec);
        options.HardwareAccelerationType = Enum.Parse<HardwareAccelerationType>(rec.Method);
        options.HardwareDecodingCodecs = Recommender.DecodingToApply(rec.DecodingCodecs, options.HardwareDecodingCodecs, skipped);
        options.EnableDecodingColorDepth10Hevc = rec.Hevc10Bit;
        options.EnableHardwareEncoding = rec.HardwareEncoding;
        options.AllowHevcEncoding = rec.HevcEncoding;
        if (rec.Device is not null) options.VaapiDevice = rec.Device;
        _config.SaveConfiguration("encoding", options);
    }

    /// <summary>Pune înapoi setările de dinaintea lui Apply; false dacă nu există copie.</summary>
    public bool Revert()
    {
        if (!File.Exists(BackupPath)) return false;
        var options = JsonSerializer.Deserialize<EncodingOptions>(File.ReadAllText(BackupPath))!;
        _config.SaveConfiguration("encoding", options);
        File.Delete(BackupPath);
        return true;
    }
}
