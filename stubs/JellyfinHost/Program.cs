// A plain stand-in for the Jellyfin server, which no package registry serves. It does the host's
// part and no more: it creates the plug-in, gives the container the server's services that the
// plug-in takes, calls the plug-in's registrator and serves its controllers. It has no users, so
// the RequiresElevation policy lets every caller through. NSubstitute stands in for the members
// of Jellyfin's large interfaces that nothing calls.
using System.Xml.Serialization;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Serialization;
using NSubstitute;
using TranscodeDoctor;

await JellyfinHost.Build(args).RunAsync();

/// <summary>Serverul de probă: pluginul și serviciile serverului pe care le cere.</summary>
public static class JellyfinHost
{
    /// <summary>
    /// Settings: DataFolder (default: jellyfin-host under the temp folder) and urls (default
    /// http://127.0.0.1:8096), from the command line (--DataFolder=..., --urls=...) or the environment.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:8096");
        string data = builder.Configuration["DataFolder"] ?? Path.Combine(Path.GetTempPath(), "jellyfin-host");

        var paths = Substitute.For<IServerApplicationPaths>();
        paths.PluginsPath.Returns(Path.Combine(data, "plugins"));
        paths.PluginConfigurationsPath.Returns(Path.Combine(data, "plugins", "configurations"));
        var plugin = new Plugin(paths, new XmlFiles());
        _ = plugin.Configuration; // read now, or written with the defaults when missing

        object encoding = new EncodingOptions { EncoderAppPath = "/usr/bin/ffmpeg" };
        var config = Substitute.For<IServerConfigurationManager>();
        config.GetConfiguration("encoding").Returns(_ => encoding);
        config.When(c => c.SaveConfiguration("encoding", Arg.Any<object>())).Do(c => encoding = c.ArgAt<object>(1));
        var sessions = Substitute.For<ISessionManager>();
        sessions.Sessions.Returns([]);
        builder.Services.AddSingleton(config).AddSingleton(sessions).AddSingleton(services =>
        {
            var logger = services.GetRequiredService<ILogger<IActivityManager>>();
            var activity = Substitute.For<IActivityManager>();
            activity.CreateAsync(Arg.Do<Jellyfin.Database.Implementations.Entities.ActivityLog>(
                e => logger.LogWarning("Activity: {Name} ({Overview})", e.Name, e.ShortOverview))).Returns(Task.CompletedTask);
            return activity;
        });

        new PluginServiceRegistrator().RegisterServices(builder.Services, Substitute.For<IServerApplicationHost>());
        builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
        builder.Services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireAssertion(_ => true)));

        var app = builder.Build();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }

    /// <summary>The server's XML files, through System.Xml.Serialization; only files are used.</summary>
    sealed class XmlFiles : IXmlSerializer
    {
        public object? DeserializeFromFile(Type type, string file)
        {
            using var stream = File.OpenRead(file);
            return new XmlSerializer(type).Deserialize(stream);
        }

        public void SerializeToFile(object obj, string file)
        {
            using var stream = File.Create(file);
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }

        public object? DeserializeFromStream(Type type, Stream stream) => throw new NotSupportedException();

        public void SerializeToStream(object obj, Stream stream) => throw new NotSupportedException();

        public object? DeserializeFromBytes(Type type, byte[] buffer) => throw new NotSupportedException();
    }
}
