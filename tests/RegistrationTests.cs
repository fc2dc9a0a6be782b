/*
 * Tests drive the cloud connector through a Harness and check that registration settings persist
 * across restarts. They also cover the invoke commands for devices and registration barcodes, and
 * the device-side file exchange. Each test builds a fresh Harness in a using block. Invoke
 * failures come back from h.Run as text starting with "error:".
 */
using System.IO;
using System.Linq;
using System.Threading;
using Alnotor.Connectivity.MedusaCloud;
using Alnotor.Connectivity.MedusaCloud.Security;
using Alnotor.Warehouse;
using Xunit;

namespace MedusaCloud.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void InitializeRegistersAndSavesSettingsThatASecondStartReuses()
        {
            using (var h = new Harness())
            {
                // A first start must leave Token and ServerToken filled, and a PublicKey that is
                // exactly the export of the saved PrivateKey.
                var first = h.Settings;
                Assert.NotEmpty((string)first["Token"]);
                Assert.NotEmpty((string)first["ServerToken"]);
                Assert.Equal(((string)first["PrivateKey"]).ExportPublic(), (string)first["PublicKey"]);

                // Restarting must reuse the saved key pair instead of generating a new one, so the
                // private key stays the same.
                h.Restart();
                Assert.Equal((string)first["PrivateKey"], (string)h.Settings["PrivateKey"]);
                // Even with the settings file deleted, the test expects Settings to give the first
                // token after Deinitialize.
                File.Delete(h.SettingsFile);
                h.Connector.Deinitialize();
                Assert.Equal((string)first["Token"], (string)h.Settings["Token"]);

                // One thread reloads the settings while another saves them.
                var service = new SettingsService { ConnectionUrl = h.Url };
                service.Load();
                // Each thread loops 10000 times as a background thread, so one that stays blocked
                // does not keep the test process alive.
                var load = new Thread(() => { for (int i = 0; i < 10000; i++) service.Load(); }) { IsBackground = true };
                var save = new Thread(() => { for (int i = 0; i < 10000; i++) service.Save(); }) { IsBackground = true };
                load.Start();
                save.Start();
                // Join returns false after 20 seconds; because of &&, a load thread that times out
                // fails the check without waiting on the save thread.
                Assert.True(load.Join(20000) && save.Join(20000), "loading and saving the settings deadlocked");
            }
        }

        /// <summary>
        /// Exposes LoadSettings and SaveSettings as public methods so the threads above can call
        /// them on a fresh service.
        /// </summary>
        class SettingsService : CloudExchangeService
        {
            public void Load() => LoadSettings();
            public void Save() => SaveSettings();
        }

        [Fact]
        public void CheckConnectionReturnsTokenAndPublicKey()
        {
            using (var h = new Harness())
                Assert.Equal(h.Settings["Token"] + "@" + h.ServerPublicKey, h.Run("invoke ПроверитьСоединение"));
        }

        [Fact]
        public void DeviceListShowsWaitingAndRegisteredDevices()
        {
            using (var h = new Harness())
            {
                // Entries come back as id@flag joined by |; the device that was only announced
                // shows 1 and the registered one shows 0.
                h.Registered("@old");
                h.Device("@new");
                Assert.Equal("@new@1|@old@0", h.Run("invoke СписокУстройство"));
            }
        }

        [Fact]
        public void RegisterDeviceChecksTheSessionKeyAndKeepsTheDevice()
        {
            using (var h = new Harness())
            {
                var device = h.Device("@a1", "5678");
                // A session key other than the one the device announced returns False and leaves
                // the device marked new.
                Assert.Equal("False", h.Run("invoke ЗарегистрироватьУстройство DeviceId=@a1 SessionKey=1234"));
                Assert.True(device.GetClientInfo("@a1").IsNew);

                // The matching key stores the device's public key under DevicePublicKeys and
                // writes its id as the first tab-separated field of a line in the device storage
                // file.
                Assert.Equal("True", h.Run("invoke ЗарегистрироватьУстройство DeviceId=@a1 SessionKey=5678"));
                Assert.Equal(device.PrivateKey.ExportPublic(), (string)h.Settings["DevicePublicKeys"]["@a1"]);
                Assert.False(device.GetClientInfo("@a1").IsNew);
                Assert.Contains("@a1", File.ReadAllLines(DeviceStorage.FileName).Select(l => l.Split('\t')[0]));
                // An id that never announced a key gives an error string rather than False.
                Assert.StartsWith("error:", h.Run("invoke ЗарегистрироватьУстройство DeviceId=@nokey SessionKey=1"));
            }
        }

        [Fact]
        public void RemovedDeviceIsForgottenEverywhere()
        {
            using (var h = new Harness())
            {
                var device = h.Registered("@gone");
                // Removal must drop the device from the list, from the storage file and from the
                // cloud, where asking for its info then throws CloudException.
                Assert.Equal("True", h.Run("invoke УдалитьУстройство DeviceId=@gone"));
                Assert.Equal("", h.Run("invoke СписокУстройство"));
                Assert.DoesNotContain("@gone", File.ReadAllText(DeviceStorage.FileName));
                Assert.Throws<CloudException>(() => device.GetClientInfo("@gone"));
            }
        }

        [Fact]
        public void RegistrationBarcodeDataRoundTripsAndUnknownMethodsAreErrors()
        {
            using (var h = new Harness())
            {
                // Barcode data is kept by DataId; after clearing, reading it is an error, and an
                // unknown method gives this exact message.
                Assert.Equal("True", h.Run("invoke УстановитьШтрихкодРегистрации DataId=s1 BarcodeRegisterData=TC52~Склад"));
                Assert.Equal("TC52~Склад", h.Run("invoke ПолучитьШтрихкодРегистрации DataId=s1"));
                Assert.Equal("True", h.Run("invoke ОчиститьШтрихкодРегистрации DataId=s1"));
                Assert.StartsWith("error:", h.Run("invoke ПолучитьШтрихкодРегистрации DataId=s1"));
                Assert.Equal("error: Неизвестный метод", h.Run("invoke НетТакого"));
            }
        }

        [Fact]
        public void CheckConnectionReportsACloudThatDoesNotAnswer()
        {
            using (var h = new Harness())
            {
                h.Cloud.Stop();
                Assert.Equal("error: Ошибка подключения к облачному серверу MeduzaCloud", h.Run("invoke ПроверитьСоединение"));
            }
        }

        [Fact]
        public void DeviceSideCallsExchangeFilesWithTheServer()
        {
            using (var h = new Harness())
            {
                var device = h.Device("@d1", "42");
                Assert.True(device.GetClientInfo("@d1").IsNew);
                Assert.Equal("42", h.Server.GetPublicKey("@d1").SessionKey);

                var outbox = SecurityHelperTests.NewFolder();
                File.WriteAllText(Path.Combine(outbox, "doc.xml"), "<from/>");
                // The outbox is encrypted for the server's public key, read back on the server as
                // doc.zip.enc with the device's public key, and unpacked into the returned folder.
                device.PostFromDeviceContentFile("@d1", outbox, h.ServerPublicKey);
                var received = SecurityHelperTests.NewFolder();
                Assert.Equal(received, h.Server.GetFromDeviceContentFile("@d1", "doc.zip.enc", device.PrivateKey.ExportPublic(), received));
                Assert.Equal("<from/>", File.ReadAllText(Path.Combine(received, "doc.xml")));

                File.WriteAllText(Path.Combine(outbox, "doc.xml"), "<to/>");
                // In the reverse direction the server posts under the name answer, and the device
                // finds that single entry, unpacks it and deletes it, leaving the list empty.
                h.Server.PostToDeviceContentFile("@d1", outbox, device.PrivateKey.ExportPublic(), "answer");
                var name = device.GetToDeviceContentList("@d1").Single().FileName;
                var files = device.GetToDeviceContentFile("@d1", name, h.ServerPublicKey, received);
                Assert.Equal("<to/>", File.ReadAllText(files.Single()));
                device.DeleteToDeviceContentFile("@d1", name);
                Assert.Empty(device.GetToDeviceContentList("@d1"));
            }
        }
    }
}
