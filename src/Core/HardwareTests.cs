using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TranscodeDoctor.Core;

/// <summary>O intrare în catalogul de teste: decodare (cu mostră) sau codare.</summary>
public sealed record TestCase(string Id, string Kind, string Codec, string? Sample);

/// <summary>O metodă de accelerare: codul ei, numele lizibil și codificatoarele H.264 / HEVC.</summary>
public sealed record AccelMethod(string Id, string Name, string Encoder264, string EncoderHevc);

/// <summary>Rezultatul unui test real pe GPU.</summary>
public sealed class TestResult
{
    /// <summary>Numele metodei (ex. nvenc).</summary>
    public string Method { get; set; } = string.Empty;

    /// <summary>Numele testului (ex. decode-hevc).</summary>
    public string Test { get; set; } = string.Empty;

    /// <summary>Dacă ffmpeg a reușit.</summary>
    public bool Ok { get; set; }

    /// <summary>Dacă a fost sărit.</summary>
    public bool Skipped { get; set; }

    /// <summary>Viteza ffmpeg (ex. 285.96).</summary>
    public double? Speed { get; set; }

    /// <summary>De ce a eșuat — ultimele linii ffmpeg, sanitizate.</summary>
    public string? Error { get; set; }
}

/// <summary>Ce e mediul: lanțul GPU de jos în sus.</summary>
public sealed class EnvironmentCheck
{
    /// <summary>Drumul ffmpeg.</summary>
    public string FfmpegPath { get; set; } = string.Empty;

    /// <summary>Dacă există ffmpeg.</summary>
    public bool FfmpegFound { get; set; }

    /// <summary>Nodurile renderD* din /dev/dri.</summary>
    public string[] RenderNodes { get; set; } = Array.Empty<string>();

    /// <summary>Nodurile renderD* pe care procesul nu le poate deschide pentru citire/scriere.</summary>
    public string[] RenderNodesDenied { get; set; } = Array.Empty<string>();

    /// <summary>Dacă există /dev/nvidia0.</summary>
    public bool NvidiaDevice { get; set; }

    /// <summary>Numele GPU din nvidia-smi, dacă rulează.</summary>
    public string? NvidiaName { get; set; }

