/*
 * Watches library add and update events and, while the plugin is enabled, runs crop detection in
 * the background for each movie or episode. The result is stored as the item's BlackBarCrop
 * provider id. Event handlers only filter and hand work to the thread pool. ProcessVideoAsync
 * skips items that already carry the key and runs at most two detections at a time through a
 * shared semaphore. Subscriptions last from StartAsync until Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JellyfinPlugin
{
    public class LibraryMonitor : IHostedService, IDisposable
    {
        private readonly ILibraryManager _libraryManager;
        private readonly ILogger<LibraryMonitor> _logger;
        /// <summary>
        /// Shared by all background tasks of this instance. Its initial and maximum count are 2, so
        /// a third detection waits until one of the first two finishes.
        /// </summary>
        private readonly SemaphoreSlim _ffmpegSemaphore = new SemaphoreSlim(2, 2);

        public LibraryMonitor(ILibraryManager libraryManager, ILogger<LibraryMonitor> logger)
        {
            _libraryManager = libraryManager;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _libraryManager.ItemAdded += OnItemAddedOrUpdated;
            _libraryManager.ItemUpdated += OnItemAddedOrUpdated;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private void OnItemAddedOrUpdated(object? sender, ItemChangeEventArgs e)
        {
            if (e.Item is Video video)
            {
                if (video is Movie || video is Episode)
                {
                    if (!Plugin.Instance.Configuration.IsEnabled) return;
                    
                    // Fire-and-forget: the task isn't awaited, so ProcessVideoAsync must catch its
                    // own exceptions, which its outer try does.
                    Task.Run(() => ProcessVideoAsync(video));
                }
            }
        }

        private async Task ProcessVideoAsync(Video video)
        {
            try
            {
                // The key check also stops a loop: if the UpdateItemAsync below raises ItemUpdated
                // again, the second pass returns here.
                if (video.ProviderIds != null && video.ProviderIds.ContainsKey("BlackBarCrop"))
                {
                    return; // Już przetworzone
                }

                var path = video.Path;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    return;
                }

                await _ffmpegSemaphore.WaitAsync();
                try
                {
                    var limit = Plugin.Instance.Configuration.CropDetectLimit;
                    var cropData = await CropHelper.DetectCropAsync(path, limit);

                    // An empty result is not stored, so such files are analyzed again on their
                    // next add or update event.
                    if (!string.IsNullOrEmpty(cropData))
                    {
                        if (video.ProviderIds == null)
                        {
                            video.ProviderIds = new System.Collections.Generic.Dictionary<string, string>();
                        }
                        video.ProviderIds["BlackBarCrop"] = cropData;

                        await _libraryManager.UpdateItemAsync(video, video, ItemUpdateType.MetadataEdit, CancellationToken.None);
                        _logger.LogInformation("Zapisano proporcje crop {CropData} dla pliku {Path}", cropData, path);
                    }
                }
                finally
                {
                    // Released in finally so that a failed FFmpeg run or update doesn't hold one
                    // of the two slots for good.
                    _ffmpegSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Błąd podczas procesowania wideo: {Path}", video.Path);
            }
        }

        public void Dispose()
        {
            _libraryManager.ItemAdded -= OnItemAddedOrUpdated;
            _libraryManager.ItemUpdated -= OnItemAddedOrUpdated;
            _ffmpegSemaphore.Dispose();
        }
    }
}
