/*
 * Checks that the plugin, built under the test host, shuts down as not inited and registers no
 * buttons or cheque subscribers.
 */
using Resto.Front.Api.V5;
using Xunit;

namespace RenvoLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartEndsInNotInitedWhenTheLicenceRefusesRegistration()
        {
            var host = Front.Host;
            // Reset so a stale reason cannot pass the check.
            PluginContext.ShutdownReason = null;

            var plugin = new Resto.Front.Api.RenvoLor.RenvoLor();

            Assert.Equal("Not inited", PluginContext.ShutdownReason);
            Assert.Empty(host.Buttons);
            Assert.Empty(host.ChequeSubscribers);
            plugin.Dispose();
        }
    }
}
