// Stand-in for the warehouse platform (the host that loads the connector): its storages, its
// environment (tables and the operations the host configured) and the events the host raises.
// Everything is kept under the app instance folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Alnotor.Connectivity;
using Alnotor.Execution;
using Alnotor.Warehouse.SQLite;
using ICSharpCode.SharpZipLib.Zip;

namespace Alnotor.Execution
{
    public class ActionResult
    {
        public bool IsSuccess { get; set; }
        public string Error { get; set; }
    }

    public static class OperationAction
    {
        /// <summary>Runs the body the host gave the operation.</summary>
        public static ActionResult Execute(Warehouse.Operation operation, Warehouse.ActionSession session, object context)
        {
            return operation.Body(session);
        }
    }
}

namespace Alnotor.Warehouse
{
    public class Operation
    {
        public string Name { get; set; }
        public bool ServerHosted { get; set; }
        public Func<ActionSession, ActionResult> Body { get; set; }
    }

    public class OperationCollection : List<Operation>
    {
        public Operation FindByName(string name)
        {
            return Find(o => o.Name == name);
        }
    }

    public class DocumentTableInfo
    {
        public string Name { get; set; }
        public bool DeviceSide { get; set; }
        public bool OnlyLocal { get; set; }
        public bool IsSQLTable { get; set; }
    }

    /// <summary>The host's configuration: its tables and operations.</summary>
    public static class Environment
    {
        public static List<DocumentTableInfo> Tables { get; } = new List<DocumentTableInfo>();
        public static OperationCollection Operations { get; } = new OperationCollection();
    }

    /// <summary>A table kept as a file under DocumentsPath\Tables; its version is the file's hash.</summary>
    public class Table
    {
        public Table(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public string Version
        {
            get
            {
                using (var md5 = MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(FileName))).Replace("-", "");
            }
        }

