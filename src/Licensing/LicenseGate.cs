namespace TranscodeDoctor.Licensing;

/// <summary>
/// Poarta licenței: ce permite modul de licență curent.
/// </summary>
public static class LicenseGate
{
    /// <summary>Modul curent; pornește la None și nimic din plugin nu îl schimbă.</summary>
    static LicenseMode Mode { get; } = LicenseMode.None;

    /// <summary>Folosirea completă: doar în perioada de probă sau cu licența activă.</summary>
    public static bool AllowsFull => Mode is LicenseMode.Trial or LicenseMode.Active;
}
