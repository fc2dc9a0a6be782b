using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alnotor.Connectivity.MedusaCloud;
using Alnotor.Connectivity.MedusaCloud.Security;
using Alnotor.Execution;
using Alnotor.MedusaDB;
using Alnotor.Warehouse;
using ExampleHost;
using Xunit;

namespace MedusaCloud.Tests
{
    public class ReceivingTests
    {
        static string NewFolder() => SecurityHelperTests.NewFolder();

        /// <summary>A folder with the files a device sends: an Android document, or a Medusa document's tables.</summary>
        static string Outbox(string deviceId, string docId)
        {
            var folder = NewFolder();
            if (deviceId.StartsWith("@"))
            {
                var doc = new Document { Id = docId, DocumentType = "Приход", UserId = "user7" };
                doc.Fields["Number"] = "P-" + docId;
                DataStorage.Serializer.Serialize(doc, Path.Combine(folder, docId + ".xml"));
                return folder;
            }
            var db = new DB();
            db.ParseFile(MedusaDBTests.ConfigStruct);
            MedusaDBTests.Write(db.Tables[1], 1, docId, folder, new Dictionary<string, object> { ["DocId"] = docId, ["Number"] = "M-1", ["LineCount"] = 1 });
            MedusaDBTests.Write(db.Tables[2], 2, docId, folder, new Dictionary<string, object> { ["DocId"] = docId, ["Code"] = "A1", ["Qty"] = 4, ["Price"] = 2.5 });
            return folder;
        }

        /// <summary>
        /// Stored documents are expected under Documents, named by document type and id, as in
        /// "Приход_d1.xml".
        /// </summary>
        static string Stored(Harness h, string fileName) => Path.Combine(h.Folder, "Documents", fileName);

        static Document Load(string file) => (Document)DataStorage.Serializer.Deserialize(File.ReadAllText(file));

        [Fact]
        public void AndroidDocumentsAndLicencesFromTheCloudLandInTheHost()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                var outbox = Outbox("@android1", "d1");
                // The licence travels in the same outbox as the document. It is expected to be
                // copied to both the License and the PlatformLicense folders.
                File.WriteAllText(Path.Combine(outbox, "license_tsd.xml"), "<License/>");
                android.PostFromDeviceContentFile("@android1", outbox, h.ServerPublicKey);

