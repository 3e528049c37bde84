using System.IO;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoLor.Tests
{
    /// <summary>
    /// The stand-in host that the tests drive, set into PluginContext once: the plug-in keeps static
    /// state (its storage, its processors' payment types) for the whole process, as in the front.
    /// </summary>
    internal static class Front
    {
        public static readonly FrontHost Host = Start();

        private static FrontHost Start()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var host = new FrontHost(folder);
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Notifications = host;
            return host;
        }
    }
}
