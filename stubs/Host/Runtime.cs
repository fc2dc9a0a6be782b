// Stand-in for the warehouse platform (the host that loads the connector): its log, its app
// instance and folders, and the XML form of documents. The host sets Main.AppInstance.Folder;
// everything the platform keeps lives under that folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Alnotor.Common;

namespace Alnotor
{
    public static class Log
    {
        public enum LogType { Debug, Info, Warning, Error }

        public static void Write(string message, LogType type = LogType.Info)
        {
            if (type != LogType.Debug)
                Console.WriteLine(type + ": " + message);
        }

        public static void Write(string message, Exception ex, LogType type = LogType.Error)
        {
            Write(message + " " + ex, type);
        }

        public static void Write(Exception ex)
        {
            Write(ex.ToString(), LogType.Error);
        }
    }

    public static class LR
    {
        public static string GetLog(string text)
        {
            return text;
        }
    }
}

namespace Alnotor.Common
{
    public class AppInstance
    {
        public string Id { get; set; } = "1";
        public string Folder { get; set; }
        public AppFolders Folders => new AppFolders(Folder);
    }

    /// <summary>The folders under the app instance folder; each is made when asked for.</summary>
    public class AppFolders
    {
        private readonly string _root;

        public AppFolders(string root)
        {
            _root = root;
        }

        public string BackupPath => Sub("Backup");
        public string MainDataFolder => Sub("Data");
        public string LicenseFolder => Sub("License");

        internal string Sub(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }
    }
}

namespace Alnotor.Infrastructure
{
    public static class FolderInfo
    {
        public static string GetPlatformLicenseDir()
        {
            return Warehouse.Main.AppInstance.Folders.Sub("PlatformLicense");
        }
    }
}

namespace Alnotor.Warehouse
{
    public static class Main
    {
        public static AppInstance AppInstance { get; } = new AppInstance();
    }

    public class BaseRuntimeContext
    {
        public static BaseRuntimeContext Current { get; } = new BaseRuntimeContext();
        public AppInstance AppInstance => Main.AppInstance;
        public Serializer Serializer => DataStorage.Serializer;
        public EnvironmentManager EnvironmentManager { get; } = new EnvironmentManager();
        public TablesManager TablesManager { get; } = new TablesManager();
    }

    public static class PathConfiguration
    {
        public static string PalletsBookPath => Path.Combine(Main.AppInstance.Folder, "PalletsBook.xml");
        public static string DocumentsPath => Main.AppInstance.Folders.Sub("Documents");
    }

    public static class WinMachineHardwareId
    {
        public static string Value()
        {
            return System.Environment.MachineName;
        }
    }

    /// <summary>
    /// Documents as XML: &lt;Document Id DocumentType UserId&gt; with one &lt;Field Name&gt; per field.
    /// </summary>
    public class Serializer
    {
        public object Deserialize(string xml)
        {
            var root = XElement.Parse(xml);
            if (root.Name != "Document")
                return null;
            var doc = new Document
            {
                Id = (string)root.Attribute("Id"),
                DocumentType = (string)root.Attribute("DocumentType"),
                UserId = (string)root.Attribute("UserId")
            };
            foreach (var field in root.Elements("Field"))
                doc.Fields[(string)field.Attribute("Name")] = field.Value;
            return doc;
        }

        public void Serialize(Document doc, string file)
        {
            new XElement("Document",
                new XAttribute("Id", doc.Id ?? ""),
                new XAttribute("DocumentType", doc.DocumentType ?? ""),
                new XAttribute("UserId", doc.UserId ?? ""),
                doc.Fields.Select(f => new XElement("Field", new XAttribute("Name", f.Key), Convert.ToString(f.Value)))).Save(file);
        }
    }
}
