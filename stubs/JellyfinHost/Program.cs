// Stand-in for the Jellyfin server, not part of the plugin. It does only the server's part that
// the plugin needs: paths, settings files, an in-memory library filled from a media folder, the
// web client's files and the routes a user calls. The plugin's own classes do all of its work.
using System.Reflection;
using System.Xml.Serialization;
using JellyfinHost;
using JellyfinPlugin;
using JellyfinPlugin.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.FileProviders;

// Build joins hand-answered server interfaces, the plugin and an in-memory library into one
// ASP.NET Core app, and Run then serves it on a fixed local port until the process stops.
JellyfinServer.Build(args).Run();

namespace JellyfinHost
{
    /// <summary>
    /// Builds the stand-in server from its command line:
    /// --datadir DIR --media DIR [--ffmpeg PATH].
    /// </summary>
    public static class JellyfinServer
    {
        public static WebApplication Build(string[] args)
        {
            string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            var dataDir = Path.GetFullPath(Arg("--datadir") ?? "jellyfin-data");
            var webDir = Path.Combine(dataDir, "web");
            var encodingPath = Path.Combine(dataDir, "config", "encoding.xml");

            var paths = Members<IApplicationPaths>.Create(new()
            {
                ["get_ProgramDataPath"] = _ => dataDir,
                ["get_PluginsPath"] = _ => Path.Combine(dataDir, "plugins"),
                ["get_PluginConfigurationsPath"] = _ => Path.Combine(dataDir, "plugins", "configurations"),
            });
            var xml = Members<IXmlSerializer>.Create(new()
            {
                ["SerializeToFile"] = a =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName((string)a[1]!)!);
                    using var stream = File.Create((string)a[1]!);
                    new XmlSerializer(a[0]!.GetType()).Serialize(stream, a[0]);
                    return null;
                },
                ["DeserializeFromFile"] = a =>
                {
                    using var stream = File.OpenRead((string)a[1]!);
                    return new XmlSerializer((Type)a[0]!).Deserialize(stream);
                },
            });
            // Both members ignore the key they are given: GetConfiguration always answers
            // EncodingOptions and SaveConfiguration always writes encoding.xml, whereas Jellyfin
            // keeps a separate configuration for each key.
            var configuration = Members<IServerConfigurationManager>.Create(new()
            {
                ["GetConfiguration"] = _ => File.Exists(encodingPath)
                    ? xml.DeserializeFromFile(typeof(EncodingOptions), encodingPath)
                    : new EncodingOptions { EncoderAppPath = Arg("--ffmpeg") ?? "/usr/bin/ffmpeg" },
                ["SaveConfiguration"] = a =>
                {
                    xml.SerializeToFile(a[1]!, encodingPath);
                    return null;
                },
            });
            var plugin = new Plugin(paths, xml);
            var library = new Library(Path.GetFullPath(Arg("--media") ?? "media"));
            library.Scan(false);

