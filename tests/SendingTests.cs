/*
 * Tests run host commands (document, products, environment, tables, exchange) through the Harness
 * and check what registered devices receive. @android1 and @android2 get XML or zip content, while
 * TSD1 gets table files described by a .dbstruct file, which Rows parses. The example order lies
 * four folders above the test binaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Alnotor.MedusaDB;
using Alnotor.Warehouse;
using ExampleHost;
using Xunit;

namespace MedusaCloud.Tests
{
    public class SendingTests
    {
        public static readonly string Order = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/Order.xml"));
        /// <summary>
        /// The id the example order carries; expected folder and file names are built from it.
        /// </summary>
        const string OrderId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        /// <summary>The example order with another ИдУстройства line (or none).</summary>
        public static string OrderFor(string deviceLine)
        {
            // Every line that mentions ИдУстройства is replaced whole, so an empty deviceLine
            // leaves a blank line and no device; the copy goes into a fresh temp folder.
            var file = Path.Combine(SecurityHelperTests.NewFolder(), "order.xml");
            File.WriteAllLines(file, File.ReadAllLines(Order).Select(l => l.Contains("ИдУстройства") ? deviceLine : l));
            return file;
        }

        /// <summary>
        /// Parses the first .dbstruct in the folder, where First throws if there is none, then
        /// loads the data file for the table at that index and turns each row into an array.
        /// </summary>
        public static object[][] Rows(string folder, int table, string dbFile)
        {
            var db = new DB();
            db.ParseFile(Directory.GetFiles(folder, "*.dbstruct").First());
            return db.Tables[table].LoadDataFile(Path.Combine(folder, dbFile)).Select(r => r.ToArray()).ToArray();
        }

        [Fact]
        public void DocumentGoesToAnAndroidDeviceAsXmlAndToAMedusaDeviceAsTables()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                var medusa = h.Registered("TSD1");

                h.Run("document " + Order);
                // The document reaches @android1 as Заказ_ plus the id with .xml, and
                // deserializing it gives Number A-1.
                var xml = Path.Combine(h.Receive(android, "@android1", OrderId), "Заказ_" + OrderId + ".xml");
                Assert.Equal("A-1", ((Document)DataStorage.Serializer.Deserialize(File.ReadAllText(xml))).Fields["Number"]);

                // Reference tables the operation also filled stay out of the document's files.
                var operation = Alnotor.Warehouse.Environment.Operations.FindByName(Program.DocumentAddedOperation);
                var body = operation.Body;
                // The original body is captured before the swap so the wrapper fills ML_Goods and
                // then calls it rather than itself.
                operation.Body = session => { session["ML_Goods"] = new RowCollection { new Row() }; return body(session); };
                h.Run("document " + OrderFor("<Field Name=\"ИдУстройства\">TSD1</Field>"));
                var folder = h.Receive(medusa, "TSD1", OrderId);
                // TSD1 gets one head row in table 1 and two line rows in table 2, and the .cnt
                // file beside the lines holds their count, 2.
                Assert.Empty(Directory.GetFiles(folder, "sprdat*"));
                Assert.Equal(new object[] { OrderId, "A-1", 2 }, Rows(folder, 1, "dochead1_" + OrderId + ".db").Single());
                Assert.Equal(new[] { new object[] { OrderId, "A1", 3, 1.5 }, new object[] { OrderId, "B2", 1, 10.0 } }, Rows(folder, 2, "docline2_" + OrderId + ".db"));
                Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "docline2_" + OrderId + ".db.cnt")));
            }
        }

        [Fact]
        public void ProductsGoAsZipToAndroidDevicesAndAsTableFilesToMedusaDevices()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                var medusa = h.Registered("TSD1");

                h.Run("products");
                // Android gets Products.xml unchanged inside the product zip, and TSD1 gets the
                // same goods as rows of table 0 in sprdat0.db.
                var zip = h.Receive(android, "@android1", "product");
                Assert.Equal(File.ReadAllText(Path.Combine(h.Folder, "Products.xml")), File.ReadAllText(Path.Combine(zip, "Products.xml")));
                var folder = h.Receive(medusa, "TSD1", "sprdat0");
                Assert.Equal(new[] { new object[] { "A1", "Чай зелёный", 1.5 }, new object[] { "B2", "Кофе", 10.0 } }, Rows(folder, 0, "sprdat0.db"));
            }
        }

        [Fact]
        public void EnvironmentGoesToAndroidDevicesWithThePalletsBook()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");

                h.Run("environment");
                var folder = h.Receive(android, "@android1", "env");
                // The pallets book arrives renamed to its full type name, next to an
                // Environment.xml that mentions Cells.
                Assert.Equal(File.ReadAllText(Path.Combine(h.Folder, "PalletsBook.xml")), File.ReadAllText(Path.Combine(folder, "Alnotor.Warehouse.PalletsBook.xml")));
                Assert.Contains("Cells", File.ReadAllText(Path.Combine(folder, "Environment.xml")));
            }
        }

        [Fact]
        public void OnlyTablesChangedSinceTheLastSendGoToAndroidDevices()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                var tables = Path.Combine(h.Folder, "Documents", "Tables");
                File.WriteAllText(Path.Combine(tables, "Zones.xml"), "<Rows/>");
                // Zones is device-side and is sent, while Local is marked OnlyLocal and must stay
                // out, so the first send carries Cells and Zones.
                Alnotor.Warehouse.Environment.Tables.Add(new DocumentTableInfo { Name = "Zones", DeviceSide = true });
                Alnotor.Warehouse.Environment.Tables.Add(new DocumentTableInfo { Name = "Local", DeviceSide = true, OnlyLocal = true });
                File.WriteAllText(Path.Combine(tables, "Local.xml"), "<Rows/>");

                h.Run("tables");
                Assert.Equal(new[] { "Cells.xml", "Zones.xml" }, Directory.GetFiles(h.Receive(android, "@android1", "tables")).Select(Path.GetFileName).OrderBy(n => n));
                // Appending a space changes Cells.xml, so the second send holds only that file,
                // and a third send with nothing changed must leave no tables.zip in the
                // ALL_ANDROID outbox.
                File.AppendAllText(Path.Combine(tables, "Cells.xml"), " ");
                h.Run("tables");
                Assert.Equal(new[] { "Cells.xml" }, Directory.GetFiles(h.Receive(android, "@android1", "tables")).Select(Path.GetFileName));
                h.Run("tables");
                Assert.False(File.Exists(Path.Combine(h.Folder, "RVKM", "Exchange", "ToDevice", "ALL_ANDROID", "Tables", "tables.zip")));
            }
        }

        [Fact]
        public void ChangedMedusaConfigurationGoesToMedusaDevicesAndItsHashIsSaved()
        {
            using (var h = new Harness())
            {
                var medusa = h.Registered("TSD1");
                var cbf = Path.Combine(h.Folder, "RVKM", "Configuration", "config.cbf");
                // A new config.cbf is sent on exchange together with config.dbstruct.
                File.WriteAllText(cbf, "Compiled Medusa configuration. Version 2");

                h.Run("exchange");
                var folder = h.Receive(medusa, "TSD1", "config");
                Assert.Equal("Compiled Medusa configuration. Version 2", File.ReadAllText(Path.Combine(folder, "config.cbf")));
                Assert.True(File.Exists(Path.Combine(folder, "config.dbstruct")));
                // The saved RVKMConfVersion must become the file's MD5 in uppercase hex with the
                // dashes removed, so AB-01 becomes AB01; the check is passed to Harness.Wait.
                using (var md5 = MD5.Create())
                    Harness.Wait(() => (string)h.Settings["RVKMConfVersion"] == BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(cbf))).Replace("-", ""));
            }
        }

        [Fact]
        public void FailedSendStaysQueuedAcrossARestartUntilTheCloudIsBack()
        {
            using (var h = new Harness())
            {
                var android = h.Registered("@android1");
                // With the cloud stopped, neither the document nor the exchange delivers anything.
                // After a restart the pending entry for @android1 must still be in ToSend, and the
                // next exchange with the cloud back delivers the order.
                h.Cloud.Stop();
                h.Run("document " + Order);
                h.Run("exchange");

                h.Restart();
                Assert.NotNull(h.Settings["ToSend"]["@android1"]);
                h.Cloud.Start();
                h.Run("exchange");
                Assert.True(File.Exists(Path.Combine(h.Receive(android, "@android1", OrderId), "Заказ_" + OrderId + ".xml")));
            }
        }

        [Fact]
        public void AllAndroidAllMedusaAndOneDeviceChooseWhoseKeysAFileGoesTo()
        {
            using (var h = new Harness())
            {
                var android1 = h.Registered("@android1");
                var android2 = h.Registered("@android2");
                var medusa = h.Registered("TSD1");

                // Products go to every device but the order only to @android1, so once these are
                // received and WaitSent returns, no device may have anything left.
                h.Run("products");
                h.Run("document " + Order);
                h.Receive(android1, "@android1", "product");
                h.Receive(android2, "@android2", "product");
                h.Receive(medusa, "TSD1", "sprdat0");
                h.Receive(android1, "@android1", OrderId);
                h.WaitSent();

                Assert.Empty(android2.GetToDeviceContentList("@android2"));
                Assert.Empty(android1.GetToDeviceContentList("@android1"));
                Assert.Empty(medusa.GetToDeviceContentList("TSD1"));
            }
        }

        [Fact]
        public void NothingIsSentForADocumentWithoutDeviceOrAnOperationNotServerHosted()
        {
            using (var h = new Harness())
            {
                h.Registered("@android1");
                var toDevice = Path.Combine(h.Folder, "RVKM", "Exchange", "ToDevice");

                // An order without a device line throws. With the operation no longer
                // server-hosted, the document puts no file anywhere under ToDevice.
                Assert.Throws<Exception>(() => h.Run("document " + OrderFor("")));
                Alnotor.Warehouse.Environment.Operations.FindByName(Program.DocumentAddedOperation).ServerHosted = false;
                h.Run("document " + Order);
                Assert.Empty(Directory.GetFiles(toDevice, "*", SearchOption.AllDirectories));
            }
        }
    }
}
