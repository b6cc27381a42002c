/*
 * At server start, adds a script tag that loads /BlackBarRemover/ClientScript.js to Jellyfin Web's
 * index.html, just before </body>. The first candidate directory holding an index.html is used.
 * The tag is added only when the file doesn't already mention the script, so repeated starts leave
 * one copy. Any failure is logged and swallowed, so the server starts either way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JellyfinPlugin
{
    public class HtmlPatcher : IHostedService
    {
        private readonly IApplicationPaths _appPaths;
        private readonly ILogger<HtmlPatcher> _logger;

        public HtmlPatcher(
            IApplicationPaths appPaths,
            ILogger<HtmlPatcher> logger)
        {
            _appPaths = appPaths;
            _logger = logger;
        }

        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            PatchHtml();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is undone on stop: the tag stays in index.html.
        /// </summary>
        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private void PatchHtml()
        {
            try
            {
                // Lista potencjalnych katalogów Jellyfin Web (w Dockerze może być inna ścieżka)
                var possiblePaths = new[]
                {
                    Path.Combine(_appPaths.ProgramDataPath, "web"),
                    "/usr/share/jellyfin/web",
                    "/jellyfin/jellyfin-web"
                };

                string webPath = string.Empty;
                // Candidates are tried in array order, so the data-path copy is checked before the
                // two fixed install locations.
                foreach (var p in possiblePaths)
                {
                    if (Directory.Exists(p) && File.Exists(Path.Combine(p, "index.html")))
                    {
                        webPath = p;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(webPath))
                {
                    _logger.LogWarning("Nie udało się znaleźć katalogu Jellyfin Web. Ręczna instalacja skryptu klienckiego będzie wymagana.");
                    return;
                }

                var indexPath = Path.Combine(webPath, "index.html");
                var html = File.ReadAllText(indexPath);

                var scriptTag = $@"<script src=""/BlackBarRemover/ClientScript.js""></script>";

                // This substring test is what stops restarts from adding a second tag, so it must
                // match the src used in scriptTag.
                if (!html.Contains("BlackBarRemover/ClientScript.js"))
                {
                    // Replace inserts the tag before every </body> occurrence, and the whole file
                    // is then rewritten in place.
                    html = html.Replace("</body>", $"    {scriptTag}\n</body>");
                    File.WriteAllText(indexPath, html);
                    _logger.LogInformation("Pomyślnie wstrzyknięto skrypt BlackBarRemover do index.html w {Path}", indexPath);
                }
                else
                {
                    _logger.LogInformation("Skrypt kliencki BlackBarRemover jest już wstrzyknięty w index.html");
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Lack of write permission gets a warning naming the manual steps, rather than an
                // error log.
                _logger.LogWarning("Brak uprawnień do modyfikacji index.html. Zmodyfikuj uprawnienia plików Jellyfin Web lub dodaj skrypt ręcznie w Custom CSS.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Wystąpił błąd podczas wstrzykiwania skryptu do index.html.");
            }
        }

        public void Dispose()
        {
        }
    }
}
