/*
 * At server start, unless the playback mode is "Client", writes a bash script that stands in for
 * FFmpeg and points Jellyfin's encoding configuration at it. First it finds the real FFmpeg path:
 * the configured encoder path, or the existing script's REAL_FFMPEG line when the configured path
 * is already the wrapper, or a fixed default. The script asks the plugin's HTTP endpoint for a
 * crop and forwards the call to the real FFmpeg. Errors are logged, and since saving is the last
 * step, a failure before it leaves the configuration unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JellyfinPlugin
{
    public class WrapperGenerator : IHostedService
    {
        private readonly ILogger<WrapperGenerator> _logger;
        private readonly IApplicationPaths _appPaths;
        private readonly IServerConfigurationManager _configManager;

        public WrapperGenerator(
            ILogger<WrapperGenerator> logger,
            IApplicationPaths appPaths,
            IServerConfigurationManager configManager)
        {
            _logger = logger;
            _appPaths = appPaths;
            _configManager = configManager;
        }

        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            GenerateAndSetWrapper();
            return Task.CompletedTask;
        }

        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private void GenerateAndSetWrapper()
        {
            try
            {
                var config = Plugin.Instance!.Configuration;
                // Any other value, including the default "Both", installs the wrapper.
                if (config.PlaybackMode == "Client")
                {
                    return;
                }

                // dynamic gives access to EncoderAppPath without a compile-time type. A missing
                // member would throw at run time and land in the catch below.
                dynamic encodingConfigRaw = _configManager.GetConfiguration("encoding");
                if (encodingConfigRaw == null) return;

                string originalFFmpegPath = encodingConfigRaw.EncoderAppPath ?? "/usr/lib/jellyfin-ffmpeg/ffmpeg";
                string wrapperPath = Path.Combine(_appPaths.PluginsPath, "BlackBarRemover", "ffmpeg-wrapper.sh");

                Directory.CreateDirectory(Path.GetDirectoryName(wrapperPath)!);

                string realFfmpegPath = originalFFmpegPath;
                // Without this step, a restart would record the wrapper as its own real FFmpeg and
                // make the script exec itself.
                if (originalFFmpegPath == wrapperPath)
                {
                    // Już ustawiono plik wrappera, spróbujmy odczytać z niego oryginalną ścieżkę
                    if (File.Exists(wrapperPath))
                    {
                        // The old script has to be read before it is overwritten below. For
                        // example, the line REAL_FFMPEG="/opt/ff/ffmpeg" yields /opt/ff/ffmpeg
                        // once the quotes are trimmed.
                        var lines = File.ReadAllLines(wrapperPath);
                        foreach (var l in lines)
                        {
                            if (l.StartsWith("REAL_FFMPEG="))
                            {
                                realFfmpegPath = l.Split('=')[1].Trim('"');
                                break;
                            }
                        }
                    }
                    
                    if (realFfmpegPath == wrapperPath) // Fallback
                    {
                        realFfmpegPath = "/usr/lib/jellyfin-ffmpeg/ffmpeg";
                    }
                }

                // In this verbatim string, doubled quotes give one quote and doubled braces give
                // literal bash braces. The script passes the argument after -i to the plugin
                // endpoint with a one-second limit, adds -vf crop=... before the last argument,
                // the output, when it gets a non-empty reply, and otherwise runs FFmpeg unchanged.
                var scriptContent = $@"#!/bin/bash
# Zmienna przechowująca ścieżkę do prawdziwego FFmpeg Jellyfina
REAL_FFMPEG=""{realFfmpegPath}""

# Znajdujemy ścieżkę pliku wejściowego (argument po -i)
INPUT_FILE=""""
for ((i = 1; i <= $#; i++)); do
    if [[ ""${{@:$i:1}}"" == ""-i"" ]]; then
        INPUT_FILE=""${{@:$i+1:1}}""
        break
    fi
done

# Pobieramy crop z API naszej wtyczki
if [ -n ""$INPUT_FILE"" ]; then
    CROP_DATA=$(curl -s --max-time 1 -G --data-urlencode ""Path=$INPUT_FILE"" http://127.0.0.1:8096/BlackBarRemover/CropByPath)
    
    if [ -n ""$CROP_DATA"" ] && [ ""$CROP_DATA"" != """" ]; then
        exec ""$REAL_FFMPEG"" ""${{@:1:$#-1}}"" -vf ""crop=$CROP_DATA"" ""${{@: -1}}""
        exit 0
    fi
fi

# Zwykłe uruchomienie bez crop
exec ""$REAL_FFMPEG"" ""$@""
";
                // The REAL_FFMPEG line written here is the one the loop above parses on the next
                // start, so its format must stay in step with that parser.
                File.WriteAllText(wrapperPath, scriptContent);

                // Ustaw uprawnienia (tylko Linux/macOS)
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Marks the script executable so Jellyfin can launch it directly. On other
                    // platforms the script is written but not made executable.
                    using var chmod = Process.Start("chmod", new[] { "+x", wrapperPath });
                    chmod.WaitForExit();
                }

                _logger.LogInformation("Wygenerowano skrypt FFmpeg Wrapper w lokalizacji: {Path}", wrapperPath);

                // Automatycznie zaktualizuj encoding.xml, żeby używał wrappera jeśli tryb nie jest "Client"
                if (encodingConfigRaw.EncoderAppPath != wrapperPath)
                {
                    // Saved only when the path differs, so restarts with the wrapper already set
                    // don't rewrite the encoding configuration.
                    encodingConfigRaw.EncoderAppPath = wrapperPath;
                    _configManager.SaveConfiguration("encoding", (object)encodingConfigRaw);
                    _logger.LogInformation("Automatycznie zmieniono ścieżkę FFmpeg w konfiguracji Jellyfin na wrapper wtyczki.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Błąd podczas generowania i ustawiania skryptu FFmpeg wrapper.");
            }
        }
    }
}
