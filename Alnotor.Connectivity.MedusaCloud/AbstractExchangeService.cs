using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Threading;
using Alnotor.Common;
using Alnotor.Warehouse;

namespace Alnotor.Connectivity.MedusaCloud
{
    /// <summary>
    /// Сервис обмена для осуществления выгрузки на сервер.
    /// </summary>
    public abstract class AbstractExchangeService : IExchangeService, IDisposable
    {
        //Специальный время ожидания для сервиса
        private const int CHECK_SERVICE_TIMEOUT = 2 * 60 * 1000; // 2 мин
        /// <summary>Таймаут для подключения (милисекунды)</summary>
        public int Timeout { get; set; }

        /// <summary>Конструктор объекта</summary>
        public AbstractExchangeService() { Timeout = CHECK_SERVICE_TIMEOUT; }

        /// <summary>
        /// The locker is shared with derived classes and created once per service instance.
        /// </summary>
        protected readonly IFileLockHolder _locker = new FileLockHolder();
        /// <summary>
        /// Both events start unsignalled. Derived classes set and reset them to coordinate
        /// processing and stopping.
        /// </summary>
        protected readonly ManualResetEvent _processMonitor = new ManualResetEvent(false);
        protected readonly ManualResetEvent _stoppedEvent = new ManualResetEvent(false);

        protected string _medusaConfigurationFileName = "";
        protected string _medusaConfigurationFile = "";
        protected string _medusaConfigurationStructFile = "";

        /// <summary>
        /// Handlers run synchronously inside FireNewDocuments.
        /// </summary>
        public event OnNewDocumentEventHandler OnNewDocument;
        public event OnNeedProductsEventHandler OnNeedProducts;

        #region public

        /// <summary>Функция проверки наличия действующего соединения</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <returns>Текст ошибки (пустая строка - нет ошибки)</returns>
        public abstract string CheckConnection(string url);

        /// <summary>Получение списка устройств от веб сервиса</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="sessionKey">Cookie этого подключения</param>
        /// <returns>Текст ошибки (null - нет ошибки)</returns>
        public abstract string DeviceList(string url, string sessionKey);

        /// <summary>Получение данных устройства для регистрации устройства на сайте администрирования</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="dataId">Идентификатор данных привязки</param>
        /// <returns>Данные устройства. Данные представляют собой строку в формате "Модель~Устройство".
        /// Если передана пустая строка, то будут возвращены последние данные, которые были переданы для этой сессии.
        /// В случае возникновения ошибки возвращается null.</returns>
        public abstract string GetRegisterData(string url, string dataId);

        /// <summary>Передача данных привязки устройства сформированных приложением на веб-сервере</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="dataId">Идентификатор данных привязки</param>
        /// <param name="regData">Данные регистрации в строковом формате "Модель~Устройство". 
        /// Если передана пустая строка - данные будут очищены.</param>
        /// <returns>
        /// В случае возникновения ошибки возвращается false.
        /// </returns>
        public abstract bool SetRegisterData(string url, string dataId, string regData);

        /// <summary>Сброс передаваемых данных привязки</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="dataId">Идентификатор данных привязки</param>
        /// <returns>
        /// В случае возникновения ошибки возвращается false.
        /// </returns>
        public abstract bool ClearRegisterData(string url, string dataId);

        /// <summary>Регистрация устройства</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="deviceId">Устройство</param>
        /// <param name="sessionKey">Cookie</param>
        /// <returns>True - Ошибки не возникло</returns>
        public abstract bool RegDevice(string url, string deviceId, string sessionKey);

        /// <summary>Запускка сервиса</summary>
        public abstract void Start();

        /// <summary>Остановка сервиса</summary>
        public abstract void Stop();

        /// <summary>Удаление регистрации устройства</summary>
        /// <param name="url">Адрес веб-сервиса</param>
        /// <param name="deviceId">Устройство</param>
        /// <returns>True - Ошибки не возникло</returns>
        public abstract bool UnRegDevice(string url, string deviceId);

        /// <summary>Отправка документа в опрашивающие подключения</summary>
        /// <param name="session">Сессия для которой выполняется синхронизация</param>
        /// <param name="deviceId">Идентификатор устройства</param>
        public abstract void SendDocument(ActionSession session, string deviceId);

        /// <summary>Отправка сведений о номенклатуре в опрашивающие подключения</summary>
        /// <param name="session">Сессия для которой выполняется синхронизация</param>
        /// <param name="deviceId">Идентификатор устройства</param>
        public abstract void SendProducts(ActionSession session);
        /// <summary>
        /// This overload limits the product data to a single device. The other overload takes no
        /// device id.
        /// </summary>
        public abstract void SendProducts(ActionSession session, string deviceId);

        /// <summary>Отправка настроек в опрашивающие подключения</summary>
        public abstract void SendEnvironment();

        /// <summary>Отправка таблиц в опрашивающие подключения</summary>
        public abstract void SendTables();

