/*
 * Holds the plugin's saved settings: crop detection threshold, on/off switch and playback mode,
 * each with a default.
 */
using MediaBrowser.Model.Plugins;

namespace JellyfinPlugin.Configuration
{
    public class PluginConfiguration : BasePluginConfiguration
    {
        public double CropDetectLimit { get; set; } = 0.15;
        public bool IsEnabled { get; set; } = true;
        public string PlaybackMode { get; set; } = "Both";
    }
}
