namespace TranscodeDoctor.Core;

/// <summary>
/// Recomandarea construită din rezultatele testelor reale.
/// </summary>
public sealed class Recommendation
{
    /// <summary>Codecurile de decodare recomandate.</summary>
    public string[] DecodingCodecs { get; set; } = Array.Empty<string>();

    /// <summary>Dacă HEVC pe 10 biți e suportat.</summary>
    public bool Hevc10Bit { get; set; }

    /// <summary>Dacă există codare hardware funcțională.</summary>
    public bool HardwareEncoding { get; set; }

    /// <summary>Dacă codarea HEVC hardware a reușit.</summary>
    public bool HevcEncoding { get; set; }

    /// <summary>Dispozitivul de referință.</summary>
    public string? Device { get; set; }

    /// <summary>Metoda recomandată (codul, ex. nvenc), sau none.</summary>
    public string Method { get; set; } = "none";

    /// <summary>Numele lizibil al metodei (NVIDIA NVENC), pentru afișare.</summary>
    public string MethodName { get; set; } = string.Empty;

    /// <summary>Viteza de codare (x realtime), dacă a reușit.</summary>
    public double? EncodeSpeed { get; set; }
}
