using System;
using System.IO;
using System.Linq;
using System.Threading;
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
            // The first exchange sends the Medusa configuration to all Medusa devices (none yet).
            Run("exchange");
            Wait(() => (string)Settings["RVKMConfVersion"] != null);
            WaitSent();
        }

        public string SettingsFile => Path.Combine(Folder, "Data", "MeduzaCloudSettings.json");
        public JObject Settings => (JObject)JObject.Parse(File.ReadAllText(SettingsFile))[Url];
        public string ServerPublicKey => (string)Settings["PublicKey"];

        /// <summary>The server's own calls, with its saved tokens and key.</summary>
        public CloudService Server
        {
            get
            {
                var settings = Settings;
                return new CloudService { Url = Url, Token = (string)settings["Token"], ServerToken = (string)settings["ServerToken"], PrivateKey = (string)settings["PrivateKey"] };
            }
        }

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
            // What registration queues: environment, tables and products (Android), or the
            // configuration and the products' table files (Medusa).
            foreach (var name in id.StartsWith("@") ? new[] { "env", "tables", "product" } : new[] { "config", "sprdat0" })
                Receive(device, id, name);
            WaitSent();
            return device;
        }

        /// <summary>Waits for the device's file whose name holds part, decrypts it into a new folder and deletes it in the cloud.</summary>
        public string Receive(CloudService device, string id, string part)
        {
            string name = null;
            Wait(() => (name = device.GetToDeviceContentList(id).Select(f => f.FileName).FirstOrDefault(n => n.Contains(part))) != null);
            var folder = SecurityHelperTests.NewFolder();
            device.GetToDeviceContentFile(id, name, ServerPublicKey, folder);
            device.DeleteToDeviceContentFile(id, name);
            return folder;
        }

        /// <summary>Waits until the host has sent (and so deleted) every file it prepared for devices.</summary>
        public void WaitSent()
        {
            var toDevice = Path.Combine(Folder, "RVKM", "Exchange", "ToDevice");
            Wait(() => !Directory.Exists(toDevice) || !Directory.EnumerateFiles(toDevice, "*", SearchOption.AllDirectories).Any());
        }

        public static void Wait(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    if (done())
                        return;
                }
                catch (Exception)
                {
                }
                Assert.True(DateTime.Now < end, "timed out waiting");
            }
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
