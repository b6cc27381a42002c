using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinPlugin
{
    /// <summary>
    /// Found by the server in the plugin assembly; adds the plugin's hosted services so that they
    /// start with the server.
    /// </summary>
    public class PluginServiceRegistrator : IPluginServiceRegistrator
    {
        public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
        {
            serviceCollection.AddHostedService<LibraryMonitor>();
            serviceCollection.AddHostedService<HtmlPatcher>();
            serviceCollection.AddHostedService<WrapperGenerator>();
        }
    }
}