        internal static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipOutputStream(ms))
                    foreach (var entry in entries)
                    {
                        zip.PutNextEntry(new ZipEntry(entry.Key));
                        zip.Write(entry.Value, 0, entry.Value.Length);
                    }
                return ms.ToArray();
            }
        }

        internal static KeyValuePair<string, byte[]> Entry(string file)
        {
            return new KeyValuePair<string, byte[]>(Path.GetFileName(file), File.ReadAllBytes(file));
        }
    }

    public static class TableStorage
    {
        public static string TablesPath => Directory.CreateDirectory(Path.Combine(PathConfiguration.DocumentsPath, "Tables")).FullName;

        /// <summary>The table's file, or null when the table has none.</summary>
        public static Table GetTable(DocumentTableInfo info)
        {
            var file = Path.Combine(TablesPath, info.IsSQLTable ? SQLiteTableFile.GetEnvironmentTableFileName(info.Name) : info.Name + ".xml");
            if (!File.Exists(file))
                return null;
            return info.IsSQLTable ? new SQLiteTable(file) : new Table(file);
        }
    }

    public class TablesManager
    {
        /// <summary>
        /// The files of the device-side tables whose version differs from the one the device has
        /// in versions["#Table:NAME"].
        /// </summary>
        public void IntNeedExchangeTables(DeviceInfo device, InvokeArgs versions, ref List<string> tableFiles, ref List<string> handledFiles, bool compress)
        {
            foreach (var info in Environment.Tables.Where(t => t.DeviceSide && !t.OnlyLocal))
            {
                var table = TableStorage.GetTable(info);
                var deviceVersion = versions.GetString("#Table:" + info.Name);
                if (table != null && deviceVersion != null && deviceVersion != table.Version)
                    tableFiles.Add(table.FileName);
            }
        }

        public void ZipTablesToFile(string path, ref List<string> tableFiles, ref List<string> handledFiles)
        {
            File.WriteAllBytes(path, Table.Zip(tableFiles.Select(Table.Entry)));
        }
    }

    public class EnvironmentManager
    {
        /// <summary>A zip holding Environment.xml: the host's tables and operations.</summary>
        public byte[] CreateEnvironmentThingsAsZip(string version)
        {
            var xml = new XElement("Environment", new XAttribute("Version", version),
                Environment.Tables.Select(t => new XElement("Table", new XAttribute("Name", t.Name), new XAttribute("DeviceSide", t.DeviceSide))),
                Environment.Operations.Select(o => new XElement("Operation", new XAttribute("Name", o.Name))));
            return Table.Zip(new[] { new KeyValuePair<string, byte[]>("Environment.xml", System.Text.Encoding.UTF8.GetBytes(xml.ToString())) });
        }
    }

    /// <summary>Products kept in Products.xml under the app folder, one &lt;Row&gt; of &lt;Field Name&gt; each.</summary>
    public static class ProductsBook
    {
        private static string ProductsFile => Path.Combine(Main.AppInstance.Folder, "Products.xml");

        public static RowCollection Products
        {
            get
            {
                var rows = new RowCollection();
                if (!File.Exists(ProductsFile))
                    return rows;
                foreach (var element in XElement.Load(ProductsFile).Elements("Row"))
                {
                    var row = new Row();
                    foreach (var field in element.Elements("Field"))
                        row.SetField((string)field.Attribute("Name"), field.Value);
                    rows.Add(row);
                }
                return rows;
            }
        }

        /// <summary>The zip of the products file that Android devices receive.</summary>
        public static string GetProductZipFilePath()
        {
            var zipFile = Path.Combine(Main.AppInstance.Folder, "Products.zip");
            if (File.Exists(ProductsFile))
                File.WriteAllBytes(zipFile, Table.Zip(new[] { Table.Entry(ProductsFile) }));
            return zipFile;
        }
    }

    public static class DeviceStorage
    {
        private static readonly Dictionary<string, DeviceInfo> _devices = new Dictionary<string, DeviceInfo>();
        private static string _loadedFrom;

        /// <summary>Devices.txt in the main data folder: one device a line, id and user id.</summary>
        public static string FileName => Path.Combine(Main.AppInstance.Folders.MainDataFolder, "Devices.txt");

        private static Dictionary<string, DeviceInfo> Devices
        {
            get
            {
                if (_loadedFrom != FileName)
                {
                    _devices.Clear();
                    if (File.Exists(FileName))
                        foreach (var parts in File.ReadAllLines(FileName).Select(l => l.Split('\t')))
                            _devices[parts[0]] = new DeviceInfo { DeviceId = parts[0], UserId = parts[1] };
                    _loadedFrom = FileName;
                }
                return _devices;
            }
        }

        public static void Register(DeviceInfo info)
        {
            lock (_devices)
                Devices[info.DeviceId] = info;
        }

        public static void Unregister(string deviceId)
        {
            lock (_devices)
                Devices.Remove(deviceId);
        }

        public static void Persist()
        {
            lock (_devices)
                File.WriteAllLines(FileName, Devices.Values.Select(d => d.DeviceId + "\t" + d.UserId));
        }
    }

    public static class DocumentStorage
    {
        private static readonly ConcurrentDictionary<string, object> _locks = new ConcurrentDictionary<string, object>();

        /// <summary>Raised by the host when it collects documents from devices.</summary>
        public static event EventHandler OnPrepareAllDocments;

        public static void PrepareAllDocuments()
        {
            OnPrepareAllDocments?.Invoke(null, EventArgs.Empty);
        }

        public static object GetDocumentLock(string documentId)
        {
            return _locks.GetOrAdd(documentId, id => new object());
        }

        /// <summary>Stores the documents under DocumentsPath and calls saved for each.</summary>
        public static void SetDocumentsInternal(List<Document> documents, bool overwrite, bool notify, DeviceInfo deviceInfo, string comment, Action<Document> saved)
        {
            foreach (var doc in documents)
            {
                if (string.IsNullOrEmpty(doc.UserId))
                    doc.UserId = deviceInfo.UserId;
                doc.FilePath = Path.Combine(PathConfiguration.DocumentsPath, doc.GetDocumentFileNameByDocumentType());
                lock (GetDocumentLock(doc.Id))
                    DataStorage.Serializer.Serialize(doc, doc.FilePath);
                saved(doc);
            }
        }
    }

    public static class DataStorage
    {
        public static Serializer Serializer { get; } = new Serializer();

        /// <summary>Raised by the host when a table upload or apply has ended.</summary>
        public static event EventHandler UploadTableEnded;
        public static event EventHandler ApplyTableEnded;

        public static void EndUploadTable()
        {
            UploadTableEnded?.Invoke(null, EventArgs.Empty);
        }

        public static void EndApplyTable()
        {
            ApplyTableEnded?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace Alnotor.Warehouse.SQLite
{
    public static class SQLiteFile
    {
        public enum OpenType { Read }

        public static SQLiteTableFile GetEnvironmentTableFileByFileName(string fileName, DocumentTableInfo info, OpenType openType)
        {
            return new SQLiteTableFile { EnvironmentTable = new SQLiteTable(fileName) };
        }
    }

    public class SQLiteTableFile : IDisposable
    {
        public static string GetEnvironmentTableFileName(string tableName)
        {
            return tableName + ".sqlite";
        }

        public Table EnvironmentTable { get; set; }

        public void Dispose() { }
    }

    public class SQLiteTable : Table
    {
        public SQLiteTable(string fileName) : base(fileName) { }
    }
}
