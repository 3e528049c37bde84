using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Resto.Front.Api.RenvoLor.Properties;
using ZenreZaServer;

namespace RenvoLor.Tests
{
    /// <summary>
    /// The loyalty server replacement, run in-process on a free port with its data.json, and the
    /// plug-in's Settings.Path pointed at it.
    /// </summary>
    internal sealed class Loyalty : IDisposable
    {
        private readonly Server server;

        public Loyalty()
        {
            var port = FreePort();
            server = new Server(port, State.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
            server.Start();
            Settings.Default["Path"] = string.Format("http://127.0.0.1:{0}/iiko", port);
        }

        public State State => server.State;

        public Card Card(string number) => State.cards.Find(c => c.number == number);

        /// <summary>Points the plug-in at a port where nothing listens, as when the server is unreachable.</summary>
        public static void Unreachable()
        {
            Settings.Default["Path"] = string.Format("http://127.0.0.1:{0}/iiko", FreePort());
        }

        /// <summary>Points the plug-in at a server that answers every request with the given text.</summary>
        public static HttpListener Answering(string text)
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                try
                {
                    while (true)
                    {
                        var response = listener.GetContext().Response;
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed.
                }
            }) { IsBackground = true }.Start();
            Settings.Default["Path"] = string.Format("http://127.0.0.1:{0}/iiko", port);
            return listener;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