    /// <summary>Metodele hardware raportate de ffmpeg (-hwaccels).</summary>
    public string[] FfmpegHwaccels { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Testele reale GPU prin ffmpeg: cod de ieșire + viteza.
/// </summary>
public static class HardwareTests
{
    /// <summary>Metodele de accelerare testate, în ordine.</summary>
    public static readonly AccelMethod[] Methods =
    {
        new("nvenc", "NVIDIA NVENC", "h264_nvenc", "hevc_nvenc"),
        new("qsv", "Intel QuickSync (QSV)", "h264_qsv", "hevc_qsv"),
        new("vaapi", "VA-API (Intel / AMD)", "h264_vaapi", "hevc_vaapi"),
    };

    /// <summary>Catalogul de teste: decodare și codare.</summary>
    public static readonly TestCase[] Cases =
    {
        new("decode-h264", "decode", "h264", "h264.mkv"),
        new("decode-hevc", "decode", "hevc", "hevc.mkv"),
        new("decode-hevc10", "decode", "hevc10", "hevc10.mkv"),
        new("decode-mpeg2", "decode", "mpeg2video", "mpeg2.ts"),
        new("decode-vp9", "decode", "vp9", "vp9.webm"),
        new("decode-av1", "decode", "av1", "av1.mkv"),
        new("encode-h264", "encode", "h264", null),
        new("encode-hevc", "encode", "hevc", null),
    };

    /// <summary>
    /// Only the last match counts, because ffmpeg prints a running speed= for each stats update;
    /// the capture takes digits and dots, so "speed=285.96x" yields "285.96".
    /// </summary>
    private static readonly Regex SpeedPattern = new("speed=\\s*([0-9.]+)x", RegexOptions.Compiled);

    /// <summary>
    /// Mostrele de test, generate local din testsrc2. Fiecare intrare: fișierul mostrei
    /// + argumentele ffmpeg de generare (fără binar).
    /// </summary>
    public static IReadOnlyList<(string File, string[] Args)> SampleCommands(string dir)
    {
        // Every sample except AV1 uses the same 1920x1080 at 25 fps source; AV1 uses 1280x720 for
        // 2 seconds instead of 4, the slowest software encoder with preset 4.
        string Src(string extra) => "testsrc2=size=1920x1080:rate=25" + extra;
        return new[]
        {
            ("h264.mkv", new[] { "-f", "lavfi", "-i", Src(string.Empty), "-t", "4", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-y", Path.Combine(dir, "h264.mkv") }),
            ("hevc.mkv", new[] { "-f", "lavfi", "-i", Src(string.Empty), "-t", "4", "-c:v", "libx265", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-y", Path.Combine(dir, "hevc.mkv") }),
            ("hevc10.mkv", new[] { "-f", "lavfi", "-i", Src(string.Empty), "-t", "4", "-c:v", "libx265", "-preset", "ultrafast", "-pix_fmt", "yuv420p10le", "-y", Path.Combine(dir, "hevc10.mkv") }),
            ("mpeg2.ts", new[] { "-f", "lavfi", "-i", Src(string.Empty), "-t", "4", "-c:v", "mpeg2video", "-b:v", "8M", "-pix_fmt", "yuv420p", "-y", Path.Combine(dir, "mpeg2.ts") }),
            ("vp9.webm", new[] { "-f", "lavfi", "-i", Src(string.Empty), "-t", "4", "-c:v", "libvpx-vp9", "-deadline", "realtime", "-cpu-used", "8", "-b:v", "4M", "-pix_fmt", "yuv420p", "-y", Path.Combine(dir, "vp9.webm") }),
            ("av1.mkv", new[] { "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=25", "-t", "2", "-c:v", "libsvtav1", "-preset", "4", "-pix_fmt", "yuv420p", "-y", Path.Combine(dir, "av1.mkv") }),
        };
    }

    /// <summary>Argumentele ffmpeg pentru un test: init hw + device filter, pe metodă.</summary>
    public static string[] TestArguments(AccelMethod method, TestCase test, string sampleDir, string? renderNode)
    {
        // -stats is needed even at loglevel error, otherwise no speed= line reaches stderr and
        // ParseSpeed returns null.
        var args = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error", "-stats" };
        // When no render node is given, the first DRM render node is assumed; NVENC ignores it.
        string node = renderNode ?? "/dev/dri/renderD128";
        switch (method.Id)
        {
            case "nvenc":
                args.AddRange(new[] { "-init_hw_device", "cuda=cu:0", "-filter_hw_device", "cu" });
                break;
            case "qsv":
                // QSV is derived from a VA-API device on the same node (qs@va), so the render node
                // choice also applies to QSV.
                args.AddRange(new[] { "-init_hw_device", "vaapi=va:" + node, "-init_hw_device", "qsv=qs@va", "-filter_hw_device", "qs" });
                break;
            // Any method id other than nvenc and qsv, including vaapi, takes the VA-API path.
            default:
                args.AddRange(new[] { "-init_hw_device", "vaapi=va:" + node, "-filter_hw_device", "va" });
                break;
        }

        // Decode cases must carry a Sample; the null-forgiving operator makes a decode case
        // without one throw when combining the path.
        if (test.Kind == "decode")
        {
            // The hwaccel name differs from the method id only for nvenc, which decodes through
            // cuda.
            string hw = method.Id switch { "nvenc" => "cuda", "qsv" => "qsv", _ => "vaapi" };
            // Output goes to the null muxer, so only decode speed and the exit code are measured,
            // and no file is written.
            args.AddRange(new[] { "-hwaccel", hw, "-hwaccel_output_format", hw, "-i", Path.Combine(sampleDir, test.Sample!), "-f", "null", "-" });
        }
        else
        {
            // testsrc2 e sintetic (SW): cadrele nv12 se urcă pe GPU; QSV primește extra_hw_frames.
            string upload = method.Id == "qsv"
                ? "format=nv12,hwupload=extra_hw_frames=64"
                : "format=nv12,hwupload";
            // Any codec other than "hevc" selects the H.264 encoder, so only the two encode cases
            // in Cases are expected here.
            args.AddRange(new[] { "-f", "lavfi", "-i", "testsrc2=size=1920x1080:rate=25", "-t", "4", "-vf", upload, "-c:v", test.Codec == "hevc" ? method.EncoderHevc : method.Encoder264, "-f", "null", "-" });
        }
        return args.ToArray();
    }

    /// <summary>Viteza din stats ffmpeg: ultima linie speed=NNNx, invariant (punctul e punct).</summary>
    public static double? ParseSpeed(string stderr)
    {
        // An empty or stats-less stderr has no matches and gives null rather than zero.
        MatchCollection all = SpeedPattern.Matches(stderr);
        return all.Count > 0 && double.TryParse(all[all.Count - 1].Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    /// <summary>Ultimele linii relevante ale erorii ffmpeg, sanitizate pentru panou.</summary>
    public static string? ErrorTail(string stderr)
    {
        // Splitting on both CR and LF also breaks apart progress lines that ffmpeg rewrites with
        // carriage returns; the frame= and size= progress lines are then dropped.
        List<string> lines = stderr.Split(new[] { '\n', '\r' })
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("frame=", StringComparison.Ordinal) && !l.StartsWith("size=", StringComparison.Ordinal))
            .ToList();
        // At most the last three non-empty lines, joined with " | ", then cut to 400 characters;
        // an empty stderr gives an empty string, not null.
        string tail = string.Join(" | ", lines.Skip(Math.Max(0, lines.Count - 3)));
        return tail.Length <= 400 ? tail : tail[..400];
    }

    /// <summary>
    /// Mediul: nodurile din /dev/dri + nvidia-smi + metodele hwaccels raportate de ffmpeg.
    /// </summary>
    public static EnvironmentCheck CheckEnvironment(string ffmpegPath)
    {
        var result = new EnvironmentCheck { FfmpegPath = ffmpegPath, FfmpegFound = File.Exists(ffmpegPath) };
        try
        {
            // Ordinal sort makes renderD128 come before renderD129, so the list order is stable
            // between runs.
            string[] nodes = Directory.Exists("/dev/dri")
                ? Directory.GetFiles("/dev/dri", "renderD*").OrderBy(n => n, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
            result.RenderNodes = nodes;
            // A node that exists but cannot be opened read/write usually means the process is
            // missing the group that owns it, which hardware tests need.
            result.RenderNodesDenied = nodes.Where(n => !CanOpen(n)).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // NVIDIA detection uses only the device file; nvidia-smi is run only when it is present.
        result.NvidiaDevice = File.Exists("/dev/nvidia0");
        if (result.NvidiaDevice)
        {
            (int exit, string output) = Run("nvidia-smi", new[] { "--query-gpu=name", "--format=csv,noheader" }, TimeSpan.FromSeconds(10), null, systemTool: true);
            // With several GPUs, nvidia-smi prints one name per line and only the first is kept.
            result.NvidiaName = exit == 0 ? output.Split('\n')[0].Trim() : null;
        }
        if (result.FfmpegFound)
        {
            string output = Run(ffmpegPath, new[] { "-hide_banner", "-hwaccels" }, TimeSpan.FromSeconds(10)).Output;
            result.FfmpegHwaccels = ParseHwaccels(output);
        }
        return result;
    }

    /// <summary>"Hardware acceleration methods:" urmat de o metodă per linie (ffmpeg -hwaccels).</summary>
    public static string[] ParseHwaccels(string output)
    {
        List<string> lines = output.Split('\n').Select(l => l.Trim()).ToList();
        int header = lines.FindIndex(l => l.StartsWith("Hardware acceleration methods", StringComparison.OrdinalIgnoreCase));
        if (header < 0)
        {
            return Array.Empty<string>();
        }
        // Only lines made of letters, digits and underscores count as method names, so any
        // trailing prose or warnings after the header are skipped.
        return lines.Skip(header + 1).Where(l => l.Length > 0 && l.All(c => char.IsLetterOrDigit(c) || c == '_')).ToArray();
    }

    /// <summary>Rulează un proces; Exit -1 = expirat, -2 = pornire eșuată.</summary>
    public static (int Exit, string Output) Run(string file, IEnumerable<string> args, TimeSpan timeout)
    {
        return Run(file, args, timeout, null, false);
    }

    /// <summary>WorkingDirectory opțional + systemTool: scoate LD_LIBRARY_PATH din mediu (unelte de sistem).</summary>
    public static (int Exit, string Output) Run(string file, IEnumerable<string> args, TimeSpan timeout, string? workingDirectory, bool systemTool = false)
    {
        try
        {
            var info = new ProcessStartInfo(file)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
            {
                info.WorkingDirectory = workingDirectory;
            }
            if (systemTool)
            {
                // Removing LD_LIBRARY_PATH keeps system tools like nvidia-smi from loading
                // libraries that the server's environment points at.
                info.Environment.Remove("LD_LIBRARY_PATH");
            }
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info)!;
            // Both streams are read asynchronously before waiting; reading them after WaitForExit
            // could deadlock once a pipe buffer fills.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            // On timeout the partial output is discarded and (-1, "timeout") is returned, so
            // callers cannot tell the process's own exit code apart only by value if it also used
            // -1.
            if (!process.WaitForExit(timeout))
            {
                try
                {
                    // Killing the whole tree also stops any children ffmpeg spawned; an
                    // already-exited process throws InvalidOperationException, which is ignored.
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }
                return (-1, "timeout");
            }
            return (process.ExitCode, stdout.GetAwaiter().GetResult() + stderr.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // A missing executable surfaces as Win32Exception and is reported as -2 with the
            // exception message as output.
            return (-2, ex.Message);
        }
    }

    private static bool CanOpen(string path)
    {
        try
        {
            // Opening with ReadWrite mirrors the access the GPU drivers need; merely being able to
            // see the node is not enough.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
