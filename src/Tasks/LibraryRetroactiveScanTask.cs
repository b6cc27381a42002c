/*
 * Scheduled task that walks every movie and episode in the library and runs crop detection, one
 * file at a time, on those without a BlackBarCrop provider id. Each scanned file gets the key,
 * with an empty value when no crop was found, so later runs and the library event handler skip it.
 * Progress is reported as a percentage of all candidate items, skipped ones included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace JellyfinPlugin.Tasks
{
    public class LibraryRetroactiveScanTask : IScheduledTask
    {
        private readonly ILogger<LibraryRetroactiveScanTask> _logger;
        private readonly ILibraryManager _libraryManager;

        public LibraryRetroactiveScanTask(
            ILogger<LibraryRetroactiveScanTask> logger,
            ILibraryManager libraryManager)
        {
            _logger = logger;
            _libraryManager = libraryManager;
        }

        public string Name => "Skanuj brakujące czarne pasy (Black Bar Remover)";
        public string Key => "BlackBarRetroactiveScanTask";
        public string Description => "Skanuje istniejącą bibliotekę, pomijając już przeanalizowane pliki. Użyj tego po zainstalowaniu wtyczki.";
        public string Category => "Library";

        public async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            var config = Plugin.Instance!.Configuration;
            if (!config.IsEnabled)
            {
                _logger.LogInformation("Wtyczka wyłączona. Pomijanie.");
                return;
            }

            // The whole list is built before the loop so that total is known for progress. With no
            // items the loop never runs, so nothing is divided by zero.
            var allItems = _libraryManager.RootFolder.GetRecursiveChildren().Where(x => x is Movie || x is Episode).ToList();
            
            var total = allItems.Count;
            var processed = 0;

            foreach (var item in allItems)
            {
                // Checked before each item. A cancellation thrown inside the try below is caught
                // and logged like any other error, and it ends the run here on the next item, if
                // there is one.
                cancellationToken.ThrowIfCancellationRequested();

                if (item.ProviderIds != null && item.ProviderIds.ContainsKey("BlackBarCrop"))
                {
                    processed++;
                    // For example, after 3 of 12 items, 3 / 12 * 100 reports 25.
                    progress.Report((double)processed / total * 100);
                    continue;
                }

                var path = item.Path;
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    try
                    {
                        var cropData = await CropHelper.DetectCropAsync(path, config.CropDetectLimit);
                        
                        if (item.ProviderIds == null)
                        {
                            item.ProviderIds = new Dictionary<string, string>();
                        }
                        // Storing even an empty value marks the file as scanned. The event
                        // handler, by contrast, stores only non-empty crops.
                        item.ProviderIds["BlackBarCrop"] = cropData ?? string.Empty;
                        
                        await _libraryManager.UpdateItemAsync(item, item, ItemUpdateType.MetadataEdit, cancellationToken);
                        
                        if (!string.IsNullOrEmpty(cropData))
                        {
                            _logger.LogInformation("Znaleziono pasy {Crop} w {Path}", cropData, path);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Błąd skanowania pliku {Path}", path);
                    }
                }

                processed++;
                progress.Report((double)processed / total * 100);
            }
        }

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // With no default triggers, the task runs only when started by hand or given a trigger
            // in the scheduler.
            return Array.Empty<TaskTriggerInfo>();
        }
    }
}
