using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TranscodeDoctor.Core;

namespace TranscodeDoctor.Tests;

/// <summary>
/// The stand-in server, started once for the run as the README starts it: the plug-in and its
/// history are static. The Doctor's run with the real ffmpeg takes minutes, so it runs once here.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "transcode-doctor-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplication App { get; private set; } = null!;
    public Doctor Doctor => App.Services.GetRequiredService<Doctor>();
    public IServerConfigurationManager Config => App.Services.GetRequiredService<IServerConfigurationManager>();
    public EncodingOptions Encoding => Config.GetEncodingOptions();

    public async Task InitializeAsync()
    {
        App = JellyfinHost.Build(["--DataFolder=" + DataFolder, "--urls=http://127.0.0.1:0"]);
        await App.StartAsync();
        await Doctor.Start();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        Directory.Delete(DataFolder, true);
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
