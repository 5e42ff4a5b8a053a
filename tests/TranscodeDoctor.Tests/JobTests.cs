/*
 * Drives the plug-in through the host that JellyfinHost builds and ServerFixture shares across the
 * "server" collection. Every test therefore sees one static Plugin.Instance, one Doctor singleton
 * and one encoding options object held by the configuration substitute. The fixture has already
 * awaited a full Doctor run with the real ffmpeg, so the report and Apply tests read that result
 * instead of starting their own. Tests that need a different environment build their own Doctor,
 * so the shared report stays untouched.
 */
using System.Text.Json;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Session;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using TranscodeDoctor.Core;

namespace TranscodeDoctor.Tests;

/// <summary>One test for each thing the plug-in does, through the plug-in as the stand-in server joins it.</summary>
[Collection("server")]
public sealed class JobTests(ServerFixture server)
{
    [Fact]
    public void PluginLoadsIntoTheServer()
    {
        // The Plugin constructor sets Instance while JellyfinHost.Build runs, so it is not null
        // here.
        var plugin = Plugin.Instance!;
        Assert.StartsWith(server.DataFolder, plugin.StoreDirectory);
        // The file exists even in a fresh data folder because Build reads plugin.Configuration
        // before the host starts.
        Assert.True(File.Exists(plugin.ConfigurationFilePath));
        Assert.True(plugin.Configuration.AlertCpuFallback);
        // TranscodeWatcher is in the container only because Build calls
        // PluginServiceRegistrator.RegisterServices.
        Assert.Contains(server.App.Services.GetServices<IHostedService>(), s => s is TranscodeWatcher);
    }

