// The host's part of a start, as the front does it: the stand-in host's services go into
// PluginContext, then the plug-in is built; what came of it is printed.
using System;
using System.IO;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Host;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            var host = new FrontHost(Path.Combine(Path.GetTempPath(), "RenvoLor"));
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Notifications = host;

            var plugin = new Resto.Front.Api.RenvoLor.RenvoLor();

            Console.WriteLine("Shutdown reason: {0}", PluginContext.ShutdownReason ?? "none");
            Console.WriteLine("Buttons added: {0}", host.Buttons.Count);
        }
    }
}
