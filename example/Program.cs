// The example host: the platform's part around MedusaCloudConnector and no more. It lays out an
// app instance folder from AppData, registers the operations the handler properties name,
// starts the connector against the cloud URL it is given and then reads typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alnotor.Connectivity;
using Alnotor.Connectivity.MedusaCloud;
using Alnotor.Execution;
using Alnotor.Warehouse;

namespace ExampleHost
{
    public static class Program
    {
        /// <summary>
        /// Each constant is used twice in Start, once as the Name of a registered Operation and
        /// once as the value of a connector handler property, so the two always agree.
        /// </summary>
        public const string DocumentAddedOperation = "ДокументДобавлен";
        public const string NewExternalDocumentOperation = "НовыйВнешнийДокумент";
        public const string ProductsUploadedOperation = "ВыгрузкаНоменклатуры";

        /// <summary>
        /// Returns 1 and starts nothing when the URL or the folder is missing. Otherwise it runs
        /// commands until input ends or a line trims to quit, and the using block disposes the
        /// connector on either exit.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ExampleHost.exe CLOUD_URL APP_INSTANCE_FOLDER");
                return 1;
            }
            // Start runs outside the try, so a failure to lay out the folder or to start the
            // connector ends the program with an unhandled exception instead of an error line.
            using (var connector = Start(args[0], args[1]))
            {
                // "help" matches no case in Run, so the default branch prints the command list
                // once at startup.
                Console.WriteLine(Run(connector, "help"));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // An exception from one command is printed and the loop goes on. For example,
                    // a command without its argument gives an index out of range.
                    try
                    {
                        Console.WriteLine(Run(connector, line));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
            return 0;
        }

        /// <summary>Lays out the app instance folder, configures the platform and starts the connector.</summary>
        public static MedusaCloudConnector Start(string url, string folder)
        {
            // AppData is looked for next to the executable, and GetFiles throws if that folder
            // does not exist.
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppData");
            foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // Substring(data.Length + 1) strips the AppData path and its separator, so
                // AppData\cfg\a.xml is copied to folder\cfg\a.xml.
                var target = Path.Combine(folder, file.Substring(data.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Files already in the instance folder are left as they are, so only missing files
                // are copied and local edits survive a restart.
                if (!File.Exists(target))
                    File.Copy(file, target);
            }
            // Stored as a full path, so a relative folder argument does not depend on the current
            // directory later on.
            Alnotor.Warehouse.Main.AppInstance.Folder = Path.GetFullPath(folder);

            // Both lists are cleared before they are filled, so calling Start again in the same
            // process does not register the table or the operations twice.
            Alnotor.Warehouse.Environment.Tables.Clear();
            Alnotor.Warehouse.Environment.Tables.Add(new DocumentTableInfo { Name = "Cells", DeviceSide = true });
            Alnotor.Warehouse.Environment.Operations.Clear();
            Alnotor.Warehouse.Environment.Operations.AddRange(new[]
            {
                new Operation { Name = DocumentAddedOperation, ServerHosted = true, Body = DocumentToMedusa },
                new Operation { Name = NewExternalDocumentOperation, ServerHosted = true, Body = MedusaToDocument },
                new Operation { Name = ProductsUploadedOperation, ServerHosted = true, Body = ProductsToMedusa }
            });

            var connector = new MedusaCloudConnector
            {
                ConnectionUrl = url,
                DocumentAddedHandler = DocumentAddedOperation,
                NewExternalDocumentListHandler = NewExternalDocumentOperation,
                ProductsUploadedHandler = ProductsUploadedOperation,
                Enabled = true
            };
            // The connector is returned already initialized, and the caller owns its disposal.
            connector.Initialize();
            return connector;
        }

        /// <summary>Runs one typed command and returns what to print.</summary>
        public static string Run(MedusaCloudConnector connector, string line)
        {
            // Words are split on spaces, so a value cannot contain a space. An empty line gives no
            // words, FirstOrDefault yields null and the default branch prints the commands.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "invoke":
                    // URL is preset from the connector, but a later URL=... word overwrites it
                    // because the words are applied in order.
                    var args = new InvokeArgs { ["URL"] = connector.ConnectionUrl };
                    // Skip(2) passes over the command and the method name. Each remaining word is
                    // split at its first '=', so Key=a=b gives Key -> "a=b". A word without '='
                    // makes Substring(0, -1) throw, and Main prints that error.
                    foreach (var word in words.Skip(2))
                        args[word.Substring(0, word.IndexOf('='))] = word.Substring(word.IndexOf('=') + 1);
                    // The returned object is cast to InvokeResult. A missing method name gives an
                    // index out of range here.
                    var result = (InvokeResult)connector.InvokeMethod(words[1], new object[] { args });
                    // An "Error" entry in Results takes precedence over Result. A null Result
                    // prints as an empty string.
                    return result.Results.ContainsKey("Error") ? "error: " + result.Results["Error"] : Convert.ToString(result.Result);
                case "document":
                    // The file is deserialized, given its full path as FilePath and passed to the
                    // connector as added from an empty DeviceInfo.
                    var path = Path.GetFullPath(words[1]);
                    var doc = (Document)DataStorage.Serializer.Deserialize(File.ReadAllText(path));
                    doc.FilePath = path;
                    connector.DocumentAdded(new DeviceInfo(), doc.DocumentType, doc);
                    return "document " + doc.Id + " added";
                case "products":
                    connector.ProductsUploaded(new DeviceInfo(), true, true, false);
                    return "products uploaded";
                case "environment":
                    connector.EnvironmentUpdated(new DeviceInfo());
                    return "environment updated";
                case "tables":
                    DataStorage.EndUploadTable();
                    return "tables uploaded";
                case "exchange":
                    DocumentStorage.PrepareAllDocuments();
                    return "exchange started";
                default:
                    return "commands: invoke METHOD Key=Value... | document FILE.xml | products | environment | tables | exchange | quit";
            }
        }

        /// <summary>A document's Number and Lines ("Code*Qty*Price;...") as the Medusa DocHead and DocLine tables.</summary>
        private static ActionResult DocumentToMedusa(ActionSession session)
        {
            var doc = session.Document;
            var lines = new RowCollection();
            // Lines holds ';'-separated Code*Qty*Price entries. "A1*2*9.5;B2*1*3" gives the rows
            // (DocId, A1, 2, 9.5) and (DocId, B2, 1, 3.0), and LineCount 2 in the head. Qty must
            // parse as an integer, and Price always uses a dot as its decimal mark.
            foreach (var line in Convert.ToString(doc.Fields["Lines"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('*');
                lines.Add(NewRow(("DocId", doc.Id), ("Code", parts[0]), ("Qty", int.Parse(parts[1])), ("Price", double.Parse(parts[2], CultureInfo.InvariantCulture))));
            }
            // The head row is built after the loop so that LineCount is known.
            session["ML_DocHead"] = NewRow(("DocId", doc.Id), ("Number", doc.Fields["Number"]), ("LineCount", lines.Count));
            session["ML_DocLine"] = lines;
            session["ML_DocumentId"] = doc.Id;
            return new ActionResult { IsSuccess = true };
        }

        /// <summary>A document read from a Medusa device becomes a platform document.</summary>
        private static ActionResult MedusaToDocument(ActionSession session)
        {
            var head = (Row)session["ML_DocHead"];
            // A session without ML_DocLine gives a document with an empty Lines field.
            var lines = (RowCollection)session["ML_DocLine"] ?? new RowCollection();
            // If ML_DocumentId is unset, the cast of null sets Id to null and replaces the
            // generated default.
            var doc = new Document { Id = (string)session["ML_DocumentId"], DocumentType = "Заказ" };
            doc.Fields["Number"] = head.Fields.First(f => f.FieldName == "Number").Value;
            // Skip(1) drops each row's first field, which DocumentToMedusa makes DocId, so a row
            // (DocId, A1, 2, 9.5) turns back into "A1*2*9.5". This relies on Row keeping fields in
            // insertion order. The invariant culture keeps the dot that DocumentToMedusa parses.
            doc.Fields["Lines"] = string.Join(";", lines.Select(r => string.Join("*", r.Fields.Skip(1).Select(f => Convert.ToString(f.Value, CultureInfo.InvariantCulture)))));
            // The document goes to the platform's storage with an empty DeviceInfo, an empty
            // string and a callback that does nothing.
            DocumentStorage.SetDocumentsInternal(new List<Document> { doc }, true, false, new DeviceInfo(), "", d => { });
            return new ActionResult { IsSuccess = true };
        }

        private static ActionResult ProductsToMedusa(ActionSession session)
        {
            // Products is passed on unchanged as ML_Goods, and it is null if the session never set
            // it.
            session["ML_Goods"] = session["Products"];
            return new ActionResult { IsSuccess = true };
        }

        /// <summary>
        /// Fields are added in argument order. A repeated name updates the earlier field instead of
        /// adding a second one.
        /// </summary>
        private static Row NewRow(params (string Name, object Value)[] fields)
        {
            var row = new Row();
            foreach (var field in fields)
                row.SetField(field.Name, field.Value);
            return row;
        }
    }
}