    [Fact]
    public async Task EveryActionAnswers402WithoutAFullLicence()
    {
        // The fixture binds port 0, so the OS picks a free port; after StartAsync, Urls holds the
        // address that was actually bound.
        using var http = new HttpClient { BaseAddress = new Uri(server.App.Urls.First()) };
        // LicenseGate.Mode is fixed at None, so AllowsFull is false and each action, query string
        // included, is expected to refuse with 402.
        foreach (var (method, action) in new[] { ("POST", "Run"), ("GET", "Report"), ("GET", "Problems?lang=ro"), ("POST", "Apply"), ("POST", "Revert"), ("GET", "History?lang=en&limit=20") })
        {
            var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), "/TranscodeDoctor/" + action));
            Assert.Equal(402, (int)response.StatusCode);
        }
    }

    [Fact]
    public void RunWithTheRealFfmpegReportsEveryTestAndRecommendsTheCpu()
    {
        // This is the report of the run the fixture awaited, not a new run.
        var report = server.Doctor.Report;
        Assert.Equal("done", report.State);
        Assert.True(report.Environment.FfmpegFound);
        // RunAll adds one result for each method and each case once ffmpeg is found, so the count
        // is the product.
        Assert.Equal(HardwareTests.Methods.Length * HardwareTests.Cases.Length, report.Results.Count);
        // Every sample was made, so no case is skipped; there is no GPU here, so every test fails.
        Assert.All(report.Results, r => Assert.True(!r.Skipped && !r.Ok && !string.IsNullOrEmpty(r.Error)));
        Assert.Equal(("none", "CPU"), (report.Recommendation!.Method, report.Recommendation.MethodName));
        // With every test failed, the recommendation has no encode speed, and a null speed gives 0
        // streams.
        Assert.Equal(0, report.EstimatedStreams);
    }

    [Fact]
    public async Task RunWithoutFfmpegEndsDoneAndProblemsNameThePath()
    {
        // This Doctor is private to the test, so its run leaves the shared server's report alone.
        var config = Substitute.For<IServerConfigurationManager>();
        // The same configuration key the host substitutes; the path points nowhere, so
        // CheckEnvironment finds no ffmpeg.
        config.GetConfiguration("encoding").Returns(new EncodingOptions { EncoderAppPath = "/missing/ffmpeg" });
        var doctor = new Doctor(config, NullLogger<Doctor>.Instance);
        Assert.Equal("idle", doctor.Report.State);

        // Start returns the Task.Run of RunAll, so awaiting it waits until the finished report
        // replaces the running one.
        await doctor.Start();

        Assert.Equal("done", doctor.Report.State);
        // With FfmpegFound false, the sample and test loops are skipped, yet RunAll still writes a
        // done report with a recommendation.
        Assert.Empty(doctor.Report.Results);
        Assert.Equal("none", doctor.Report.Recommendation!.Method);
        // The first problem must name the configured path, so the user can see which file is
        // missing.
        Assert.Contains(Recommender.Problems(doctor.Report.Environment, "jellyfin"), p => p.En.Contains("/missing/ffmpeg"));
    }

    [Fact]
    public void ApplyWritesTheRecommendationAndRevertPutsBackTheSettings()
    {
        // The substitute returns the object it holds, so these changes are exactly what Apply
        // reads and backs up.
        var options = server.Encoding;
        options.HardwareAccelerationType = HardwareAccelerationType.vaapi;
        options.HardwareDecodingCodecs = ["h264", "VC1"];
        options.EnableHardwareEncoding = true;

        // Apply serializes these changed options to encoding-backup.json before it overwrites them
        // with the recommendation.
        server.Doctor.Apply();
        var applied = server.Encoding;
        // The shared run recommended none, so Enum.Parse turns it into
        // HardwareAccelerationType.none.
        Assert.Equal(HardwareAccelerationType.none, applied.HardwareAccelerationType);
        // h264 was tested and failed, so it goes; VC-1 cannot be tested, so the user's choice stays.
        Assert.Equal(["VC1"], applied.HardwareDecodingCodecs);
        Assert.False(applied.EnableHardwareEncoding);

        // Revert restores the backup taken inside Apply and deletes it, so the second Revert below
        // finds no file and returns false.
        Assert.True(server.Doctor.Revert());
        var reverted = server.Encoding;
        Assert.Equal(HardwareAccelerationType.vaapi, reverted.HardwareAccelerationType);
        Assert.Equal(["h264", "VC1"], reverted.HardwareDecodingCodecs);
        Assert.True(reverted.EnableHardwareEncoding);
        Assert.False(server.Doctor.Revert());
    }

    [Fact]
    public void HistoryReadsTheStoreNewestFirstAndExplainsReasons()
    {
        Directory.CreateDirectory(Plugin.Instance!.StoreDirectory);
        TranscodeEntry[] stored = [new() { Item = "newest" }, new() { Item = "middle" }, new() { Item = "oldest" }];
        // The file is written whole, and the stored order is newest first.
        File.WriteAllText(Path.Combine(Plugin.Instance.StoreDirectory, "history.json"), JsonSerializer.Serialize(stored));

        // With a limit of 2, the first two entries come back in stored order, and the oldest entry
        // is dropped.
        Assert.Equal(["newest", "middle"], TranscodeWatcher.History(2).Select(e => e.Item));
        // true picks the Romanian text and false the English one.
        Assert.StartsWith("Aplicația nu redă codecul video", Reasons.Explain("VideoCodecNotSupported", true));
        Assert.StartsWith("The app cannot play the video codec", Reasons.Explain("VideoCodecNotSupported", false));
        // An unknown reason name comes back unchanged.
        Assert.Equal("SomeNewReason", Reasons.Explain("SomeNewReason", true));
    }

    [Fact]
    public void DescribeRecordsReasonsOutputAndCpuFallback()
    {
        var info = new TranscodingInfo
        {
            TranscodeReasons = TranscodeReason.ContainerNotSupported | TranscodeReason.VideoCodecNotSupported,
            VideoCodec = "h264", Width = 1920, Height = 1080, AudioCodec = "aac",
        };
        var entry = TranscodeWatcher.Describe("ana", "Web", "Firefox", "Film", info, true);
        // Both flags of the combined value come back as separate names, in this order.
        Assert.Equal(["ContainerNotSupported", "VideoCodecNotSupported"], entry.Reasons);
        // Output joins video codec, width x height and audio codec with spaces.
        Assert.Equal("h264 1920x1080 aac", entry.Output);
        // The final argument says acceleration is configured; the info has no hardware type while
        // video is transcoded, so this counts as a CPU fallback.
        Assert.True(entry.Video && entry.CpuFallback);
        // With acceleration not configured, the same transcode is no fallback.
        Assert.False(TranscodeWatcher.Describe("ana", "Web", "Firefox", "Film", info, false).CpuFallback);

        info.HardwareAccelerationType = HardwareAccelerationType.vaapi;
        var onGpu = TranscodeWatcher.Describe("ana", "Web", "Firefox", "Film", info, true);
        Assert.Equal("vaapi", onGpu.Hardware);
        Assert.False(onGpu.CpuFallback);

        info.HardwareAccelerationType = null;
        info.IsVideoDirect = true;
        info.TranscodeReasons = 0;
        var videoCopied = TranscodeWatcher.Describe("ana", "Web", "Firefox", "Film", info, true);
        // Copied video with no reasons is not a fallback, even though acceleration is configured
        // and no hardware type is set.
        Assert.False(videoCopied.CpuFallback);
        Assert.Empty(videoCopied.Reasons);

        // Music: no video stream, so Jellyfin reports no video codec and IsVideoDirect false.
        var music = new TranscodingInfo { AudioCodec = "mp3", TranscodeReasons = TranscodeReason.AudioCodecNotSupported };
        var audioOnly = TranscodeWatcher.Describe("ana", "Web", "Firefox", "Cântec", music, true);
        // With no video stream there is no video transcode, so there can be no fallback.
        Assert.False(audioOnly.Video || audioOnly.CpuFallback);
    }
}
