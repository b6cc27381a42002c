/*
 * Stores nothing itself: it reads crop strings saved on library items under the "BlackBarCrop"
 * provider id and serves a browser script that applies them. CropByPath answers unless
 * PlaybackMode is "Client", and CropById answers unless it is "Server", so the configured mode
 * decides which lookup works. Both endpoints return an empty string, never an error status,
 * whenever no crop applies. The served script calls CropById, so in "Server" mode it gets empty
 * strings and leaves the video untouched.
 */
using System;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace JellyfinPlugin.Api;

[ApiController]
[Route("BlackBarRemover")]
public class BlackBarController : ControllerBase
{
    private readonly ILibraryManager _libraryManager;
    private readonly ILogger<BlackBarController> _logger;

    public BlackBarController(ILibraryManager libraryManager, ILogger<BlackBarController> logger)
    {
        _libraryManager = libraryManager;
        _logger = logger;
    }

    [HttpGet("CropByPath")]
    public ActionResult<string> GetCropByPath([FromQuery] string path)
    {
        // An empty result means "no crop", so callers need only check for a non-empty body.
        if (string.IsNullOrEmpty(path)) return Ok(string.Empty);
        if (Plugin.Instance!.Configuration.PlaybackMode == "Client") return Ok(string.Empty);

        // Walks every item under the root folder and takes the first whose Path equals the query
        // exactly, with case and separators as stored, so the cost grows with library size.
        var item = _libraryManager.RootFolder.GetRecursiveChildren().FirstOrDefault(x => x.Path == path);
        // An item with no stored crop, or no match at all, falls through to the empty result
        // below.
        if (item?.ProviderIds != null && item.ProviderIds.TryGetValue("BlackBarCrop", out var crop))
        {
            return Ok(crop ?? string.Empty);
        }

        return Ok(string.Empty);
    }

    /// <summary>
    /// This lookup is the one the served script uses, keyed by the item id taken from the web
    /// client's URL.
    /// </summary>
    [HttpGet("CropById")]
    public ActionResult<string> GetCropById([FromQuery] string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return Ok(string.Empty);
        if (Plugin.Instance!.Configuration.PlaybackMode == "Server") return Ok(string.Empty);

        // A malformed id is treated like a missing crop and yields an empty string rather than a
        // 400 response.
        if (Guid.TryParse(itemId, out var id))
        {
            var item = _libraryManager.GetItemById(id);
            if (item?.ProviderIds != null && item.ProviderIds.TryGetValue("BlackBarCrop", out var crop))
            {
                return Ok(crop ?? string.Empty);
            }
        }

        return Ok(string.Empty);
    }

    [HttpGet("ClientScript.js")]
    [Produces("application/javascript")]
    public ContentResult GetClientScript()
    {
        // The crop is read as "w:h:x:y" against the video's own frame size, known once its
        // metadata has loaded. For example, 1920:800:0:140 in a 1920x1080 video clips 12.96% top
        // and bottom, which gives a scale of 1.35. A new item is fetched only when a different
        // video element appears, checked every 2 seconds.
        var script = @"
(function() {
    console.log('Black Bar Remover: Script loaded');
    let currentVideoElement = null;

    function applyCrop(cropData) {
        if (!currentVideoElement) return;
        if (!currentVideoElement.videoWidth) {
            currentVideoElement.addEventListener('loadedmetadata', () => applyCrop(cropData), { once: true });
            return;
        }
        const frameWidth = currentVideoElement.videoWidth;
        const frameHeight = currentVideoElement.videoHeight;
        const parts = cropData.split(':');
        if (parts.length === 4) {
            const w = parseInt(parts[0]);
            const h = parseInt(parts[1]);
            const x = parseInt(parts[2]);
            const y = parseInt(parts[3]);
            
            const topPercent = (y / frameHeight) * 100;
            const bottomPercent = ((frameHeight - (y + h)) / frameHeight) * 100;
            const leftPercent = (x / frameWidth) * 100;
            const rightPercent = ((frameWidth - (x + w)) / frameWidth) * 100;
            
            currentVideoElement.style.clipPath = `inset(${topPercent}% ${rightPercent}% ${bottomPercent}% ${leftPercent}%)`;
            
            const scaleY = 1 / (1 - (topPercent + bottomPercent)/100);
            const scaleX = 1 / (1 - (leftPercent + rightPercent)/100);
            const scale = Math.max(scaleY, scaleX);
            
            if (scale > 1.01) {
                currentVideoElement.style.transform = `scale(${scale})`;
            }
            console.log('Black Bar Remover: Applied crop', cropData, 'scale', scale);
        }
    }

    function checkPlayback() {
        const video = document.querySelector('video');
        if (video && video !== currentVideoElement) {
            currentVideoElement = video;
            const params = new URLSearchParams(window.location.hash.split('?')[1]);
            const itemId = params.get('id') || params.get('itemId');
            
            if (itemId) {
                fetch('/BlackBarRemover/CropById?itemId=' + itemId)
                    .then(r => r.text())
                    .then(crop => {
                        if (crop) applyCrop(crop);
                    });
            }
        } else if (!video && currentVideoElement) {
            currentVideoElement = null;
        }
    }

    setInterval(checkPlayback, 2000);
})();
";
        // The JavaScript media type lets browsers run the body when it is loaded as a script. The
        // script reads the id from the query part of the URL hash, so "#/video?id=abc" gives "abc"
        // and requests /BlackBarRemover/CropById?itemId=abc.
        return Content(script, "application/javascript");
    }
}
