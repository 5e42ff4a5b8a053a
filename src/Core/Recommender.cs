namespace TranscodeDoctor.Core;

/// <summary>
/// Recomandarea: luăm METODA care reușește cele mai multe teste, cu întreg lanțul ei
/// (codificare + decodare), și o activăm.
///
/// Dacă sunt două sau mai multe metode cu același rezultat, rămâne prima din listă.
/// </summary>
public static class Recommender
{
    /// <summary>
    /// Only methods whose encode-h264 test passed can win; ties keep the earlier method in
    /// HardwareTests.Methods because the score must strictly exceed bestScore.
    /// </summary>
    public static Recommendation Recommend(IReadOnlyList<TestResult> results, string? renderNode)
    {
        Recommendation? best = null;
        // Starts at -1 so a method with encode-h264 passing always beats the initial value.
        int bestScore = -1;

        foreach (var method in HardwareTests.Methods)
        {
            var mine = results.Where(r => r.Method == method.Id).ToList();
            if (!Passed(mine, "encode-h264")) continue;

            // Scor: câte teste merg, nu doar codificarea, un driver care codifică dar nu
            // decodează nu e o recomandare bună.
            int score = mine.Count(r => r.Ok);
            // Strict comparison: an equal score never replaces the earlier method, so list order
            // breaks ties.
            if (score <= bestScore) continue;

            bestScore = score;
            var decode = new List<string>();
            if (Passed(mine, "decode-h264")) decode.Add("h264");
            if (Passed(mine, "decode-hevc")) decode.Add("hevc");
            if (Passed(mine, "decode-mpeg2")) decode.Add("mpeg2video");
            if (Passed(mine, "decode-vp9")) decode.Add("vp9");
            if (Passed(mine, "decode-av1")) decode.Add("av1");

            best = new Recommendation
            {
                Method = method.Id,
                MethodName = method.Name,
                DecodingCodecs = decode.ToArray(),
                Hevc10Bit = Passed(mine, "decode-hevc10") && decode.Contains("hevc"),
                HardwareEncoding = true,
                HevcEncoding = Passed(mine, "encode-hevc"),
                Device = method.Id == "nvenc" ? null : renderNode,
                EncodeSpeed = mine.FirstOrDefault(r => r.Test == "encode-h264")?.Speed,
            };
        }

        // With no method passing encode-h264 the result is CPU, method "none".
        return best ?? new Recommendation { Method = "none", MethodName = "CPU" };
    }

    static bool Passed(List<TestResult> results, string test)
        => results.Any(r => r.Test == test && r.Ok);

    /// <summary>
    /// Codecurile de aplicat: recomandate + cele ale utilizatorului care sunt netestabile sau sărite.
    /// </summary>
    public static string[] DecodingToApply(IEnumerable<string> recommended, IEnumerable<string> current, IEnumerable<string>? skipped = null)
    {
        // Case-insensitive set, so "VC1" and "vc1" from user settings match the same untestable
        // codec.
        var excluded = new HashSet<string>(Untestable.Concat(skipped ?? []), StringComparer.OrdinalIgnoreCase);
        // User codecs survive only if untestable or skipped; tested ones not recommended are
        // dropped. Duplicates are removed ignoring case, keeping the first.
        return recommended.Concat(current.Where(excluded.Contains)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Câte fluxuri simultane estimăm pentru o viteză de codificare.</summary>
    public static int EstimatedStreams(double? speed)
    {
        // About two units of speed per stream, rounded down, at least 1: speed 5.3 gives 2, speed
        // 1.5 gives 1.
        if (speed is > 1) return Math.Max(1, (int)Math.Floor(speed.Value / 2));
        // Speed above 0 up to 1 still counts as one stream; null, zero or negative gives 0.
        return speed is > 0 ? 1 : 0;
    }

    /// <summary>
    /// Codecurile care nu se pot testa.
    /// </summary>
    public static readonly string[] Untestable = ["vc1", "vp8", "mpeg4"];

    /// <summary>Problemele de mediu de afișat.</summary>
    public static IReadOnlyList<(string Ro, string En)> Problems(EnvironmentCheck check, string processUser)
    {
        var problems = new List<(string Ro, string En)>();
        if (!check.FfmpegFound)
            problems.Add(($"ffmpeg nu există la {check.FfmpegPath}: transcodarea nu poate funcționa. Instalează jellyfin-ffmpeg și setează calea în Panou → Redare → Transcodare.",
                          $"ffmpeg does not exist at {check.FfmpegPath}: transcoding cannot work. Install jellyfin-ffmpeg and set the path in Dashboard → Playback → Transcoding."));
        if (check.RenderNodesDenied.Length > 0)
        {
            // Falls back to "jellyfin" in the usermod hint when the process user name is empty.
            string u = string.IsNullOrEmpty(processUser) ? "jellyfin" : processUser;
            problems.Add(($"Jellyfin nu are acces la {string.Join(", ", check.RenderNodesDenied)} (VA-API / QuickSync). Pe server: sudo usermod -aG render {u} apoi repornește Jellyfin.",
                          $"Jellyfin cannot access {string.Join(", ", check.RenderNodesDenied)} (VA-API / QuickSync). On the server: sudo usermod -aG render {u} then restart Jellyfin."));
        }
        // A card is present but no name was read, which is taken to mean nvidia-smi failed.
        if (check.NvidiaDevice && check.NvidiaName is null)
            problems.Add(("Există o placă NVIDIA, dar nvidia-smi nu răspunde: driverul NVIDIA lipsește sau nu e încărcat.",
                          "There is an NVIDIA card, but nvidia-smi does not respond: the NVIDIA driver is missing or not loaded."));
        return problems;
    }
}
