using System.IO;
using System.Linq;
using Resto.Front.Api.RenvoLor;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoLor.Tests
{
    /// <summary>
    /// The stand-in host that the tests drive, set into PluginContext with the plug-in's three
    /// payment types, and the plug-in built once as the front builds it: the plug-in keeps static
    /// state (its storage, its processors and their payment types) for the whole process.
    /// </summary>
    internal static class Front
    {
        public static readonly FrontHost Host = Start();
        public static readonly Resto.Front.Api.RenvoLor.RenvoLor Plugin = new Resto.Front.Api.RenvoLor.RenvoLor();

        private static FrontHost Start()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var host = new FrontHost(folder);
            foreach (var key in new[] { ProcessorNames.DepositProcessor, ProcessorNames.BonusProcessor, ProcessorNames.DiscountProcessor })
                host.PaymentTypes.Add(new PaymentType(key, key));
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Notifications = host;
            return host;
        }

        public static PaymentType Type(string key) => Host.PaymentTypes.Single(t => t.PaymentSystemKey == key);

        /// <summary>The order's payment item of the given processor, or null.</summary>
        public static PaymentItem Payment(Order order, string key) =>
            order.PaymentList.Cast<PaymentItem>().SingleOrDefault(p => p.Type == Type(key));

        public static Order NewOrder(params ProductItem[] items)
        {
            var order = new Order(Host.Orders.Count + 1, items);
            Host.Orders.Add(order);
            return order;
        }
    }
}