            // Installs the web client, as the server's package does, before HtmlPatcher looks for it.
            Directory.CreateDirectory(webDir);
            if (!File.Exists(Path.Combine(webDir, "index.html")))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), Path.Combine(webDir, "index.html"));
            }

            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls("http://127.0.0.1:8096");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton(paths).AddSingleton(xml).AddSingleton(configuration)
                .AddSingleton(library).AddSingleton(library.Manager());
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
            new PluginServiceRegistrator().RegisterServices(builder.Services, null!);

            var app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(webDir), RequestPath = "/web" });
            app.MapControllers();
            app.MapGet("/Items", () => library.Root.Children.Select(i => new { i.Id, i.Name, i.Path, i.ProviderIds }));
            app.MapPost("/Library/Refresh", () => library.Scan(true));
            app.MapGet("/Videos/{id}/stream", (Guid id) => Results.File(library.Root.Children.Single(i => i.Id == id).Path, "video/mp4", enableRangeProcessing: true));
            app.MapPost("/ScheduledTasks/Running/{key}", async (string key, CancellationToken cancellationToken) =>
            {
                var task = typeof(Plugin).Assembly.GetTypes()
                    .Where(t => typeof(IScheduledTask).IsAssignableFrom(t))
                    .Select(t => (IScheduledTask)ActivatorUtilities.CreateInstance(app.Services, t))
                    .FirstOrDefault(t => t.Key == key);
                if (task == null)
                {
                    return Results.NotFound();
                }

                await task.ExecuteAsync(new Progress<double>(p => app.Logger.LogInformation("{Task}: {Progress:0}%", task.Name, p)), cancellationToken);
                return Results.NoContent();
            });
            app.MapGet("/web/ConfigurationPage", (string name) => plugin.GetPages().FirstOrDefault(p => p.Name == name) is { } page
                ? Results.Stream(typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)!, "text/html; charset=utf-8")
                : Results.NotFound());
            app.MapGet("/Plugins/{id}/Configuration", (Guid id) => plugin.Configuration);
            app.MapPost("/Plugins/{id}/Configuration", (Guid id, PluginConfiguration posted) => plugin.UpdateConfiguration(posted));
            return app;
        }
    }

    /// <summary>
    /// The stand-in's library: items held in memory under one root folder, filled from the media
    /// folder.
    /// </summary>
    public class Library
    {
        private static readonly string[] _videoExtensions = { ".mp4", ".mkv", ".avi", ".mov", ".m4v", ".ts", ".webm" };
        private readonly string _mediaDir;
        private EventHandler<ItemChangeEventArgs>? _itemAdded;
        private EventHandler<ItemChangeEventArgs>? _itemUpdated;

        public Library(string mediaDir)
        {
            _mediaDir = mediaDir;
            Directory.CreateDirectory(mediaDir);
        }

        public AggregateFolder Root { get; } = new AggregateFolder { Children = new List<BaseItem>() };

        /// <summary>
        /// Adds the videos of the media folder that the library does not hold yet; a library scan
        /// raises ItemAdded for each, loading the library at start does not.
        /// </summary>
        public void Scan(bool raiseItemAdded)
        {
            // Only files directly inside the media folder are taken, never subfolders, and each
            // one becomes a Movie, whereas a Jellyfin scan walks folders and works out each item's
            // type.
            var files = Directory.EnumerateFiles(_mediaDir)
                .Where(f => _videoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Except(Root.Children.Select(i => i.Path))
                .Order()
                .ToList();
            foreach (var file in files)
            {
                var movie = new Movie { Id = Guid.NewGuid(), Name = Path.GetFileNameWithoutExtension(file), Path = file };
                Root.Children = Root.Children.Append(movie).ToList();
                if (raiseItemAdded)
                {
                    _itemAdded?.Invoke(this, new ItemChangeEventArgs { Item = movie });
                }
            }
        }

        /// <summary>
        /// The ILibraryManager that the plugin is handed.
        /// </summary>
        public ILibraryManager Manager() => Members<ILibraryManager>.Create(new()
        {
            ["get_RootFolder"] = _ => Root,
            ["GetItemById"] = a => Root.Children.FirstOrDefault(i => i.Id == (Guid)a[0]!),
            ["UpdateItemAsync"] = a =>
            {
                // This only raises ItemUpdated and stores nothing, whereas Jellyfin also saves the
                // item to its database.
                _itemUpdated?.Invoke(this, new ItemChangeEventArgs { Item = (BaseItem)a[0]! });
                return Task.CompletedTask;
            },
            ["add_ItemAdded"] = a => _itemAdded += (EventHandler<ItemChangeEventArgs>)a[0]!,
            ["remove_ItemAdded"] = a => _itemAdded -= (EventHandler<ItemChangeEventArgs>)a[0]!,
            ["add_ItemUpdated"] = a => _itemUpdated += (EventHandler<ItemChangeEventArgs>)a[0]!,
            ["remove_ItemUpdated"] = a => _itemUpdated -= (EventHandler<ItemChangeEventArgs>)a[0]!,
        });
    }

    /// <summary>
    /// Answers the members of a large server interface that the plugin calls, by name; any other
    /// member throws NotSupportedException.
    /// </summary>
    public class Members<T> : DispatchProxy
        where T : class
    {
        private Dictionary<string, Func<object?[], object?>> _members = new();

        public static T Create(Dictionary<string, Func<object?[], object?>> members)
        {
            var proxy = Create<T, Members<T>>();
            ((Members<T>)(object)proxy)._members = members;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            return _members.TryGetValue(targetMethod!.Name, out var member)
                ? member(args!)
                : throw new NotSupportedException(targetMethod.Name);
        }
    }
}