                h.Run("exchange");
                var input = Path.Combine(h.Folder, "RVKM", "Exchange", "FromDevice", "@android1");
                // Waiting until the device's FromDevice folder is also empty makes sure the host
                // has finished with the whole outbox, licence included, before the asserts.
                Harness.Wait(() => File.Exists(Stored(h, "Приход_d1.xml")) && Directory.GetFiles(input).Length == 0);
                // The document keeps its own UserId instead of taking the device's.
                Assert.Equal("user7", Load(Stored(h, "Приход_d1.xml")).UserId);
                Assert.Equal("<License/>", File.ReadAllText(Path.Combine(h.Folder, "License", "license_tsd.xml")));
                Assert.Equal("<License/>", File.ReadAllText(Path.Combine(h.Folder, "PlatformLicense", "license_tsd.xml")));
                // An empty list shows the host deleted the device's file from the cloud after
                // handling it.
                Assert.Empty(h.Server.GetFromDeviceContentList("@android1"));
            }
        }

        [Fact]
        public void MedusaDocumentsFromTheCloudGoToTheNewExternalDocumentListOperation()
        {
            using (var h = new Harness())
            {
                var medusa = h.Registered("TSD1");
                medusa.PostFromDeviceContentFile("TSD1", Outbox("TSD1", "m1"), h.ServerPublicKey);

                h.Run("exchange");
                Harness.Wait(() => File.Exists(Stored(h, "Заказ_m1.xml")));
                var doc = Load(Stored(h, "Заказ_m1.xml"));
                Assert.Equal("M-1", doc.Fields["Number"]);
                // The document's line is expected to be flattened into one field as
                // code*quantity*price.
                Assert.Equal("A1*4*2.5", doc.Fields["Lines"]);
            }
        }

        [Fact]
        public void EncryptedFilesInTheMdlpFolderAreHandledWithoutTheCloud()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                // The encrypted file goes straight into the MDLP input folder. It is encrypted
                // with the key agreed from the server's public key and the device's private key,
                // as a device would do.
                var deviceFolder = Directory.CreateDirectory(Path.Combine(h.Folder, "MDLP", "Exchange", "FromDevice", "@android1")).FullName;
                using (var file = File.Create(Path.Combine(deviceFolder, "d2.zip.enc")))
                    SecurityHelper.EncryptZip(Outbox("@android1", "d2"), SecurityHelper.ECCAgreementFromText(h.ServerPublicKey, android.PrivateKey), file);
                // With the cloud stopped, the document can only come from the MDLP folder.
                h.Cloud.Stop();

                h.Run("exchange");
                Harness.Wait(() => File.Exists(Stored(h, "Приход_d2.xml")));
                Assert.Equal("P-d2", Load(Stored(h, "Приход_d2.xml")).Fields["Number"]);
            }
        }

        [Fact]
        public void FolderExchangeServiceProcessesAFlaggedFolderAndKeepsRegistrationDataInMemory()
        {
            var folder = NewFolder();
            // No Harness here, so the app folder is set directly for the service to work under.
            Alnotor.Warehouse.Main.AppInstance.Folder = folder;
            var input = Directory.CreateDirectory(Path.Combine(folder, "RVKM", "Exchange", "FromDevice")).FullName;
            File.WriteAllText(Path.Combine(input, "doc.xml"), "<x/>");
            var service = new FolderExchangeService { Timeout = 50 };
            service.Start();
            // doc.xml already exists before the service starts. Writing the flag afterwards is
            // what the test expects to trigger processing; an empty input folder then shows the
            // files were taken.
            File.WriteAllText(Path.Combine(input, "INPUT_FLAG.txt"), "");
            Harness.Wait(() => Directory.GetFiles(input).Length == 0);

            // Registration data is only kept in memory: set, read back, cleared, then null.
            Assert.True(service.SetRegisterData("", "s1", "TC52~Склад"));
            Assert.Equal("TC52~Склад", service.GetRegisterData("", "s1"));
            Assert.True(service.ClearRegisterData("", "s1"));
            Assert.Null(service.GetRegisterData("", "s1"));
            // Stop runs on its own thread with a 5-second join, so a Stop that hangs fails the
            // test instead of blocking the run.
            var stopped = new Thread(service.Stop);
            stopped.Start();
            Assert.True(stopped.Join(5000));
        }

        [Fact]
        public void FilesThatFailToDecryptOrComeWithoutAKeyAreLoggedAndTheOthersHandled()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // The platform log writes to the console, so the console is captured. It is
            // synchronized because host threads may write at the same time, and it is restored in
            // finally.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                using (var h = new Harness())
                {
                    var android = h.Registered("@android1");
                    // Encrypted for a freshly made key rather than the server's, so the host
                    // cannot decrypt it and is expected to log "Ошибка обработки файла".
                    android.PostFromDeviceContentFile("@android1", Outbox("@android1", "bad"), SecurityHelper.ECCGenKey(256).ExportPublic());
                    android.PostFromDeviceContentFile("@android1", Outbox("@android1", "good"), h.ServerPublicKey);
                    // This device sends its key but is never registered through the operation, so
                    // "Нет публичного ключа для устройства" is expected. The wait for an empty
                    // device list checks that failed files are removed from the cloud too.
                    var stranger = h.Device("@stranger");
                    stranger.PostFromDeviceContentFile("@stranger", Outbox("@stranger", "strange"), h.ServerPublicKey);

                    h.Run("exchange");
                    Harness.Wait(() => File.Exists(Stored(h, "Приход_good.xml")) && h.Server.GetFromDeviceList().Count == 0);
                    Assert.False(File.Exists(Stored(h, "Приход_bad.xml")));
                    Assert.False(File.Exists(Stored(h, "Приход_strange.xml")));
                    Assert.Contains("Ошибка обработки файла", log.ToString());
                    Assert.Contains("Нет публичного ключа для устройства", log.ToString());
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void AFailingOperationLeavesTheResultFalse()
        {
            using (var h = new Harness())
            {
                var medusa = h.Registered("TSD1");
                // Reads the connector's private _exchService field by reflection, so renaming that
                // field breaks this test.
                var service = (AbstractExchangeService)typeof(MedusaCloudConnector).GetField("_exchService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Connector);
                var results = new List<bool>();
                service.OnNewDocument += (sender, ea) => results.Add(ea.Result);
                // The new body returns an ActionResult whose IsSuccess is left false, so the
                // document is expected to be reported with Result false and not stored.
                Alnotor.Warehouse.Environment.Operations.FindByName(Program.NewExternalDocumentOperation).Body = session => new ActionResult { Error = "отказ" };
                medusa.PostFromDeviceContentFile("TSD1", Outbox("TSD1", "m2"), h.ServerPublicKey);

                h.Run("exchange");
                Harness.Wait(() => results.Count == 1);
                Assert.False(results[0]);
                Assert.False(File.Exists(Stored(h, "Заказ_m2.xml")));
            }
        }
    }
}
