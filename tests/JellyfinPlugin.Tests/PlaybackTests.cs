using System.Text.RegularExpressions;
using JellyfinHost;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinPlugin.Tests
{
    /// <summary>
    /// Using the stored crop: the HTTP routes, the browser script, the web client patch, the
    /// FFmpeg wrapper and the settings page.
    /// </summary>
    public class PlaybackTests
    {
        /// <summary>
        /// Both answers both routes; Client answers only by id and Server only by path, and the
        /// route that is not allowed returns an empty string.
        /// </summary>
        [Theory]
        [InlineData("Both", TestFolder.ClipCrop, TestFolder.ClipCrop)]
        [InlineData("Client", "", TestFolder.ClipCrop)]
        [InlineData("Server", TestFolder.ClipCrop, "")]
        public async Task CropRoutes_AnswerTheStoredCrop_AsThePlaybackModeAllows(string mode, string byPath, string byId)
        {
            using var folder = new TestFolder();
            var clip = Path.Combine(folder.Media, "clip.mp4");
            // An empty file is enough: the library's scan only checks the extension, and the crop
            // is set by hand below.
            File.WriteAllText(clip, string.Empty);
            await using var app = folder.Server();
            await app.StartAsync();
            Plugin.Instance!.Configuration.PlaybackMode = mode;
            var movie = app.Services.GetRequiredService<Library>().Root.Children.Single();
            movie.ProviderIds["BlackBarCrop"] = TestFolder.ClipCrop;

            Assert.Equal(byPath, await TestFolder.Http.GetStringAsync("/BlackBarRemover/CropByPath?path=" + Uri.EscapeDataString(clip)));
            Assert.Equal(byId, await TestFolder.Http.GetStringAsync("/BlackBarRemover/CropById?itemId=" + movie.Id));
            // GetStringAsync throws on a failing status, so an id that is not a Guid must give a
            // successful empty body.
            Assert.Equal(string.Empty, await TestFolder.Http.GetStringAsync("/BlackBarRemover/CropById?itemId=not-a-guid"));
            await app.StopAsync();
        }

        /// <summary>
        /// Worked example: 1920:800:0:140 keeps 800 of 1080 rows, with 140 cut at top and bottom;
        /// 140/1080 ≈ 12.96% and 1080/800 = 1.35. The 4K row doubles every figure (280/2160,
        /// 2160/1600), so both rows must give the same output.
        /// </summary>
        [Theory]
        [InlineData(1920, 1080, "1920:800:0:140")]
        [InlineData(3840, 2160, "3840:1600:0:280")]
        public async Task ClientScript_CropsThePlayersVideo_AgainstItsOwnFrameSize(int frameWidth, int frameHeight, string crop)
        {
            using var folder = new TestFolder();
            File.WriteAllText(Path.Combine(folder.Media, "clip.mp4"), string.Empty);
            await using var app = folder.Server();
            await app.StartAsync();
            var movie = app.Services.GetRequiredService<Library>().Root.Children.Single();
            movie.ProviderIds["BlackBarCrop"] = crop;
            var player = Path.Combine(folder.Root, "player.js");
            File.WriteAllText(player, $$"""
                const video = { style: {}, videoWidth: {{frameWidth}}, videoHeight: {{frameHeight}} };
                globalThis.document = { querySelector: () => video };
                globalThis.window = { location: { hash: '#/video?id={{movie.Id}}' } };
                const serverFetch = fetch;
                globalThis.fetch = url => serverFetch('http://127.0.0.1:8096' + url);
                globalThis.setInterval = check => check();
                process.on('exit', () => console.log(video.style.clipPath + ' ' + video.style.transform));
                {{await TestFolder.Http.GetStringAsync("/BlackBarRemover/ClientScript.js")}}
                """);

            // Only the last line is the exit hook's print; any earlier lines are ignored.
            var output = (await TestFolder.Run("node", player)).Trim().Split('\n').Last();

            Assert.Matches(@"^inset\(12\.96\d*% 0% 12\.96\d*% 0%\) scale\(1\.35\d*\)$", output);
            await app.StopAsync();
        }

        [Fact]
        public async Task HtmlPatcher_AddsTheScriptTagOnce_OverTwoStarts()
        {
            using var folder = new TestFolder();
            // Both starts share one data folder, so the second finds the index.html the first one
            // patched, because Build copies the file only when it is absent, and it must not add
            // the tag again.
            for (var start = 0; start < 2; start++)
            {
                await using var app = folder.Server();
                await app.StartAsync();
                await app.StopAsync();
            }

            var html = File.ReadAllText(Path.Combine(folder.Data, "web", "index.html"));
            Assert.Equal(1, Regex.Count(html, "<script src=\"/BlackBarRemover/ClientScript.js\"></script>"));
        }

        [Fact]
        public async Task WrapperGenerator_PointsTheEncoderAtTheScript_AndKeepsRealFfmpegOnRestart()
        {
            using var folder = new TestFolder();
            // On the second start encoding.xml already exists and points at the wrapper, so the
            // --ffmpeg path is not used; the wrapper must still name /opt/real/ffmpeg rather than
            // itself.
            for (var start = 0; start < 2; start++)
            {
                await using var app = folder.Server("/opt/real/ffmpeg");
                await app.StartAsync();
                var encoding = (EncodingOptions)app.Services.GetRequiredService<IServerConfigurationManager>().GetConfiguration("encoding");

                Assert.Equal(folder.Wrapper, encoding.EncoderAppPath);
                // The closing quote and newline check that the whole value is exactly that path.
                Assert.Contains("REAL_FFMPEG=\"/opt/real/ffmpeg\"\n", File.ReadAllText(folder.Wrapper));
                await app.StopAsync();
            }
        }

        [Fact]
        public async Task WrapperGenerator_WritesNothing_InClientMode()
        {
            using var folder = new TestFolder();
            await using var app = folder.Server();
            // The mode is set before StartAsync, and encoding.xml is written only through
            // SaveConfiguration, so both files must stay absent.
            Plugin.Instance!.Configuration.PlaybackMode = "Client";
            await app.StartAsync();

            Assert.False(File.Exists(folder.Wrapper));
            Assert.False(File.Exists(Path.Combine(folder.Data, "config", "encoding.xml")));
            await app.StopAsync();
        }

        [Fact]
        public async Task WrapperScript_PutsTheCropBeforeTheOutput_AndOtherwisePassesTheArgumentsOn()
        {
            using var folder = new TestFolder();
            var printer = Path.Combine(folder.Root, "ffmpeg");
            // The fake ffmpeg prints each argument on its own line, so the output shows exactly
            // what the wrapper passed on.
            File.WriteAllText(printer, "#!/bin/bash\nprintf '%s\\n' \"$@\"\n");
            await TestFolder.Run("chmod", "+x", printer);
            var clip = Path.Combine(folder.Media, "clip.mp4");
            File.WriteAllText(clip, string.Empty);
            // other.mp4 lies outside the media folder and is never created, so no item has its
            // path and no filter may be added.
            var other = Path.Combine(folder.Root, "other.mp4");
            await using var app = folder.Server(printer);
            await app.StartAsync();
            app.Services.GetRequiredService<Library>().Root.Children.Single().ProviderIds["BlackBarCrop"] = TestFolder.ClipCrop;

            // The crop filter must sit after the input and just before the output name.
            Assert.Equal(
                new[] { "-y", "-i", clip, "-vf", "crop=" + TestFolder.ClipCrop, "out.mp4" },
                (await TestFolder.Run("bash", folder.Wrapper, "-y", "-i", clip, "out.mp4")).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(
                new[] { "-y", "-i", other, "out.mp4" },
                (await TestFolder.Run("bash", folder.Wrapper, "-y", "-i", other, "out.mp4")).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            await app.StopAsync();
        }

        [Fact]
        public async Task SettingsPage_IsTheResourceThatGetPagesNames_AndHoldsTheThreeSettings()
        {
            using var folder = new TestFolder();
            await using var app = folder.Server();
            var page = Plugin.Instance!.GetPages().Single();

            // The page is read from the plugin assembly's resources by the path GetPages gives, as
            // the /web/ConfigurationPage route does.
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            Assert.NotNull(stream);
            var html = new StreamReader(stream).ReadToEnd();
            // The page must carry the plugin's own Id and form fields named like the
            // configuration's settings, with one option for each playback mode.
            Assert.Contains("pluginId: '" + Plugin.Instance.Id + "'", html);
            Assert.Contains("id=\"IsEnabled\" name=\"IsEnabled\" type=\"checkbox\"", html);
            Assert.Contains("id=\"CropDetectLimit\" name=\"CropDetectLimit\" type=\"number\" step=\"0.01\"", html);
            Assert.Contains("<option value=\"Both\">", html);
            Assert.Contains("<option value=\"Server\">", html);
            Assert.Contains("<option value=\"Client\">", html);
        }
    }
}
