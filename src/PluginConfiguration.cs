using MediaBrowser.Model.Plugins;

namespace TranscodeDoctor;

/// <summary>Setările pluginului, salvate de Jellyfin în fișierul XML al pluginului.</summary>
public sealed class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Dacă o transcodare video pe procesor, deși accelerarea e configurată, dă alertă.</summary>
    public bool AlertCpuFallback { get; set; } = true;
}
