using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Serialization;

namespace TranscodeDoctor;

/// <summary>Pluginul, așa cum îl creează Jellyfin la pornire.</summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
    }

    /// <summary>Instanța creată de server; null până atunci.</summary>
    public static Plugin? Instance { get; private set; }

    public override string Name => "Transcode Doctor";

    public override Guid Id => new("5f0d7c3e-2b8a-4e61-9c47-a1d3e8b62f90");

    /// <summary>Dosarul de date al pluginului: mostrele, istoricul, copia setărilor.</summary>
    public string StoreDirectory => DataFolderPath;
}
