using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alnotor.Connectivity.MedusaCloud;
using Alnotor.Connectivity.MedusaCloud.Cloud.Model;
using Alnotor.Connectivity.MedusaCloud.Security;
using ExampleHost;
using Newtonsoft.Json.Linq;
using Stubs.Cloud;
using Xunit;

// The platform stand-in keeps one app instance per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MedusaCloud.Tests
{
    /// <summary>The cloud stand-in on a free loopback port and the example host started against it.</summary>
    public sealed class Harness : IDisposable
    {
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly CloudServer Cloud;
        public readonly string Folder = SecurityHelperTests.NewFolder();
        public MedusaCloudConnector Connector;

        public Harness()
        {
            Cloud = new CloudServer(Url);
            Cloud.Start();
            Connector = Program.Start(Url, Folder);
        }

        public string SettingsFile => Path.Combine(Folder, "Data", "MeduzaCloudSettings.json");
        public JObject Settings => (JObject)JObject.Parse(File.ReadAllText(SettingsFile))[Url];
        public string ServerPublicKey => (string)Settings["PublicKey"];

        /// <summary>The server's own calls, with its saved tokens and key.</summary>
        public CloudService Server => new CloudService { Url = Url, Token = (string)Settings["Token"], ServerToken = (string)Settings["ServerToken"], PrivateKey = (string)Settings["PrivateKey"] };

        public string Run(string line)
        {
            return Program.Run(Connector, line);
        }

        public void Restart()
        {
            Connector.Dispose();
            Connector = Program.Start(Url, Folder);
        }

        /// <summary>A device that asks to be registered and sends its key, as a device does with CloudService.</summary>
        public CloudService Device(string id, string sessionKey = "1234")
        {
            var device = new CloudService { Url = Url, Token = (string)Settings["Token"], PrivateKey = SecurityHelper.ECCGenKey(256) };
            device.RegisterNewClient(new DeviceInfo { DeviceId = id });
            device.SendPublicKey(id, new KeyInfo { PublicKey = device.PrivateKey.ExportPublic(), SessionKey = sessionKey }, ServerPublicKey);
            return device;
        }

        public CloudService Registered(string id)
        {
            var device = Device(id);
            Assert.Equal("True", Run("invoke ЗарегистрироватьУстройство DeviceId=" + id + " SessionKey=1234"));
            return device;
        }

        public void Dispose()
        {
            Connector.Dispose();
            Cloud.Stop();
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
