/*
 * Defines the plugin entry point: its name, id, configuration type and an embedded settings page.
 * The constructor stores the instance in the static Instance property, through which the other
 * classes read Configuration.
 */
using System;
using System.Collections.Generic;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using JellyfinPlugin.Configuration;

namespace JellyfinPlugin
{
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        public override string Name => "Black Bar Remover";

        public override Guid Id => Guid.Parse("12345678-1234-1234-1234-1234567890ab");

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            Instance = this;
        }

        public static Plugin? Instance { get; private set; }

        public IEnumerable<PluginPageInfo> GetPages()
        {
            // The resource path is built from this class's namespace, which gives
            // JellyfinPlugin.Configuration.configPage.html here.
            return new[]
            {
                new PluginPageInfo
                {
                    Name = this.Name,
                    EmbeddedResourcePath = string.Format("{0}.Configuration.configPage.html", GetType().Namespace)
                }
            };
        }
    }
}
