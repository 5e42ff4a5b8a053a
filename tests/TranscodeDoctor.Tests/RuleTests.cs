/*
 * Checks the pure rules that the jobs rest on, with no server and no ffmpeg. The rules are the
 * recommendation picked from test results, the decoding list merged with the user's, the stream
 * estimate from encode speed, the ffmpeg arguments built for each method, parsing of ffmpeg
 * output, reason names, and the environment problems in both languages. Each test feeds hand-made
 * input and states the exact expected output, so the cases below double as worked examples of each
 * rule.
 */
using TranscodeDoctor.Core;

namespace TranscodeDoctor.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Builds a passing result; Skipped stays false and Error stays null.
    /// </summary>
    static TestResult Passed(string method, string test, double? speed = null) => new() { Method = method, Test = test, Ok = true, Speed = speed };

    [Fact]
    public void RecommendNeedsEncodeH264AndTakesTheMostPasses()
    {
        // Passes counted: nvenc 3 but no encode-h264, qsv 1, vaapi 3. Without an encode-h264 pass
        // nvenc is out, so vaapi wins.
        TestResult[] results =
        [
            // nvenc decodes much but cannot encode, so it cannot win.
            Passed("nvenc", "decode-h264"), Passed("nvenc", "decode-hevc"), Passed("nvenc", "decode-av1"),
            new() { Method = "nvenc", Test = "encode-h264", Error = "no device" },
            Passed("qsv", "encode-h264"),
            Passed("vaapi", "encode-h264", 5.3), Passed("vaapi", "decode-h264"), Passed("vaapi", "decode-hevc10"),
        ];
        var rec = Recommender.Recommend(results, "/dev/dri/renderD128");
        Assert.Equal(("vaapi", "VA-API (Intel / AMD)"), (rec.Method, rec.MethodName));
        // Only decode-h264 maps to a codec here, because decode-hevc10 alone adds nothing.
        Assert.Equal(["h264"], rec.DecodingCodecs);
        // HEVC 10-bit counts only with HEVC decoding.
        Assert.False(rec.Hevc10Bit);
        // For vaapi the given render node becomes the device.
        Assert.Equal("/dev/dri/renderD128", rec.Device);
        // The encode speed is taken from the vaapi encode-h264 result.
        Assert.Equal(5.3, rec.EncodeSpeed);
    }

    [Fact]
    public void RecommendTieKeepsListOrderAndNvencHasNoDevice()
    {
        // nvenc and vaapi both have 3 passes including encode-h264; the tie goes to the one listed
        // first.
        TestResult[] results =
        [
            Passed("nvenc", "encode-h264"), Passed("nvenc", "decode-hevc"), Passed("nvenc", "decode-hevc10"),
            Passed("vaapi", "encode-h264"), Passed("vaapi", "decode-h264"), Passed("vaapi", "encode-hevc"),
        ];
        var rec = Recommender.Recommend(results, "/dev/dri/renderD128");
        Assert.Equal("nvenc", rec.Method);
        // nvenc gets no device even though a render node is given.
        Assert.Null(rec.Device);
        // nvenc passed both decode-hevc and decode-hevc10, so 10-bit HEVC is enabled.
        Assert.True(rec.Hevc10Bit);
        // Only vaapi passed encode-hevc, so the winner does not get HEVC encoding.
        Assert.False(rec.HevcEncoding);
    }

    [Fact]
    public void DecodingToApplyKeepsOnlyUntestableAndSkippedUserCodecs()
    {
        // The recommended codecs come first. From the user's list, VC1 stays, av1 stays because it
        // was skipped, and H264, mpeg2video and the lowercase vc1 duplicate are dropped.
        Assert.Equal(["hevc", "h264", "VC1", "av1"],
            Recommender.DecodingToApply(["hevc", "h264"], ["H264", "VC1", "mpeg2video", "av1", "vc1"], ["av1"]));
        // av1 was not skipped here, so it counts as tested and is dropped.
        Assert.Empty(Recommender.DecodingToApply([], ["av1"]));
    }

    /// <summary>
    /// The expected values give 0 for no speed, at least 1 for any speed, and otherwise speed / 2
    /// rounded down, for example 5.3 / 2 = 2.65 gives 2.
    /// </summary>
    [Theory]
    [InlineData(null, 0)]
    [InlineData(0.5, 1)]
    [InlineData(1.5, 1)]
    [InlineData(5.3, 2)]
    public void EstimatedStreamsTakesTwoSpeedUnitsAStream(double? speed, int streams)
        => Assert.Equal(streams, Recommender.EstimatedStreams(speed));

    [Fact]
    public void TestArgumentsInitTheDeviceOfEachMethod()
    {
        TestCase Case(string id) => HardwareTests.Cases.First(c => c.Id == id);
        // Method indices 0, 1 and 2 are nvenc, qsv and vaapi, as the expected arguments show.
        string Args(int method, string test, string? node) => string.Join(' ', HardwareTests.TestArguments(HardwareTests.Methods[method], Case(test), "/s", node));

        // nvenc opens CUDA device 0 and ignores the render node.
        string nvenc = Args(0, "decode-hevc", "/dev/dri/renderD129");
        Assert.Contains("-init_hw_device cuda=cu:0 -filter_hw_device cu", nvenc);
        Assert.Contains("-hwaccel cuda -hwaccel_output_format cuda -i /s/hevc.mkv -f null -", nvenc);

        string qsv = Args(1, "encode-hevc", "/dev/dri/renderD129");
        // qsv is derived from a VA-API device opened on the given node.
        Assert.Contains("-init_hw_device vaapi=va:/dev/dri/renderD129 -init_hw_device qsv=qs@va -filter_hw_device qs", qsv);
        Assert.Contains("-vf format=nv12,hwupload=extra_hw_frames=64 -c:v hevc_qsv -f null -", qsv);

        // With no node, vaapi falls back to /dev/dri/renderD128.
        string vaapi = Args(2, "encode-h264", null);
        Assert.StartsWith("-nostdin -hide_banner -loglevel error -stats -init_hw_device vaapi=va:/dev/dri/renderD128 -filter_hw_device va", vaapi);
        Assert.Contains("-vf format=nv12,hwupload -c:v h264_vaapi", vaapi);
    }

    [Fact]
    public void SpeedAndErrorComeFromFfmpegOutput()
    {
        // Progress lines are split on \r and \n; the last speed wins, and spaces after "=" are
        // allowed.
        Assert.Equal(285.96, HardwareTests.ParseSpeed("frame=1 speed=1.5x\rframe=2 speed= 285.96x\n"));
        Assert.Null(HardwareTests.ParseSpeed("Error opening device"));
        // Blank lines and frame= or size= progress lines are dropped; the rest are joined with " |
        // ".
        Assert.Equal("b | c | d", HardwareTests.ErrorTail("a\nframe= 1\rb\n\nc\r\nsize=1kB\nd\n"));
        // Long output is cut to 400 characters.
        Assert.Equal(400, HardwareTests.ErrorTail(new string('x', 500))!.Length);
        Assert.Equal(string.Empty, HardwareTests.ErrorTail(string.Empty));
    }

    [Fact]
    public void HwaccelsAreTheNamesAfterTheHeader()
    {
        // Only lines after the header count; the blank line and the line with spaces are left out.
        Assert.Equal(["vdpau", "cuda", "vaapi"], HardwareTests.ParseHwaccels("Hardware acceleration methods:\nvdpau\ncuda\n\nvaapi\nsome warning here\n"));
        // Without the header, nothing is read.
        Assert.Empty(HardwareTests.ParseHwaccels("vaapi\n"));
    }

    [Fact]
    public void ReasonNamesAndWhetherTheyTranscodeVideo()
    {
        // Commas and spaces both separate names; the repeated A is dropped and first-seen order is
        // kept.
        Assert.Equal(["A", "B"], Reasons.Names("A, B,A  B"));
        Assert.Empty(Reasons.Names(null));
        // These cases expect a subtitle reason to count as a video transcode, but audio and
        // container reasons alone do not.
        Assert.True(Reasons.VideoIsTranscoded(["AudioCodecNotSupported", "SubtitleCodecNotSupported"]));
        Assert.True(Reasons.VideoIsTranscoded(["VideoLevelNotSupported"]));
        Assert.False(Reasons.VideoIsTranscoded(["AudioCodecNotSupported", "ContainerNotSupported"]));
    }

    [Fact]
    public void ProblemsNameEachEnvironmentFaultInBothLanguages()
    {
        var check = new EnvironmentCheck { FfmpegPath = "/x/ffmpeg", RenderNodesDenied = ["/dev/dri/renderD128"], NvidiaDevice = true };
        var problems = Recommender.Problems(check, string.Empty);
        // Three faults in this order: missing ffmpeg, a denied render node, and an NVIDIA card
        // without a name.
        Assert.Equal(3, problems.Count);
        Assert.True(problems[0].Ro.Contains("ffmpeg nu există la /x/ffmpeg") && problems[0].En.Contains("ffmpeg does not exist at /x/ffmpeg"));
        // With no process user name, the hint names the jellyfin user.
        Assert.True(problems[1].Ro.Contains("usermod -aG render jellyfin apoi") && problems[1].En.Contains("usermod -aG render jellyfin then"));
        Assert.True(problems[2].Ro.StartsWith("Există o placă NVIDIA") && problems[2].En.StartsWith("There is an NVIDIA card"));
        Assert.Contains("render media then", Recommender.Problems(check, "media")[1].En);
        // No problems come back when ffmpeg is found, no node is denied and the NVIDIA card has a
        // name.
        Assert.Empty(Recommender.Problems(new EnvironmentCheck { FfmpegFound = true, NvidiaDevice = true, NvidiaName = "RTX 3060" }, "media"));
    }
}
