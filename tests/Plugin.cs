using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using Get.Plugin.RCPay;
using Get.Plugin.RCPay.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs each test in an AppDomain of its own, as the host gives each plug-in one, so that the
    /// plug-in's static state (client, timer, credentials, storned orders) starts afresh. The domains
    /// are not unloaded: Mono crashes unloading one whose timer still runs.
    /// </summary>
    public static class Plugin
    {
        public static void Isolated(CrossAppDomainDelegate body)
        {
            var domain = AppDomain.CreateDomain("plug-in", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(new Uri(typeof(Plugin).Assembly.CodeBase).LocalPath) });
            domain.DoCallBack(new Runner { Body = body }.Run);
        }

        [Serializable]
        private class Runner
        {
            public CrossAppDomainDelegate Body;

            public void Run()
            {
                try
                {
                    Body();
                }
                catch (Exception e)
                {
                    throw new Exception(e.ToString());
                }
            }
        }

        /// <summary>A host on free loopback ports, with the servers accepting the plug-in's settings and a 1 s timer.</summary>
        public static Host NewHost()
        {
            Settings.Default["BaseUrl"] = $"http://127.0.0.1:{FreePort()}/";
            Settings.Default["TransportApiUrl"] = $"http://127.0.0.1:{FreePort()}/";
            Settings.Default["ClientId"] = "client";
            Settings.Default["ClientSecret"] = "secret";
            Settings.Default["TransportApiKey"] = "key";
            Settings.Default["TransportOganisationId"] = Guid.NewGuid();
            Settings.Default["CheckTimerTimeOut"] = 1;
            return new Host();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Seen(this Host host, string text) => host.Front.Lines.Any(l => l.Contains(text));

        /// <summary>The QR that order n's printed bill carries, or null.</summary>
        public static string Qr(this Host host, int number)
        {
            var bill = host.Front.PrintBill(host.Front.OrderByNumber(number).Id);
            return new[] { bill?.BeforeHeader, bill?.AfterHeader, bill?.BeforeFooter, bill?.AfterFooter }
                .Where(x => x != null).SelectMany(x => x.Descendants("qrcode")).SingleOrDefault()?.Value;
        }

        /// <summary>The invoice stored on order n, or null.</summary>
        public static string Invoice(this Host host, int number) =>
            host.Front.TryGetOrderExternalDataByKey(host.Front.OrderByNumber(number), RCPayPlugin.PluginName);

        public static void WaitFor(Func<bool> condition, string what)
        {
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }
    }
}
