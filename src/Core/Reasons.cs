/*
 * Turns Jellyfin transcode reason names into Romanian or English explanations. Names splits the
 * serialized reason string into distinct names. Explain looks each name up in the catalogue and
 * returns the name itself when there is no entry. VideoIsTranscoded decides from the same names
 * whether the picture itself is re-encoded, using its own rules rather than the catalogue. Nothing
 * shown writes to the catalogue after it is initialised, so all members only read it.
 */
namespace TranscodeDoctor.Core;

/// <summary>Catalogul de reasons: numele Jellyfin → explicație în română și engleză.</summary>
public static class Reasons
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive: "videocodecnotsupported" finds
    /// no entry, and Explain returns it unchanged. Adding an entry changes Count but not
    /// VideoIsTranscoded. A new picture-related reason that does not start with "Video" must also
    /// be added to that method's list.
    /// </summary>
    private static readonly Dictionary<string, (string Ro, string En)> Text = new(StringComparer.Ordinal)
    {
        ["ContainerNotSupported"] = ("Aplicația nu deschide formatul fișierului (ex. MKV, AVI): se reambalează.", "The app cannot open the file format (e.g. MKV, AVI): it is remuxed."),
        ["VideoCodecNotSupported"] = ("Aplicația nu redă codecul video (ex. HEVC, AV1, VC-1): imaginea se recodează. O versiune H.264 a fișierului ar evita asta.", "The app cannot play the video codec (e.g. HEVC, AV1, VC-1): the picture is re-encoded. An H.264 version of the file would avoid this."),
        ["AudioCodecNotSupported"] = ("Aplicația nu redă sunetul (ex. DTS, TrueHD, AC-3): doar sunetul se recodează, ieftin.", "The app cannot play the audio (e.g. DTS, TrueHD, AC-3): only the audio is re-encoded, which is cheap."),
        ["SubtitleCodecNotSupported"] = ("Subtitrarea e imagine (PGS, VobSub) sau stil ASS pe care aplicația nu le afișează: se arde în imagine (scump). O subtitrare SRT ar evita asta.", "The subtitle is image-based (PGS, VobSub) or ASS styling the app cannot show: it is burned into the picture (expensive). An SRT subtitle would avoid this."),
        ["AudioIsExternal"] = ("Sunetul ales e într-un fișier separat: se combină cu imaginea.", "The chosen audio is in a separate file: it is combined with the picture."),
        ["SecondaryAudioNotSupported"] = ("Aplicația nu poate alege a doua pistă audio direct.", "The app cannot pick the second audio track directly."),
        ["StreamCountExceedsLimit"] = ("Fișierul are prea multe piste pentru aplicație.", "The file has too many tracks for the app."),
        ["VideoProfileNotSupported"] = ("Profilul video (ex. H.264 High 10, HEVC Main 10) depășește aplicația.", "The video profile (e.g. H.264 High 10, HEVC Main 10) is beyond the app."),
        ["VideoRangeTypeNotSupported"] = ("Imaginea e HDR / Dolby Vision, iar ecranul e SDR: se face conversie de culori (tone mapping), scumpă.", "The picture is HDR / Dolby Vision and the screen is SDR: colours are converted (tone mapping), which is expensive."),
        ["VideoCodecTagNotSupported"] = ("Eticheta codecului (ex. hev1 / dvh1) nu e acceptată de aplicație.", "The codec tag (e.g. hev1 / dvh1) is not accepted by the app."),
        ["VideoLevelNotSupported"] = ("Nivelul video depășește ce redă dispozitivul.", "The video level exceeds what the device plays."),
        ["VideoResolutionNotSupported"] = ("Rezoluția (ex. 4K) depășește dispozitivul.", "The resolution (e.g. 4K) exceeds the device."),
        ["VideoBitDepthNotSupported"] = ("Imaginea pe 10 biți nu e redată de dispozitiv.", "The 10-bit picture is not played by the device."),
        ["VideoFramerateNotSupported"] = ("Numărul de cadre pe secundă depășește dispozitivul.", "The frame rate exceeds the device."),
        ["VideoRotationNotSupported"] = ("Imaginea rotită nu e redată direct.", "The rotated picture is not played directly."),
        ["RefFramesNotSupported"] = ("Prea multe cadre de referință pentru dispozitiv.", "Too many reference frames for the device."),
        ["AnamorphicVideoNotSupported"] = ("Imaginea anamorfică nu e redată direct.", "The anamorphic picture is not played directly."),
        ["InterlacedVideoNotSupported"] = ("Imaginea e întrețesută (TV, DVD): se deîntrețese.", "The picture is interlaced (TV, DVD): it is deinterlaced."),
        ["AudioChannelsNotSupported"] = ("Prea multe canale audio pentru dispozitiv (ex. 7.1).", "Too many audio channels for the device (e.g. 7.1)."),
        ["AudioProfileNotSupported"] = ("Profilul audio nu e acceptat.", "The audio profile is not supported."),
        ["AudioSampleRateNotSupported"] = ("Frecvența de eșantionare audio nu e acceptată.", "The audio sample rate is not supported."),
        ["AudioBitDepthNotSupported"] = ("Adâncimea audio nu e acceptată.", "The audio bit depth is not supported."),
        ["ContainerBitrateExceedsLimit"] = ("Debitul fișierului depășește limita aleasă în aplicație sau limita contului (ex. „Calitate” pe telefon, limita de internet a serverului).", "The file bitrate exceeds the limit chosen in the app or the account limit (e.g. phone \"Quality\", the server's internet limit)."),
        ["VideoBitrateNotSupported"] = ("Debitul video depășește dispozitivul sau limita aleasă.", "The video bitrate exceeds the device or the chosen limit."),
        ["AudioBitrateNotSupported"] = ("Debitul audio depășește dispozitivul.", "The audio bitrate exceeds the device."),
        ["UnknownVideoStreamInfo"] = ("Jellyfin nu cunoaște detaliile imaginii (fișier nescanat sau flux live): transcodează ca să fie sigur.", "Jellyfin does not know the picture details (unscanned file or live stream): it transcodes to be safe."),
        ["UnknownAudioStreamInfo"] = ("Jellyfin nu cunoaște detaliile sunetului: transcodează ca să fie sigur.", "Jellyfin does not know the audio details: it transcodes to be safe."),
        ["DirectPlayError"] = ("Redarea directă a eșuat pe dispozitiv și s-a trecut pe transcodare.", "Direct play failed on the device and it fell back to transcoding."),
    };

    /// <summary>Reasons-urile existente (sirul serializat, numele unice).</summary>
    public static string[] Names(string? reasons)
    {
        // Commas and spaces are both separators, and RemoveEmptyEntries drops the empty pieces
        // that ", " would leave. For example, "VideoCodecNotSupported,
        // AudioCodecNotSupported,VideoCodecNotSupported" yields two names, with the duplicate
        // removed ordinally. A null or empty input yields an empty array.
        return (reasons ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Explicația unui reason, pe limba utilizatorului; lipsă → numele.</summary>
    public static string Explain(string reason, bool romanian)
    {
        // The result is never null. A name missing from the catalogue comes back as-is, so the
        // caller can show it either way. The romanian flag only chooses which tuple element is
        // returned.
        return Text.TryGetValue(reason, out (string Ro, string En) t) ? (romanian ? t.Ro : t.En) : reason;
    }

    /// <summary>Dacă reason-urile de transcodare includ imaginea.</summary>
    public static bool VideoIsTranscoded(IEnumerable<string> reasons)
    {
        // Any reason with the case-sensitive prefix "Video" counts, which covers every Video*
        // entry, including bitrate, level and range type. The listed names without that prefix
        // also count because each one changes the picture: subtitle burn-in, reference frames,
        // anamorphic or interlaced video, container bitrate and unknown video details. For
        // example, ["AudioCodecNotSupported", "ContainerNotSupported"] gives false, and adding
        // "SubtitleCodecNotSupported" makes it true. An empty sequence gives false.
        return reasons.Any(r => r.StartsWith("Video", StringComparison.Ordinal)
            || r == "SubtitleCodecNotSupported" || r == "RefFramesNotSupported"
            || r == "AnamorphicVideoNotSupported" || r == "InterlacedVideoNotSupported"
            || r == "ContainerBitrateExceedsLimit" || r == "UnknownVideoStreamInfo");
    }

    /// <summary>Câte reasons are catalogul.</summary>
    public static int Count => Text.Count;
}