        /// <summary>
        /// The base property only stores the value, and derived services may override it.
        /// </summary>
        public virtual string ConnectionUrl { get; set; }
        #endregion

        # region protected

        /// <summary>
        /// The base class never sets this flag. It is left to the Start and Stop implementations.
        /// </summary>
        protected bool IsStarted { get; set; }
        /// <summary>
        /// The path is recomputed from the application folder on every read, so a change of the
        /// application instance folder is picked up.
        /// </summary>
        protected string InputFolderName { get { return Path.Combine(BaseRuntimeContext.Current.AppInstance.Folder, @"RVKM\Exchange\FromDevice"); } }
        /// <summary>
        /// Outgoing files go under the same application folder as incoming ones, in the ToDevice
        /// subfolder.
        /// </summary>
        protected string OutputFolder { get { return Path.Combine(BaseRuntimeContext.Current.AppInstance.Folder, @"RVKM\Exchange\ToDevice"); } }

        public string MedusaConfigurationCompiledFile
        {
            get
            {

                // Both file paths are built together and cached on the first read of either
                // property. Setting _medusaConfigurationFileName later has no effect until both
                // path fields are cleared back to empty.
                if (string.IsNullOrEmpty(_medusaConfigurationFile))
                {
                    string medusaConfigurationFolder = Path.Combine(BaseRuntimeContext.Current.AppInstance.Folder, @"RVKM\Configuration");
                    // An empty base name falls back to "config". For example, a name of "store"
                    // gives RVKM\Configuration\store.cbf, and an empty name gives
                    // RVKM\Configuration\config.cbf.
                    _medusaConfigurationFile = Path.Combine(medusaConfigurationFolder, string.IsNullOrEmpty(_medusaConfigurationFileName) ? "config.cbf" : _medusaConfigurationFileName + ".cbf");
                    _medusaConfigurationStructFile = Path.Combine(medusaConfigurationFolder, string.IsNullOrEmpty(_medusaConfigurationFileName) ? "config.dbstruct" : _medusaConfigurationFileName + ".dbstruct");
                }
                return _medusaConfigurationFile;

            }
        }

        public string MedusaConfigurationStructFile
        {
            get
            {

                // This uses the same lazy setup as MedusaConfigurationCompiledFile, so the
                // .cbf and .dbstruct paths always share one base name and one folder.
                if (string.IsNullOrEmpty(_medusaConfigurationStructFile))
                {
                    string medusaConfigurationFolder = Path.Combine(BaseRuntimeContext.Current.AppInstance.Folder, @"RVKM\Configuration");
                    // The compiled-file path is filled in here too, so whichever property is read
                    // first caches both.
                    _medusaConfigurationFile = Path.Combine(medusaConfigurationFolder, string.IsNullOrEmpty(_medusaConfigurationFileName) ? "config.cbf" : _medusaConfigurationFileName + ".cbf");
                    _medusaConfigurationStructFile = Path.Combine(medusaConfigurationFolder, string.IsNullOrEmpty(_medusaConfigurationFileName) ? "config.dbstruct" : _medusaConfigurationFileName + ".dbstruct");
                }
                return _medusaConfigurationStructFile;

            }
        }

        /// <summary>
        /// The base Dispose releases nothing, including the two ManualResetEvent handles. Derived
        /// classes that own resources override it.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// The event is raised on the calling thread, and nothing happens when there are no
        /// subscribers.
        /// </summary>
        protected void FireNewDocuments(OnNewDocumentEventArgs ea)
        {
            OnNewDocument?.Invoke(this, ea);
        }

        /// <summary>
        /// Nothing is raised when no handler is attached. The device id is passed to handlers as
        /// is.
        /// </summary>
        protected void FireNeedProducts(string deviceId)
        {
            if (OnNeedProducts != null)
                OnNeedProducts(this, deviceId);
        }

        /// <summary>
        /// Only files directly inside the folder are deleted, and subfolders are left untouched.
        /// Directory.GetFiles throws if the folder does not exist.
        /// </summary>
        protected virtual void ClearInputFiles(string folder)
        {
            var files = Directory.GetFiles(folder);
            foreach (var file in files)
            {
                // A file that cannot be deleted is logged and skipped, so the rest of the folder
                // is still cleared and no exception reaches the caller.
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Write(LR.GetLog("Ошибка удаления файлов каталога"), ex, Log.LogType.Error);
                }
            }
        }

        /// <summary>Процедура обработки новых документов</summary>
        /// <param name="folder">Папка, в которой появились новые файлы с документами</param>
        /// <param name="deviceId">Идентификатор устройства</param>
        /// <returns>True - определяется, что веб-приложение отвечает на запросы</returns>
        protected virtual bool ProcessNewDocuments(string folder, string deviceId)
        {
            // The base version does no processing and reports the web application as responding.
            // Derived services override it to read the files in the folder.
            return true;
        }

        #endregion
    }
}
