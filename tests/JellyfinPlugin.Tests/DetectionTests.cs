/*
 * Tests the plugin's crop detection on real files in three ways: by calling CropHelper directly,
 * through ItemAdded on a started host, and through the retroactive scan task built from the host's
 * services. Each test makes its own TestFolder. The result is read back from the item's
 * ProviderIds under the BlackBarCrop key.
 */
using JellyfinHost;
using JellyfinPlugin.Tasks;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinPlugin.Tests
{
    /// <summary>
    /// Finding the bars: by hand, on a library event, and by the scan task.
    /// </summary>
    public class DetectionTests
    {
        [Fact]
        public async Task DetectCrop_GivesThePictureRectangle_AndEmptyForAFileWithNoVideo()
        {
            using var folder = new TestFolder();
            var text = Path.Combine(folder.Root, "notes.mp4");
            // A text file with a video extension checks that a file with no video stream gives
            // string.Empty rather than an exception.
            File.WriteAllText(text, "no video here");

            Assert.Equal(TestFolder.ClipCrop, await CropHelper.DetectCropAsync(await folder.AddClip("clip.mp4"), 0.15));
            Assert.Equal(string.Empty, await CropHelper.DetectCropAsync(text, 0.15));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task LibraryMonitor_StoresTheCropOfAnAddedMovie_OnlyWhenEnabled(bool enabled)
        {
            using var folder = new TestFolder();
            await using var app = folder.Server();
            await app.StartAsync();
            // The flag is changed after start but before the refresh, so it already applies when
            // the new clip's ItemAdded is raised.
            Plugin.Instance!.Configuration.IsEnabled = enabled;
            var updated = new TaskCompletionSource();
            // This handler joins the same delegate that the library raises from UpdateItemAsync,
            // so the source completes once the plugin saves the item; TrySetResult keeps a second
            // update from throwing.
            app.Services.GetRequiredService<ILibraryManager>().ItemUpdated += (_, _) => updated.TrySetResult();

            await folder.AddClip("new.mp4");
            (await TestFolder.Http.PostAsync("/Library/Refresh", null)).EnsureSuccessStatusCode();
            // finished is true only if the update beats the delay; the disabled case waits 3 s, so
            // it proves only that no update came in that time.
            var finished = await Task.WhenAny(updated.Task, Task.Delay(enabled ? 30000 : 3000)) == updated.Task;

            Assert.Equal(enabled, finished);
            var movie = app.Services.GetRequiredService<Library>().Root.Children.Single();
            // With detection off the key must be absent, so GetValueOrDefault gives null.
            Assert.Equal(enabled ? TestFolder.ClipCrop : null, movie.ProviderIds.GetValueOrDefault("BlackBarCrop"));
            await app.StopAsync();
        }

        [Fact]
        public async Task ScanTask_StoresCropOrEmpty_LeavesScannedItems_AndEndsAt100()
        {
            using var folder = new TestFolder();
            await folder.AddClip("bars.mp4");
            await folder.AddClip("scanned.mp4");
            // A one-second sine with no video stream, so one item must come out with an empty
            // crop.
            await TestFolder.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=1", Path.Combine(folder.Media, "audio.mp4"));
            await using var app = folder.Server();
            var items = app.Services.GetRequiredService<Library>().Root.Children.ToDictionary(i => i.Name);
            // A crop that is already stored marks this item as scanned; 1:1:0:0 differs from
            // ClipCrop, so finding it unchanged shows the task left the item alone.
            items["scanned"].ProviderIds["BlackBarCrop"] = "1:1:0:0";
            var progress = new Recorder();

            await ActivatorUtilities.CreateInstance<LibraryRetroactiveScanTask>(app.Services).ExecuteAsync(progress, CancellationToken.None);

            Assert.Equal(TestFolder.ClipCrop, items["bars"].ProviderIds["BlackBarCrop"]);
            Assert.Equal(string.Empty, items["audio"].ProviderIds["BlackBarCrop"]);
            Assert.Equal("1:1:0:0", items["scanned"].ProviderIds["BlackBarCrop"]);
            // Only the last report is checked: any steps may come before it, but the task must end
            // at 100.
            Assert.Equal(100, progress.Values.Last());
        }

        [Fact]
        public async Task ScanTask_ScansNothing_WhenDisabled()
        {
            using var folder = new TestFolder();
            await folder.AddClip("bars.mp4");
            await using var app = folder.Server();
            Plugin.Instance!.Configuration.IsEnabled = false;
            var progress = new Recorder();

            await ActivatorUtilities.CreateInstance<LibraryRetroactiveScanTask>(app.Services).ExecuteAsync(progress, CancellationToken.None);

            Assert.DoesNotContain("BlackBarCrop", app.Services.GetRequiredService<Library>().Root.Children.Single().ProviderIds.Keys);
            // When disabled, not even a 0 or a 100 may be reported.
            Assert.Empty(progress.Values);
        }

        /// <summary>
        /// Keeps each report as it is made.
        /// </summary>
        private sealed class Recorder : IProgress<double>
        {
            public List<double> Values { get; } = new();

            public void Report(double value) => Values.Add(value);
        }
    }
}
