/*
 * Registers the plug-in's services with the server container: one shared Doctor, so every request
 * and the host see the same report and run, and TranscodeWatcher as a background hosted service.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;
using TranscodeDoctor.Core;

namespace TranscodeDoctor;

/// <summary>Serviciile pluginului, înregistrate de Jellyfin la pornire.</summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddSingleton<Doctor>();
        serviceCollection.AddHostedService<TranscodeWatcher>();
    }
}
