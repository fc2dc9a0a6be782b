/*
 * Connects the warehouse to a cloud exchange service. Document and product events run a named
 * server-side operation and push its session through the service, while environment and table
 * events push data directly. Documents arriving from the service are handed to another operation.
 * Initialize subscribes to the service and storage events and starts the service; Deinitialize,
 * Dispose and setting Enabled to false unsubscribe and stop it. InvokeMethod exposes device
 * registration and connection checks by method name, and TableInfo moves one table's rows between
 * data files and a row collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Alnotor.Connectivity;
using Alnotor.Licensing;
using Alnotor.Warehouse;
using Alnotor.Execution;
using Alnotor.DataCollection.Xml;
using OperationTable = Alnotor.Warehouse.Table;


namespace Alnotor.Connectivity.MedusaCloud
{
    public partial class MedusaCloudConnector : IConnector
    {
        [DisplayName("Документ добавлен"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.DocumentCreated, true)]
        public string DocumentAddedHandler { get; set; }

        [DisplayName("Найден новый внешний документ"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.NewExternalDocumentList, true)]
        public string NewExternalDocumentListHandler { get; set; }

        [DisplayName("Выгружена номенклатура"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.ProductsUploaded, true)]
        public string ProductsUploadedHandler { get; set; }

        [EventHandlerProperty(EventType.EnvironmentUpdated, true)]
        public string EnvironmentUpdatedHandler { get; set; } = "1";

        /// <summary>
        /// Created with the connector; ConnectionUrl reads and writes straight through to it, and
        /// every send and event subscription here goes through it.
        /// </summary>
        private readonly IExchangeService _exchService= new CloudExchangeService();
        private bool _enabled;

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                // Turning the connector off stops event processing at once, but turning it on does
                // not start it; that happens only in Initialize.
                if (!Enabled)
                    StopEventProcessor();
            }
        }

        [DocumentEventProcessor(DocumentType = "*", EventType = EventType.DocumentCreated)]
        public virtual object DocumentAdded(DeviceInfo di, string documentTypeName, Document doc)
        {
            // With the connector off or no handler set, the document passes through untouched;
            // every path that completes returns the same doc.
            if (!Enabled || string.IsNullOrEmpty(DocumentAddedHandler))
                return doc;

            var res=ExecuteOperationHandler(DocumentAddedHandler,null, doc);
            
            // A null session means the operation was missing, not server-hosted, failed or threw,
            // so nothing is sent.
            if (res == null) return doc;
            
            var deviceId = GetDeviceId(doc,res);
            
            _exchService.SendDocument(res,deviceId);

            return doc;
        }

        /// <summary>
        /// A device id set in the session by the handler operation takes precedence over the
        /// document's own field; if both are empty an exception is thrown and the document is not
        /// sent.
        /// </summary>
        private string GetDeviceId(Document doc,ActionSession session)
        {
            var deviceId = Convert.ToString(session["ИдУстройства"]) ?? "";
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Convert.ToString(doc.Fields["ИдУстройства"]) ?? "";
                if (string.IsNullOrEmpty(deviceId)) throw new Exception(LR.GetLog("У документа не указан ИдУстройства!"));
            }

            return deviceId;
        }

        [EventProcessor(EventType = EventType.ProductsUploaded)]
        public virtual void ProductsUploaded(DeviceInfo di, bool success, bool overwriteExisting, bool generateFullTextSearch)
        {
            if (!Enabled || string.IsNullOrEmpty(ProductsUploadedHandler))
                return;
            var session = new ActionSession();
            session["Products"] = ProductsBook.Products;
            ExecuteOperationHandler(ProductsUploadedHandler, session, null);

            // The products are sent even when the handler operation fails, because the session
            // built here is passed on regardless of the handler's result.
            _exchService.SendProducts(session);
        }

        /// <summary>
        /// Answers a service request for products for one device; it is subscribed only while event
        /// processing runs, so it does not check Enabled, and like ProductsUploaded it sends the
        /// session whatever the operation returned.
        /// </summary>
        private void _exchService_OnNeedProducts(object sender, string deviceId)
        {
            var session = new ActionSession();
            session["Products"] = ProductsBook.Products;
            ExecuteOperationHandler(ProductsUploadedHandler, session, null);
            _exchService.SendProducts(session,deviceId);
        }

        #region Настройки Cloud

        [Description("Идентификатор.")]
        public string Id { get; set; }

        [XmlSerializable(XmlSerializationType.Never)]
        public bool Initialized { get; private set; }
        public int Timeout { get; set; }
        public TimeoutBehavaior TimeoutBehavaior { get; set; }
        public bool IsSelfTimeoutBehavior { get { return false; } }
        public bool IsSupportDeviceInfoInArgs { get { return true; } }

        public void CheckLicenseLimitations(List<LicenseExternalSystem> supportedSystems)
        {
        }


        public void Initialize()
        {
            Initialized = true;
            // StartEventProcessor stops the service and removes each handler before adding it, so
            // calling Initialize again leaves a single subscription per event.
            StartEventProcessor();
            Log.Write("MedusaCloudConnector Initialized.", Log.LogType.Info);
        }

        public void Deinitialize()
        {
            StopEventProcessor();

            Initialized = false;
        }

        [DisplayName("Адрес сервера"), Category("Параметры обмена")]
        public string ConnectionUrl
        {
            get { return _exchService.ConnectionUrl; }
            set { _exchService.ConnectionUrl = value; }
        }

        #endregion

        public object InvokeMethod(string methodName, object[] args)
        {
            // Only the first argument is used and it must be an InvokeArgs; otherwise the call is
            // logged and returns null instead of an InvokeResult.
            var invokeArgs = args[0] as InvokeArgs;

            if (invokeArgs == null)
            {
                Log.Write("MarkirovkaConnector.InvokeMethod: invokeArgs == null");
                return null;
            }

            Log.Write("InvokeMethod."+methodName, Log.LogType.Debug);

            var result = new InvokeResult();
            try
            {
                // Every method passes the caller's URL to its exchange call.
                string url = invokeArgs.GetString("URL");
                Log.Write("InvokeMethod." + methodName + " +URL:"+url, Log.LogType.Debug);
                switch (methodName)
                {
                    case "ПроверитьСоединение":
                    {
                        result.Result = _exchService.CheckConnection(url);
                        break;
                    }
                    case "СписокУстройство":
                    {
                        var sessionKey = invokeArgs.GetString("SessionKey");
                        Log.Write("InvokeMethod." + methodName, Log.LogType.Debug);
                        result.Result = _exchService.DeviceList(url, sessionKey);
                        break;
                    }
                    case "ЗарегистрироватьУстройство":
                    {
                        var deviceId = invokeArgs.GetString("DeviceId");
                        var sessionKey = invokeArgs.GetString("SessionKey");
                        Log.Write("InvokeMethod." + methodName + " DeviceId:" + deviceId, Log.LogType.Debug);
                        result.Result = _exchService.RegDevice(url, deviceId, sessionKey);
                        break;
                    }
                    case "УдалитьУстройство":
                    {
                        var deviceId = invokeArgs.GetString("DeviceId");
                        Log.Write("InvokeMethod." + methodName + " DeviceId:" + deviceId , Log.LogType.Debug);
                        result.Result = _exchService.UnRegDevice(url, deviceId);
                        break;
                    }
                    case "ПолучитьШтрихкодРегистрации":
                    {
                        var dataId = invokeArgs.GetString("DataId");
                        result.Result = _exchService.GetRegisterData(url, dataId);
                        break;
                    }
                    case "УстановитьШтрихкодРегистрации":
                    {
                        var barcodeRegisterData = invokeArgs.GetString("BarcodeRegisterData");
                        var dataId = invokeArgs.GetString("DataId");
                        result.Result = _exchService.SetRegisterData(url, dataId,barcodeRegisterData);
                        break;
                    }
                    case "ОчиститьШтрихкодРегистрации":
                    {
                        var dataId = invokeArgs.GetString("DataId");
                        result.Result = _exchService.ClearRegisterData(url, dataId);
                        break;
                    }
                    default:
                        // An unknown method name is reported like any other failure: the catch
                        // below puts the message under Results["Error"] and still returns the
                        // result.
                        throw new Exception("Неизвестный метод");
                }
                return result;
            }
            catch (Exception e)
            {
                result.Results["Error"] = e.Message;
                return result;
            }


        }

        private void StartEventProcessor()
        {
            _exchService.Stop();
            _exchService.OnNewDocument -= _exchService_OnNewDocument;
            _exchService.OnNewDocument += _exchService_OnNewDocument;
            _exchService.OnNeedProducts -= _exchService_OnNeedProducts;
            _exchService.OnNeedProducts += _exchService_OnNeedProducts;
            DataStorage.UploadTableEnded -= DataStorage_UploadTableEnded;
            DataStorage.UploadTableEnded += DataStorage_UploadTableEnded;
            // Both the upload and the apply of a storage table lead to the same handler, which
            // sends the tables.
            DataStorage.ApplyTableEnded -= DataStorage_UploadTableEnded;
            DataStorage.ApplyTableEnded += DataStorage_UploadTableEnded;
            _exchService.Start();
        }


        private void StopEventProcessor()
        {
            _exchService.OnNewDocument -= _exchService_OnNewDocument;
            _exchService.OnNeedProducts -= _exchService_OnNeedProducts;
            DataStorage.UploadTableEnded -= DataStorage_UploadTableEnded;
            DataStorage.ApplyTableEnded -= DataStorage_UploadTableEnded;
            _exchService.Stop();
        }

        private void _exchService_OnNewDocument(object sender,OnNewDocumentEventArgs ea)
        {
            // Result tells the service whether the document was taken: it stays false when no
            // handler is set, when the operation yields no session, or when an exception is caught
            // and logged.
            ea.Result = false;
            if (string.IsNullOrEmpty(NewExternalDocumentListHandler))
                return;

            try
            {
                if (ExecuteOperationHandler(NewExternalDocumentListHandler, ea.Session, null) != null)
                    ea.Result = true;
                
            }
            catch(Exception e)
            {
                Log.Write(LR.GetLog("Ошибка загрузка документа медузы"),e);
            }
        }
        
        void DataStorage_UploadTableEnded(object sender, EventArgs e)
        {
            // Table changes are sent only while enabled; the subscription itself stays until the
            // event processor is stopped.
            if (!Enabled)
                return;

            _exchService.SendTables();
        }

        #region Helper functions

        /// <summary>
        /// Runs the named operation on a session and returns that session on success; it returns
        /// null, logging where there is something to say, when the operation is not found, is not
        /// marked server-hosted, reports failure or throws.
        /// </summary>
        private ActionSession ExecuteOperationHandler(string operationName, ActionSession session, Document doc)
        {
            Operation op = Alnotor.Warehouse.Environment.Operations.FindByName(operationName);
            if (op == null)
                return null;

            if (!op.ServerHosted)
            {
                Log.Write("Операция '" + operationName + "' задана как обработчик для события документа, но не отмечена как выполняемая на сервере.");
                return null;
            }

            try
            {
                // A caller's session is used as it is; otherwise one is built from the document
                // and its type, or an empty one when there is no document.
                if (session == null)
                {
                    if (doc != null)
                        session = new ActionSession(doc, doc.DocumentType);
                    else
                        session = new ActionSession();
                }

                ActionResult res = OperationAction.Execute(op, session,null);
                // A failure without error text is not logged, only turned into null.
                if (!res.IsSuccess)
                {
                    if (!string.IsNullOrEmpty(res.Error))
                        Log.Write("Операция '" + operationName + "' вернула ошибку: " + res.Error + ".", Log.LogType.Warning);
                    return null;
                }
                return session;
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось выполнить операцию '" + operationName + "'.", ex);
                return null;
            }
        }

        #endregion

        public void Dispose()
        {
            // Disposing is the same as Deinitialize: unsubscribe, stop the service and clear
            // Initialized.
            Deinitialize();
        }

        [EventProcessor(EventType = EventType.EnvironmentUpdated)]
        public virtual void EnvironmentUpdated(DeviceInfo deviceInfo)
        {
            // Pushes the environment directly, without running a handler operation.
            if (!Enabled)
                return;

            _exchService.SendEnvironment();
        }
    }


    /// <summary>
    /// Holds one table of the Medusa database with its index and rows, and copies rows between that
    /// table and its data files.
    /// </summary>
    public class TableInfo
    {
        /// <summary>
        /// -1 means no table is bound; Reset restores it.
        /// </summary>
        private int _tableIndex = -1;
        private RowCollection _rows = new RowCollection();
        private MedusaDB.DBTable _table;
        public int TableIndex { get { return _tableIndex; } set { _tableIndex = value; } }
        public RowCollection Rows { get { return _rows; } set { _rows = value; } }
        public MedusaDB.DBTable Table { get { return _table; } set { _table = value; } }


        public void Save(string docGuid, string outputFolderName)
        {
            Table.BeginAdd();
            // One dictionary serves every row and is cleared first, so fields of the previous row
            // cannot leak into the next record.
            var rec=new Dictionary<string, object>();
            foreach (var row in Rows)
            {
                rec.Clear();
                foreach (var field in row.Fields)
                {
                    rec[field.FieldName] = field.Value;
                }
                Table.AddRecord(rec);
            }

            // EndAdd receives the index held in TableIndex, which Load sets or a caller assigns,
            // together with the document guid and output folder.
            Table.EndAdd(TableIndex, docGuid, outputFolderName);
        }

        public void Load(MedusaDB.DB medusaDB, string fileName)
        {
            // Reset clears earlier state first, so a load rejected by file name or index leaves no
            // table and no rows behind.
            Reset();

            int tableIdx = -1;
            string docGuid="";
            if (!ParseTableFileName(fileName, ref tableIdx,ref docGuid))
                throw new System.IO.InvalidDataException(LR.GetLog("Неизвестный формат имени файла"));

            // The index parsed from the name must point at an existing table of the database.
            if (tableIdx < 0 || tableIdx >= medusaDB.Tables.Count)
                throw new System.IO.InvalidDataException( LR.GetLog(string.Format("Таблица с индексом {0} не найдена в БД медузы.", tableIdx)));

            Table = medusaDB.Tables[tableIdx]; 
            TableIndex = tableIdx;

            foreach (var rec in Table.LoadDataFile(fileName))
            {
                var row=new Row();

                // Field names come from the table and values from the record by position.
                for (int i = 0; i < Table.Fields.Count; i++)
                    row.SetField(Table.Fields[i].FieldName,rec[i]); //в рекорде должно быть то же количество элементов, что и в таблице

                Rows.Add(row);
            }
        }

        private void Reset()
        {
            _tableIndex = -1;
            _table = null;
            Rows.Clear();
        }

        private bool ParseTableFileName(string fileName, ref int tableIdx, ref string docGuid)
        {
            TableIndex = -1;
            docGuid = "";
            fileName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // Head and line file names carry the index between the 7-character prefix and the
            // first underscore and the document guid after it, while sprdat names carry only the
            // index after their 6-character prefix; for example dochead12_abc gives index 12 and
            // guid abc, and sprdat3 gives index 3.
            if (fileName.StartsWith("dochead") || fileName.StartsWith("docline"))
            {
                int firstDelimIdx=fileName.IndexOf('_');
                if (firstDelimIdx < 0)
                    return false;

                docGuid = fileName.Substring(firstDelimIdx + 1);

                // An index part that is not a number makes int.Parse throw rather than returning
                // false.
                tableIdx = int.Parse(fileName.Substring(7, firstDelimIdx - 7));
            }
            else if (fileName.StartsWith("sprdat"))
                tableIdx = int.Parse(fileName.Substring(6));
            else
                return false;

            return true;
        }
    }
}
