/*
 * Moves documents, tables, products and configuration between this warehouse instance and client
 * devices through a cloud service, keeping per-server credentials and device public keys in a JSON
 * settings file. Start loads settings and queues a pool thread that waits on _processMonitor,
 * which ProcessExchange or Timeout wakes. In each cycle the thread either imports device
 * subfolders from a local folder or, when the cloud answers a ping, downloads and decrypts device
 * uploads, sends the queued outgoing content and resends the Medusa configuration if its hash
 * changed. The Send* methods write content into per-device output folders and add them to the
 * _toSend queue, which SendFilesToCloud drains once per cycle. Stop signals the thread, waits for
 * it to end and then saves settings, including the unsent queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

using Alnotor.Connectivity.MedusaCloud.Cloud.Model;
using Alnotor.Connectivity.MedusaCloud.Security;
using Alnotor.Warehouse;
using Alnotor.Warehouse.SQLite;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using Alnotor.MedusaDB;
using DeviceInfo = Alnotor.Warehouse.DeviceInfo;

namespace Alnotor.Connectivity.MedusaCloud
{
    /// <summary>
    /// Командует облаком Медуза
    /// </summary>
    public class CloudExchangeService : AbstractExchangeService
    {
        private const string ANDROID_PREFIX = "-ANDROID-";
        private const string ANDROID_ORIGINAL_PREFIX = "@";
        /// <summary>
        /// Retry ceiling that SendFilesToCloud checks against a queue entry's TryCount;
        /// SendFilesToClient separately refuses new entries whose count exceeds 100.
        /// </summary>
        private const int MAX_TRY_SEND_FILE_TO_DEVICE = 120;
        private const string MEDUZA_SETTINGS_FILE_NAME = "MeduzaCloudSettings.json";
        /// <summary>
        /// Settings per cloud server, keyed by server URL, and null until LoadSettings runs. The
        /// dictionary and each entry's DevicePublicKeys are read and changed under _lockObject.
        /// </summary>
        private Dictionary<string, MeduzaSettings> _settings;

        /// <summary>
        /// Setting a new URL restarts a running service, so LoadSettings applies the credentials
        /// and queue stored for that URL; a stopped service just keeps the URL until Start.
        /// </summary>
        public override string ConnectionUrl
        {
            get { return _service.Url; }
            set
            {
                _service.Url = value;
                //обноввим настройки для текущего сервера.
                if (IsStarted)
                {
                    Stop();
                    Start();
                }
            }
        }

        /// <summary>
        /// Last recorded version of each device-side table, keyed "#Table:&lt;name&gt;";
        /// FillVersionsForCheckNeedTables updates it and SaveSettings persists it in the current
        /// server's entry. It is one map for all devices of that server.
        /// </summary>
        public Dictionary<string, string> TableVersions { get; private set; } = new Dictionary<string, string>();
        /// <summary>
        /// MD5 hex of the compiled Medusa configuration last sent to devices;
        /// ValidateMeduzaConfigVersion compares the current hash with it.
        /// </summary>
        public string RVKMConfVersion { get; set; }
        /// <summary>
        /// Client for the server in ConnectionUrl; LoadSettings fills its Token, ServerToken and
        /// PrivateKey. Per-call methods such as RegDevice build their own CloudService for the URL
        /// they are given.
        /// </summary>
        public CloudService _service = new CloudService();

        /// <summary>
        /// Outgoing queue keyed by a device id or a broadcast id (ALL, ALL_RVKM, ALL_ANDROID). Each
        /// SendInfo holds the folders or zip paths, a retry count and a content type, and the
        /// dictionary itself is the lock object for every access.
        /// </summary>
        readonly Dictionary<string, SendInfo> _toSend = new Dictionary<string, SendInfo>();
        /// <summary>
        /// Guards _settings and the DevicePublicKeys of its entries.
        /// </summary>
        readonly object _lockObject = new object();
        /// <summary>
        /// Pairs the Set and Reset of _processMonitor with the _needFinish flag, so a stop request
        /// cannot be lost between the worker's Reset and its flag check.
        /// </summary>
        readonly object _lockMonitorObject = new object();
        /// <summary>
        /// Set by Stop; the worker checks it after each wakeup and leaves its loop when it is set.
        /// </summary>
        private bool _needFinish = false;
        /// <summary>
        /// Subscribes to a static DocumentStorage event, so every prepare of all documents triggers
        /// an exchange cycle of this instance.
        /// </summary>
        public CloudExchangeService()
        {
            DocumentStorage.OnPrepareAllDocments += DocumentStorage_OnPrepareAllDocments;
        }
        void DocumentStorage_OnPrepareAllDocments(object sender, EventArgs e)
        {
            ProcessExchange();
        }

        /// <summary>
        /// Wakes the worker early instead of waiting for Timeout. If a cycle is already running,
        /// the event stays set and the next WaitOne returns at once, so a request made during a
        /// cycle gets one more cycle.
        /// </summary>
        private void ProcessExchange()
        {
            lock (_lockMonitorObject)
            {
                _processMonitor.Set();
            }
        }


        /// <summary>
        /// Does nothing when already started. Resets the wakeup event and the stop flag under the
        /// monitor lock before loading settings; if LoadSettings throws, the service stays stopped
        /// and no worker is queued.
        /// </summary>
        public override void Start()
        {
            if (IsStarted) return;

            Log.Write("CloudExchangeService started");

            lock (_lockMonitorObject)
            {
                _processMonitor.Reset();
                _needFinish = false;
            }

            // Cleared so that a later Stop waits for this run's worker and does not return on an
            // earlier run's signal.
            _stoppedEvent.Reset();

            try
            {
                LoadSettings();
            }
            catch (Exception ex)
            {

                Log.Write(LR.GetLog("Ошибка инициализации коннектора к облаку 'Медуза'!"), ex);
                return;

            }

            // Set before the worker is queued: the worker ends at once when it finds the service not started.
            IsStarted = true;
            ThreadPool.QueueUserWorkItem(x => MonitorThreadProc());
        }

        /// <summary>
        /// Each pass of the loop is one exchange cycle. Local import folders take precedence: while
        /// any subfolder exists under the FromDevice folder, the cloud is not contacted. A failed
        /// ping skips the cycle, and errors inside a cycle are logged without ending the loop. The
        /// _needFinish exit ends with _stoppedEvent.Set, which Stop waits on.
        /// </summary>
        private void MonitorThreadProc()
        {
            while (true)
            {
                if (!IsStarted) return;

                // Blocks until ProcessExchange or Stop sets the event or until Timeout passes; a
                // timeout still runs a full cycle.
                _processMonitor.WaitOne(Timeout);

                lock (_lockMonitorObject)
                {
                    // Reset under the same lock that Stop and ProcessExchange use for Set, so a
                    // Stop that lands between WaitOne and here is still seen through _needFinish.
                    _processMonitor.Reset();
                    if (_needFinish)
                    {

                        Log.Write("CloudExchangeService monitor stoped");
                        break;
                    }
                }

                Log.Write("CloudExchangeService exchange started");
                try
                {

                    if (NeedImportFolder())
                        ProcessImportFilesFromFolder();

                    else
                    {
                        // Cloud exchange needs both a URL and a token; without them the cycle does
                        // nothing, as after LoadSettings could not register with the server.
                        if (!string.IsNullOrEmpty(_service.Url) && !string.IsNullOrEmpty(_service.Token))
                        {
                            if (!_service.Ping())
                            {
                                Log.Write(string.Format(LR.GetLog("Облачный сервер MeduzaCloud недоступен! Адрес:{0} Token:{1}"), _service.Url, _service.Token));
                                // Skips import, send and configuration check for this cycle; the
                                // outgoing queue is kept for the next one.
                                continue;
                            }
                            ProcessImportFilesFromCloud();

                            try
                            {
                                // Has its own try, so a send failure does not prevent the
                                // configuration check below.
                                SendFilesToCloud();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                            ValidateMeduzaConfigVersion();//обновим конфигурацию при изменениии
                        }

                    }

                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            _stoppedEvent.Set();
        }

        /// <summary>
        /// Runs in each cloud cycle. When the compiled configuration's hash is non-empty and
        /// differs from RVKMConfVersion, it queues config.cbf and config.dbstruct for ALL_RVKM,
        /// then records and saves the new hash. An empty hash, from a missing or unreadable file,
        /// changes nothing.
        /// </summary>
        private void ValidateMeduzaConfigVersion()
        {

            try
            {
                string curConfVersion = GetMeduzaConfVersion();
                if (!string.IsNullOrEmpty(curConfVersion))
                {
                    if (curConfVersion != RVKMConfVersion)
                    {
                        Log.Write("CloudExchangeService meduza configuration changed");
                        SendEnvironmentMeduza();
                        RVKMConfVersion = curConfVersion;
                        SaveSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

        }

        /// <summary>
        /// True when the local FromDevice folder exists and has at least one subfolder; a listing
        /// error is logged and counts as false, so the cycle falls back to the cloud.
        /// </summary>
        private bool NeedImportFolder()
        {
            string folderFromDevice = GetImportFolder();
            if (!Directory.Exists(folderFromDevice)) return false;

            try
            {
                return Directory.GetDirectories(folderFromDevice).Count() > 0;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return false;
        }

        private string GetImportFolder()
        {
            // Path under the application instance folder, e.g. <Folder>\MDLP\Exchange\FromDevice;
            // ProcessImportFilesFromFolder takes each subfolder name as a device id.
            return Path.Combine(BaseRuntimeContext.Current.AppInstance.Folder, @"MDLP\Exchange\FromDevice");
        }

        /// <summary>
        /// Каталог Private:\MasterData\_Backup\MDLP\yyyyMMddHH_mmssff
        /// </summary>
        private string GetBackupFolder(string deviceId)
        {
            // Builds BackupPath\MDLP\<timestamp>\<device id>, where the timestamp is year, month,
            // day and hour, an underscore, then minutes, seconds and hundredths of a second. The
            // device id has -ANDROID- turned into @ by FormatDeviceId, and the folder is created
            // if missing.
            var backupFolder = Path.Combine(Warehouse.Main.AppInstance.Folders.BackupPath, "MDLP");
            backupFolder = Path.Combine(backupFolder, DateTime.Now.ToString("yyyyMMddHH_mmssff"));
            backupFolder = Path.Combine(backupFolder, FormatDeviceId(deviceId));
            if (!Directory.Exists(backupFolder))
                Directory.CreateDirectory(backupFolder);
            return backupFolder;
        }

        private string FormatDeviceId(string deviceId, bool invert = false)
        {
            if (invert)//замена @ -> -ANDROID-
            {
                if (deviceId != null && deviceId.StartsWith(ANDROID_ORIGINAL_PREFIX))
                    return deviceId.Replace(ANDROID_ORIGINAL_PREFIX, ANDROID_PREFIX);
            }
            else   //замена -ANDROID- -> @
            {
                if (deviceId != null && deviceId.StartsWith(ANDROID_PREFIX))
                    return deviceId.Replace(ANDROID_PREFIX, ANDROID_ORIGINAL_PREFIX);
            }
            return deviceId;
        }

        /// <summary>
        /// Treats each subfolder name of the FromDevice folder as a device id and decrypts that
        /// subfolder's files. The decrypted output goes into the FromDevice folder itself, which
        /// ProcessImportedFiles then reads and passes to ClearInputFiles.
        /// </summary>
        private void ProcessImportFilesFromFolder()
        {

            var fromDeviceFolder = GetImportFolder();
            if (!Directory.Exists(fromDeviceFolder)) return;
            foreach (var device in Directory.GetDirectories(fromDeviceFolder))
            {
                var deviceId = new DirectoryInfo(device).Name;
                ProcessImportedFiles(deviceId, Directory.EnumerateFiles(device), fromDeviceFolder);
            }
        }

        /// <summary>
        /// For each device the cloud lists: registers it in DeviceStorage with the current time,
        /// downloads its files into a fresh backup folder and deletes each downloaded file on the
        /// server, then decrypts them into the device's input folder and processes them. Errors are
        /// caught per file, per device and for the whole listing, so one bad device or file does
        /// not stop the others.
        /// </summary>
        private void ProcessImportFilesFromCloud()
        {
            try
            {
                var deviceList = _service.GetFromDeviceList();
                foreach (var device in deviceList)
                {
                    DeviceStorage.Register(new DeviceInfo()
                    {
                        DeviceId = device.DeviceId,
                        LastInfoTime = DateTime.Now
                    });
                    //данные будем сохранять во врменную папку с именем папки = deviveId
                    Log.Write("CloudExchangeService get files from device: " + device.ToString());
                    try
                    {
                        var fileList = _service.GetFromDeviceContentList(device.DeviceId);
                        // GetDeviceFolder throws for ids that contain a slash or backslash or
                        // equal "..", and the per-device catch below logs it.
                        var fromDeviceFolder = GetDeviceFolder(InputFolderName, device.DeviceId, Direction.FromDevice);
                        var backupFolder = GetBackupFolder(device.DeviceId);
                        var enumerableFileList = new List<string>();
                        foreach (var file in fileList)
                        {
                            try
                            {
                                Log.Write("CloudExchangeService get files from device: " + device.DeviceId + " file: " + file.FileName);
                                var fileName = DownloadFile(device.DeviceId, backupFolder, file);
                                enumerableFileList.Add(fileName);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(string.Format(LR.GetLog("Ошибка обработки файла {1}  для устройства {0}."), device.DeviceId, file.FileName), ex);
                            }
                        }
                        // Runs even when some downloads failed: the failures were logged and the
                        // remaining files are still processed.
                        ProcessImportedFiles(device.DeviceId, enumerableFileList, fromDeviceFolder);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format(LR.GetLog("Ошибка получения фалов устройства '{0}' из облака!"), device.DeviceId), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(LR.GetLog("Ошибка получения обновлений из облака!"), ex);
            }
        }

        /// <summary>
        /// Requires settings for the current URL and a stored public key for deviceId; without
        /// either it logs and returns without touching the files. Each file is decrypted into
        /// folder with a key from ECC agreement between the device's public key and this server's
        /// private key, and a file that fails is logged and skipped. Afterwards the decrypted
        /// documents in folder are processed together and the folder goes to ClearInputFiles.
        /// </summary>
        private void ProcessImportedFiles(string deviceId, IEnumerable<string> fileList, string folder)
        {

            string pkey = null;
            var settings = GetSettings(_service.Url);
            if (settings != null)
            {
                lock (_lockObject)
                {
                    if (settings.DevicePublicKeys.ContainsKey(deviceId))
                        pkey = settings.DevicePublicKeys[deviceId];
                }
                if (String.IsNullOrEmpty(pkey))
                {
                    Log.Write(string.Format(LR.GetLog("Ошибка обработки файлов устройства {0}. Нет публичного ключа для устройства. Не обрабатываем папку."), deviceId));
                    return;
                }
            }
            else
            {
                Log.Write(string.Format(LR.GetLog("Нет настроек для {0}. Ошибка обработки файлов устройства {1}. Не обрабатываем папку."), _service.Url, deviceId));
                return;
            }

            foreach (var fileName in fileList)
            {
                try
                {
                    // The key is the same for every file of the device; it is computed inside the
                    // per-file try, so an agreement failure is logged against that file like a
                    // decryption failure.
                    byte[] key = SecurityHelper.ECCAgreementFromText(pkey, _service.PrivateKey);
                    fileName.DecryptZipFile(folder, key);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format(LR.GetLog("Ошибка обработки файла {1}  для устройства {0}."), deviceId, fileName), ex);
                }
            }

            //Прочтем файлы из каталога
            ProcessNewDocuments(folder, deviceId);
            ClearInputFiles(folder);
        }

        /// <summary>
        /// Sets _needFinish and wakes the worker under the monitor lock, then blocks until the
        /// worker sets _stoppedEvent, which can take as long as a running cycle. Settings,
        /// including the unsent _toSend queue, are saved only after the worker has ended, so no
        /// cycle changes them during the write.
        /// </summary>
        public override void Stop()
        {
            if (IsStarted)
            {
                Log.Write("CloudExchangeService stoping");
                lock (_lockMonitorObject)
                {
                    _needFinish = true;
                    _processMonitor.Set();
                }
                _stoppedEvent.WaitOne();
                SaveSettings();
                IsStarted = false;
            }
        }


        /// <summary>
        /// Возвращает каталог  в соответствии с настройками клиента
        /// </summary>
        public string GetDeviceFolder(string folder, string deviceId, Direction direction)
        {
            //валидация
            if (!string.IsNullOrEmpty(deviceId))
            {
                // Rejects ids that could leave the base folder through a separator or as "..".
                // Null and empty ids skip this check and map to the ALL subfolder.
                if (deviceId.Contains(@"/") || deviceId.Contains(@"\") || deviceId == "..")
                {
                    throw new Exception(LR.GetLog("deviceID имеет неверный формат:") + deviceId);
                }
            }

            // Example: folder "Out" with id "-ANDROID-7" gives "Out\@7", with id "A1" gives
            // "Out\A1", and with a null id gives "Out\ALL".
            var folderKey = deviceId;
            if (folderKey != null && folderKey.StartsWith(ANDROID_PREFIX))
                folderKey = folderKey.Replace(ANDROID_PREFIX, ANDROID_ORIGINAL_PREFIX);

            if (string.IsNullOrEmpty(folderKey))
                return Path.Combine(folder, @"ALL");
            else
                return Path.Combine(folder, folderKey);
        }


        /// <summary>
        /// Returns the local file name, or null for a null entry or a failed download. A name with
        /// a slash or backslash throws, which the caller logs for that file. The server copy is
        /// deleted only after a non-empty local name comes back, so a failed download leaves the
        /// file on the server for the next cycle.
        /// </summary>
        string DownloadFile(string deviceId, string folder, ContentFileInfo file)
        {
            if (file == null)
                return null;

            //валидация
            if (file.FileName.Contains(@"/") || file.FileName.Contains(@"\"))
            {
                throw new Exception(LR.GetLog("FileName имеет неверный формат:") + file.FileName);
            }

            //download the file
            try
            {
                var fileName = _service.GetFromDeviceContentFile(deviceId, file.FileName, "", folder);
                if (!string.IsNullOrEmpty(fileName))
                {
                    //удалим файл на серверные
                    _service.DeleteFromDeviceContentFile(deviceId, file.FileName);
                }

                return fileName;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// Locks path through _locker; callers dispose the returned IFileLocker in a using block to
        /// release it.
        /// </summary>
        public IFileLocker GetFolderLock(string path)
        {
            return _locker.LockFile(path);
        }

        /// <summary>
        /// Sends one queued item, either a content folder or a .zip file, to every recipient that
        /// deviceId resolves to, passing each recipient's public key to PostToDeviceContentFile,
        /// and then deletes the item. The path's lock is held throughout, so the Send* writers and
        /// this sender do not work on the same path at once. A path that no longer exists returns
        /// quietly, which drops it from the queue.
        /// </summary>
        private void SendFile(string deviceId, string folder)
        {
            using (GetFolderLock(folder))
            {
                if (!Directory.Exists(folder) && !File.Exists(folder)) return;
                Log.Write("CloudExchangeService sending file to device:" + deviceId + "/" + folder);
                var settings = GetSettings(_service.Url);
                var pkeysForSend = new Dictionary<string, string>();//список публичных ключей для отправки
                lock (_lockObject)
                {
                    // Broadcast ids: ALL_RVKM picks the keys without the @ marker, ALL_ANDROID the
                    // keys with it, and ALL every key. A plain id picks its own key only if it is
                    // registered. Recipients are copied under _lockObject, so posting happens
                    // without holding it.
                    if (deviceId == "ALL_RVKM")
                    {

                        var pkeys = settings.DevicePublicKeys.Where(k => !k.Key.StartsWith(ANDROID_ORIGINAL_PREFIX));
                        pkeysForSend = new Dictionary<string, string>();
                        foreach (var item in pkeys)
                            pkeysForSend.Add(item.Key, item.Value);
                    }
                    else if (deviceId == "ALL_ANDROID")
                    {

                        var pkeys = settings.DevicePublicKeys.Where(k => k.Key.StartsWith(ANDROID_ORIGINAL_PREFIX));
                        pkeysForSend = new Dictionary<string, string>();
                        foreach (var item in pkeys)
                            pkeysForSend.Add(item.Key, item.Value);
                    }
                    else if (deviceId == "ALL")
                    {
                        pkeysForSend = new Dictionary<string, string>(settings.DevicePublicKeys);
                    }
                    else if (settings.DevicePublicKeys.ContainsKey(deviceId))
                    {
                        var pkey = settings.DevicePublicKeys[deviceId];
                        pkeysForSend.Add(deviceId, pkey);
                    }
                }//lock

                //для каждого публичного ключа отправим  .


                foreach (var pkey in pkeysForSend)
                {
                    // contentId is the zip's name without extension, e.g. "tables.zip" gives
                    // "tables", or, for a folder, the name of its first file without extension.
                    string contentId = "";
                    if (folder.EndsWith(".zip"))
                        contentId = Path.GetFileNameWithoutExtension(folder);
                    else
                        contentId = Path.GetFileNameWithoutExtension(Directory.GetFiles(folder).FirstOrDefault());
                    // An exception here leaves the item undeleted and propagates to
                    // SendFilesToCloud, which requeues it, so recipients posted to before the
                    // failure receive the item again on retry.
                    _service.PostToDeviceContentFile(pkey.Key, folder, pkey.Value, contentId);
                }

                // Also runs when no recipient matched, so such an item is removed without being
                // posted. A failed delete is only logged.
                try
                {
                    if (folder.EndsWith(".zip"))
                        File.Delete(folder);
                    else
                        Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format(LR.GetLog("Ошибка удаления каталога '{0}'"), folder), ex);
                }
            }
        }


        /// <summary>
        /// Queues a folder or file for deviceId and wakes the worker, so it goes out in the next
        /// cycle instead of after Timeout.
        /// </summary>
        public void SendFilesToClient(string folder, string deviceId, ContentType type)
        {
            SendFilesToClient(folder, deviceId, 0, type);

            ProcessExchange();
        }

        /// <summary>
        /// Adds to _toSend unless a limit is hit, and each limit is logged and the item dropped:
        /// more than 1000 queued devices, more than 100 folders already queued for this device, or,
        /// for a new entry, a count over 100. An existing entry keeps its own TryCount and type,
        /// and a path already in its list is not added twice.
        /// </summary>
        private void SendFilesToClient(string folder, string deviceId, int count, ContentType type)
        {
            lock (_toSend)
            {
                if (_toSend.Count > 1000)
                {
                    Log.Write(LR.GetLog("Превышено максимальное число РВ для отправки обновлений в очереди"));
                    return;
                }
                if (_toSend.ContainsKey(deviceId))
                {
                    if (_toSend[deviceId].Folder.Count > 100)
                    {
                        Log.Write(LR.GetLog("Превышено максимальное число папок РВ для отправки обновлений в очереди"));
                        return;
                    }
                    if (!_toSend[deviceId].Folder.Contains(folder))
                        _toSend[deviceId].Folder.Add(folder);
                }
                else
                {
                    if (count > 100)
                    {
                        Log.Write(string.Format(LR.GetLog("Превышено максимальное число попыток отправки обновления для РВ '{0}'"), deviceId));
                        return;
                    }
                    _toSend.Add(deviceId, new SendInfo(deviceId, folder, count, type));
                }
            }
        }

        /// <summary>
        /// Takes the whole queue under its lock and clears it, so items queued during sending wait
        /// for the next cycle. Each item is sent on its own; on failure only that item is requeued
        /// with TryCount raised by one and the same content type, unless TryCount already exceeds
        /// MAX_TRY_SEND_FILE_TO_DEVICE.
        /// </summary>
        private void SendFilesToCloud()
        {
            Dictionary<string, SendInfo> toSend;
            lock (_toSend)
            {
                toSend = new Dictionary<string, SendInfo>(_toSend);
                _toSend.Clear();
            }
            foreach (var sendToDevice in toSend)
            {
                foreach (var item in sendToDevice.Value.Folder)
                {
                    try
                    {
                        SendFile(sendToDevice.Key, item);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                        if (sendToDevice.Value.TryCount > MAX_TRY_SEND_FILE_TO_DEVICE)
                        {
                            Log.Write(
                                string.Format(LR.GetLog("Превышено максимальное число({0}) попыток отправки файла на устройство {1}. Документ исключен из очереди на отпраку!"),
                                MAX_TRY_SEND_FILE_TO_DEVICE,
                                sendToDevice.Key));
                        }
                        else
                        {
                            // The ++ changes the snapshot's SendInfo. Example: three failing
                            // folders at TryCount 0 give a new entry with count 1 for the first;
                            // the next two raise the snapshot to 2 and 3 but join that entry,
                            // which keeps count 1.
                            SendFilesToClient(item, sendToDevice.Key, ++sendToDevice.Value.TryCount, sendToDevice.Value.ContentType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only stops the service; Stop waits for the worker and saves settings.
        /// </summary>
        public override void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reads the settings file only while _settings is null, so once per instance; an
        /// unreadable file is logged and replaced by an empty dictionary. If the entry for the
        /// current URL has a token, its credentials, configuration version and table versions are
        /// applied, its saved queue is merged into _toSend, and the method returns. Otherwise
        /// CheckConnection registers with the server, which saves and calls LoadSettings again to
        /// apply the new entry.
        /// </summary>
        protected void LoadSettings()
        {


            var fileName = GetSettingsFileName();
            if (File.Exists(fileName))
            {
                lock (_lockObject)
                {
                    if (_settings == null)
                    {
                        try
                        {
                            _settings = JsonConvert.DeserializeObject<Dictionary<string, MeduzaSettings>>(File.ReadAllText(fileName));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(string.Format("Ошибка десериализации файла {0}", fileName), ex);
                        }
                        if (_settings == null)
                            _settings = new Dictionary<string, MeduzaSettings>();
                    }

                    if (_settings != null && !string.IsNullOrEmpty(_service.Url) && _settings.ContainsKey(_service.Url))
                    {
                        var settings = _settings[_service.Url];

                        if (!string.IsNullOrEmpty(settings.Token))
                        {
                            _service.Token = settings.Token;
                            _service.ServerToken = settings.ServerToken;
                            _service.PrivateKey = settings.PrivateKey;
                            _medusaConfigurationFileName = settings.MedusaConfigurationFileName;
                            RVKMConfVersion = settings.RVKMConfVersion;
                            TableVersions = settings.TableVersions;
                            if (TableVersions == null)
                                TableVersions = new Dictionary<string, string>();

                            _medusaConfigurationFile = "";
                            // Merges rather than replaces: an entry already queued in memory wins
                            // over a saved one with the same device id.
                            lock (_toSend)
                            {
                                //передачу для ряда  устройств сохраняем
                                if (settings.ToSend != null)
                                    foreach (var sendItem in settings.ToSend)
                                    {
                                        if (!_toSend.ContainsKey(sendItem.Key))
                                            _toSend.Add(sendItem.Key, sendItem.Value);
                                    }
                            }
                            return;
                        }

                    }//Есть настройки
                }//lock
            }
            else
            {
                lock (_lockObject)
                {
                    if (_settings == null)
                        _settings = new Dictionary<string, MeduzaSettings>();
                }
            }

            //Синхронизация 
            try
            {
                // Reached when there is no file, no entry for the URL, or an entry without a
                // token. Errors such as an unreachable server are logged here, so Start still goes
                // on to queue the worker.
                if (string.IsNullOrEmpty(_service.Url))
                {
                    Log.Write(LR.GetLog("Не настроен коннектор к облаку 'Медуза'"));
                }
                else
                {
                    CheckConnection(_service.Url);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Copies the queue, configuration version and table versions into the current URL's entry
        /// and writes the whole dictionary, with every server's entry, as JSON. Does nothing before
        /// LoadSettings has created _settings. The entry's ToSend is set to the _toSend dictionary
        /// itself, and serialization runs while _toSend's lock is held. A write failure is only
        /// logged.
        /// </summary>
        protected void SaveSettings()
        {
            if (_settings != null)
            {
                // _lockObject before _toSend, the order LoadSettings takes them in.
                lock (_lockObject)
                lock (_toSend)
                {

                    // Monitor locks are reentrant, so taking _lockObject again while it is already
                    // held does not block.
                    lock (_lockObject)
                    {
                        if (_service.Url != null && _settings.ContainsKey(_service.Url))
                        {
                            _settings[_service.Url].ToSend = _toSend;
                            _settings[_service.Url].RVKMConfVersion = RVKMConfVersion;
                            _settings[_service.Url].TableVersions = TableVersions;
                        }
                    }//lock
                    var fileName = GetSettingsFileName();
                    try
                    {
                        lock (_lockObject)
                        {
                            File.WriteAllText(fileName, JsonConvert.SerializeObject(_settings));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Не удалось сохранить настройки Медузы: {0}", fileName), ex);
                    }
                }//lock
            }
        }

        private string GetSettingsFileName()
        {
            // One file holds the entries of every server URL.
            return Path.Combine(Warehouse.Main.AppInstance.Folders.MainDataFolder, MEDUZA_SETTINGS_FILE_NAME);
        }

        /// <summary>
        /// Получает запись из облака
        /// </summary>
        public override string GetRegisterData(string url, string dataId)
        {
            // Uses a one-off client with the credentials stored for url, independent of
            // ConnectionUrl. Settings for url must exist (CheckConnection creates them), because a
            // null entry throws when its Token is read.
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };
            return _cs.GetRegisterData(dataId);
        }





        /// <summary>
        /// Сохраняет запись в облако
        /// </summary>
        public override bool SetRegisterData(string url, string dataId, string regData)
        {
            // Same credential lookup as GetRegisterData; returns true whenever the cloud call does
            // not throw.
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };
            _cs.SetRegisterData(dataId, regData);
            return true;
        }

        /// <summary>
        /// Удаляет запись в облако
        /// </summary>
        public override bool ClearRegisterData(string url, string dataId)
        {
            // Same credential lookup as GetRegisterData; returns true whenever the cloud call does
            // not throw.
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };
            _cs.ClearRegisterData(dataId);
            return true;
        }

        /// <summary>
        /// Разрегистрирует устройство
        /// </summary>
        public override bool UnRegDevice(string url, string deviceId)
        {
            // Unregisters in the cloud first, so if that throws the local key and device record
            // are kept. Then it removes the public key, saves settings and removes the device from
            // DeviceStorage.
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };

            _cs.UnRegisterClient(deviceId);
            lock (_lockObject)
                settings.DevicePublicKeys.Remove(deviceId);
            SaveSettings();

            DeviceStorage.Unregister(deviceId);
            DeviceStorage.Persist();
            return true;
        }


        /// <summary>
        /// Регистрация устройства
        /// </summary>
        public override bool RegDevice(string url, string deviceId, string sessionKey)
        {
            // The session key passed in must equal the one the cloud stores with the device's
            // pending public key. With no pending key it throws; on a mismatch it returns false
            // and changes nothing.
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };

            var keyInfo = _cs.GetPublicKey(deviceId);
            if (keyInfo != null && !string.IsNullOrEmpty(keyInfo.PublicKey))
            {
                if (keyInfo.SessionKey == sessionKey)
                {
                    //сохраняем открытый ключ пользователя
                    lock (_lockObject)
                    {
                        if (settings.DevicePublicKeys.ContainsKey(deviceId))
                        {
                            settings.DevicePublicKeys[deviceId] = keyInfo.PublicKey;
                        }
                        else
                        {
                            settings.DevicePublicKeys.Add(deviceId, keyInfo.PublicKey);
                        }
                    }
                    // The key is stored in memory before RegisterClient; if registration or
                    // DeletePublicKey throws, the key stays there and the next SaveSettings
                    // persists it.
                    _cs.RegisterClient(deviceId);
                    _cs.DeletePublicKey(deviceId);
                    SaveSettings();

                    DeviceStorage.Register(new DeviceInfo()
                    {
                        DeviceId = deviceId,
                        LastInfoTime = DateTime.Now
                    });
                    DeviceStorage.Persist();

                    //Передадим отсуствующие таблицы
                    SendEnvironment(deviceId);
                    SendTables(deviceId, true);
                    FireNeedProducts(deviceId);

                    return true;
                }
            }
            else
                throw new Exception("Неверные данные от клиентского устройства!");
            return false;

        }

        /// <summary>
        /// Получить список устройств, ожидающих регистрации
        /// </summary>
        public override string DeviceList(string url, string sessionKey)
        {

            // Output lists pending cloud devices marked 1, then registered devices marked 0,
            // joined by |, e.g. new A and registered B give "A@1|B@0"; an Android id keeps its own
            // @, as in "@7@0".
            var devInfo = new List<Cloud.Model.DeviceInfo>();
            //Из облака
            MeduzaSettings settings = GetSettings(url);
            var _cs = new CloudService()
            {
                Url = url,
                Token = settings.Token,
                ServerToken = settings.ServerToken,
                PrivateKey = settings.PrivateKey
            };

            var data = _cs.GetNewDeviceList();
            devInfo.AddRange(data);

            //Ранее уже зарегистрированные устройства.
            lock (_lockObject)
            {
                foreach (var device in settings.DevicePublicKeys)
                {
                    devInfo.Add(new Cloud.Model.DeviceInfo() { DeviceId = device.Key, IsNew = false });
                }
            }
            return string.Join("|", devInfo.Select(x => x.DeviceId + '@' + (x.IsNew ? "1" : "0")).ToArray());
        }

        /// <summary>
        /// Returns the shared entry for url, or null for a null, empty or unknown url or before
        /// settings are loaded. Callers change the entry in place, so their changes reach
        /// SaveSettings.
        /// </summary>
        private MeduzaSettings GetSettings(string url)
        {
            MeduzaSettings settings = null;
            lock (_lockObject)
            {
                if (_settings != null && !string.IsNullOrEmpty(url) && _settings.ContainsKey(url))
                {
                    settings = _settings[url];
                }
            }
            return settings;
        }

        /// <summary>
        /// Проверить, синхронизирован ли коннектор с облаком
        /// </summary>
        public override string CheckConnection(string url)
        {
            // Ensures an entry for url with tokens and a key pair, then pings the server. A
            // missing entry is created, except that an empty url returns null. Without a token the
            // server is registered under the machine hardware id joined to the application id with
            // an underscore. Returns "<token>@<public key>" and throws when the ping with the
            // token fails.
            MeduzaSettings settings = GetSettings(url);
            bool isNewSettings = false;
            if (settings == null)
            {
                if (string.IsNullOrEmpty(url))
                    return null;

                settings = new MeduzaSettings() { ServerUrl = url };
                isNewSettings = true;
            }
            bool needSave = false;

            if (String.IsNullOrEmpty(settings.Token)) //нет настройки
            {
                //Register service
                CloudService _cs = new CloudService()
                {
                    Url = url
                };

                var appId = Alnotor.Warehouse.Main.AppInstance.Id;
                var deviceId = WinMachineHardwareId.Value() + "_" + appId;

                var regData = _cs.RegisterServer(new ServerRegInfo() { DeviceId = deviceId });
                settings.ServerUrl = url;
                settings.Token = regData.ClientToken;
                settings.ServerToken = regData.ServerToken;
                _cs.PrivateKey = settings.PrivateKey;
                needSave = true;
                //по пробелу - перенесем в настройки данные
                if (isNewSettings && _settings != null)
                {
                    foreach (var existSettings in _settings.Values)
                    {
                        if (existSettings.Token == settings.Token
                            && existSettings.ServerToken == settings.ServerToken)
                        {
                            settings.PrivateKey = existSettings.PrivateKey;
                            settings.PublicKey = existSettings.PublicKey;
                            //список разрешенных элементво
                            lock (_lockObject)
                            {
                                foreach (var kvp in existSettings.DevicePublicKeys)
                                {
                                    settings.DevicePublicKeys[kvp.Key] = kvp.Value;
                                }
                            }//lock

                            foreach (var kvp in existSettings.ToSend)
                            {
                                settings.ToSend[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }
            }
            // A 256-bit ECC key pair is generated when either half is missing; the public half is
            // returned after the token.
            if (String.IsNullOrEmpty(settings.PrivateKey) || String.IsNullOrEmpty(settings.PublicKey))
            {
                string privKey = SecurityHelper.ECCGenKey(256);
                string publKey = privKey.ExportPublic();
                settings.PrivateKey = privKey;
                settings.PublicKey = publKey;
                needSave = true;
            }
            // Saves, then reloads, so that _service picks up the new credentials when url is the
            // current ConnectionUrl.
            if (needSave)
            {
                lock (_lockObject)
                {
                    if (_settings != null)
                        _settings[url] = settings;
                }
                SaveSettings();
                LoadSettings();//перечитает настройки
            }
            if (!String.IsNullOrEmpty(settings.Token))
            {
                // Pings with a fresh client that carries only the token, independent of _service.
                if (!new CloudService() { Url = url, Token = settings.Token }.Ping())
                {
                    Log.Write(string.Format(LR.GetLog("Облачный сервер MeduzaCloud недоступен! Адрес:{0} Token:{1}"), _service.Url, _service.Token));
                    throw new Exception(LR.GetLog("Ошибка подключения к облачному серверу MeduzaCloud"));
                }
            }
            return settings.Token + '@' + settings.PublicKey;
        }

        /// <summary>
        /// Отправить список заказов в облако
        /// </summary>
        public override void SendDocument(ActionSession session, string deviceId)
        {
            // A null or empty deviceId sends nothing. Android ids (@ prefix) get the document file
            // itself in a new GUID folder; other devices get Medusa DB files built from the
            // session, each with a .dbstruct copy. Either way the GUID folder is queued for the
            // device.
            if (!string.IsNullOrEmpty(deviceId))
            {
                if (deviceId.StartsWith(ANDROID_ORIGINAL_PREFIX))
                {
                    var toDeviceFolder = GetDeviceFolder(OutputFolder, deviceId, Direction.ToDevice);
                    var contentId = Guid.NewGuid().ToString();
                    toDeviceFolder = Path.Combine(toDeviceFolder, contentId);
                    using (var dirLock = GetFolderLock(toDeviceFolder))
                    {
                        if (!Directory.Exists(toDeviceFolder))
                            Directory.CreateDirectory(toDeviceFolder);

                        var doc = session.Document;
                        if (doc != null)
                        {
                            string sourceFile = doc.FilePath;
                            string destFile = Path.Combine(toDeviceFolder, doc.GetDocumentFileNameByDocumentType());
                            // Held so that copying or serializing does not overlap other users of
                            // the same document's lock. Without a saved file, the document is
                            // serialized to the destination after any old copy is deleted.
                            lock (Alnotor.Warehouse.DocumentStorage.GetDocumentLock(doc.Id))
                            {
                                //Копируем сохраненный файл. экономим ресурсы
                                if (File.Exists(sourceFile))
                                {
                                    File.Copy(sourceFile, destFile, true);
                                }
                                else //нет - сохраняем
                                {
                                    if (File.Exists(destFile))
                                        File.Delete(destFile);

                                    DataStorage.Serializer.Serialize(doc, destFile);
                                }
                            }//lock
                        }
                    }

                    SendFilesToClient(toDeviceFolder, deviceId, ContentType.Document);
                    Log.Write(LR.GetLog("Выгружен документ"));
                }
                else
                {
                    // Conversion errors are logged and nothing is queued.
                    try
                    {
                        DB db = new DB();
                        db.ParseFile(MedusaConfigurationStructFile);
                        var toDeviceFolder = GetDeviceFolder(OutputFolder, deviceId, Direction.ToDevice);
                        var contentId = Guid.NewGuid().ToString();
                        toDeviceFolder = Path.Combine(toDeviceFolder, contentId);
                        using (var dirLock = GetFolderLock(toDeviceFolder))
                        {
                            if (!Directory.Exists(toDeviceFolder))
                                Directory.CreateDirectory(toDeviceFolder);
                            DBConvertor.SaveDocumentFromOperationToMedusaFile(db, session, toDeviceFolder);
                            CopyStruct(toDeviceFolder);
                        }
                        SendFilesToClient(toDeviceFolder, deviceId, ContentType.Document);
                        Log.Write(LR.GetLog("Выгружен документ медузы"));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LR.GetLog("Ошибка пеобразования документа в формат БД медузы. ") + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Gives every .db file a matching .dbstruct copied from the configuration structure, with
        /// "dochead" in the name shortened to "doc", e.g. "dochead.db" gives "doc.dbstruct" and
        /// "tab1.db" gives "tab1.dbstruct". Replace changes every "dochead" in the name.
        /// </summary>
        private void CopyStruct(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, @"*.db"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith(@"dochead"))
                    name = name.Replace(@"dochead", @"doc");
                File.Copy(MedusaConfigurationStructFile, Path.Combine(folder, name + ".dbstruct"), true);
            }
        }

        /// <summary>
        /// Android targets, ALL_ANDROID or an @ id, get a platform environment zip with the pallets
        /// book added as Alnotor.Warehouse.PalletsBook.xml, written as Environment\env.zip and
        /// queued as that file. Other ids go to SendEnvironmentMeduza. Errors in the Android branch
        /// are only logged.
        /// </summary>
        public void SendEnvironment(string devId)
        {
            if (string.IsNullOrEmpty(devId)) return;
            if (devId == "ALL_ANDROID" || devId.StartsWith(ANDROID_ORIGINAL_PREFIX))
            {
                try
                {
                    var deviceId = string.IsNullOrEmpty(devId) ? "ALL_ANDROID" : devId;
                    var toDeviceFolder = GetDeviceFolder(OutputFolder, deviceId, Direction.ToDevice);
                    toDeviceFolder = Path.Combine(toDeviceFolder, @"Environment");
                    using (var dirLock = GetFolderLock(toDeviceFolder))
                    {
                        if (!Directory.Exists(toDeviceFolder))
                            Directory.CreateDirectory(toDeviceFolder);
                        //Отправка окружения средством платформы с запихиванием в него палетного журнала
                        var environment = BaseRuntimeContext.Current.EnvironmentManager.CreateEnvironmentThingsAsZip("2");
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.Write(environment, 0, environment.Length);
                            // The zip is opened over the in-memory copy, and CommitUpdate writes
                            // the added entry back into ms. IsStreamOwner = false makes Close
                            // leave ms open; the using block disposes it after ToArray.
                            var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(ms);
                            zf.BeginUpdate();
                            zf.Add(PathConfiguration.PalletsBookPath, "Alnotor.Warehouse.PalletsBook.xml");
                            zf.CommitUpdate();
                            zf.IsStreamOwner = false;
                            zf.Close();

                            environment = ms.ToArray();
                        }
                        // toDeviceFolder now names the zip file, so the zip path rather than the
                        // folder is queued and SendFile later deletes only that file.
                        toDeviceFolder = Path.Combine(toDeviceFolder, @"env.zip");
                        File.WriteAllBytes(toDeviceFolder, environment);
                    }
                    SendFilesToClient(toDeviceFolder, deviceId, ContentType.Environment);
                    Log.Write(LR.GetLog("Выгружены таблицы медузы"));
                }
                catch (Exception ex)
                {
                    Log.Write(LR.GetLog("Ошибка отправки конфигурации. ") + ex.Message, ex);
                }
            }
            else
            {
                SendEnvironmentMeduza(devId);

            }
        }

        /// <summary>
        /// Broadcast form; goes to Android devices only.
        /// </summary>
        public override void SendEnvironment()
        {
            SendEnvironment("ALL_ANDROID");
        }

        public void SendEnvironmentMeduza(string devId = null)
        {
            // A null or empty devId means ALL_RVKM, which SendFile resolves to every key without
            // the @ marker. Copies the compiled configuration and its structure into the device's
            // Environment folder and queues the folder; copy errors reach the caller.
            var deviceId = string.IsNullOrEmpty(devId) ? "ALL_RVKM" : devId;
            var toDeviceFolder = GetDeviceFolder(OutputFolder, deviceId, Direction.ToDevice);
            toDeviceFolder = Path.Combine(toDeviceFolder, @"Environment");
            using (var dirLock = GetFolderLock(toDeviceFolder))
            {
                if (!Directory.Exists(toDeviceFolder))
                    Directory.CreateDirectory(toDeviceFolder);
                var cbffile = Path.Combine(toDeviceFolder, @"config.cbf");
                File.Copy(MedusaConfigurationCompiledFile, cbffile, true);
                var structfile = Path.Combine(toDeviceFolder, @"config.dbstruct");
                File.Copy(MedusaConfigurationStructFile, structfile, true);
            }
            SendFilesToClient(toDeviceFolder, deviceId, ContentType.Environment);
            Log.Write(LR.GetLog("Выгружены таблицы медузы"));
        }

        public string GetMeduzaConfVersion()
        {

            // The version is the MD5 of the compiled configuration as 32 uppercase hex digits
            // without dashes; a missing or unreadable file gives "", which
            // ValidateMeduzaConfigVersion ignores.
            var fileName = MedusaConfigurationCompiledFile;
            //Хэш скомпилированной конфигурации Медузы
            try
            {
                if (File.Exists(fileName))
                {
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(fileName))
                        {
                            return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToUpperInvariant();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return "";
        }

        /// <summary>
        /// Отправить номенклатуру в облако
        /// </summary>
        public override void SendProducts(ActionSession session, string deviceId)
        {
            SendProductsInternal(session, deviceId);
        }

        public override void SendProducts(ActionSession session)
        {
            SendProductsInternal(session, null);
        }

        public void SendProductsInternal(ActionSession session, string deviceId)
        {
            // A given id is served alone; without one, both ALL_RVKM and ALL_ANDROID are served.
            // Android targets get the product zip from ProductsBook copied as
            // Products\product.zip; others get Medusa table files made from the session and are
            // skipped when conversion produces no files.
            var deviceIds = new List<string>();
            if (!string.IsNullOrEmpty(deviceId))
            {
                deviceIds.Add(deviceId);

            }
            else
            {
                deviceIds.Add("ALL_RVKM");
                deviceIds.Add("ALL_ANDROID");
            }

            foreach (var devId in deviceIds)
            {
                if (devId == "ALL_ANDROID" || devId.StartsWith(ANDROID_ORIGINAL_PREFIX))
                {
                    try
                    {
                        var toDeviceFolder = GetDeviceFolder(OutputFolder, devId, Direction.ToDevice);
                        toDeviceFolder = Path.Combine(toDeviceFolder, @"Products");
                        using (var dirLock = GetFolderLock(toDeviceFolder))
                        {
                            if (!Directory.Exists(toDeviceFolder))
                                Directory.CreateDirectory(toDeviceFolder);
                            var fileName = ProductsBook.GetProductZipFilePath();
                            // Leaves the whole method when no product zip exists; in the default
                            // list ALL_ANDROID is the last id, so no other id is skipped there.
                            if (!File.Exists(fileName)) return;
                            toDeviceFolder = Path.Combine(toDeviceFolder, @"product.zip");
                            File.Copy(fileName, toDeviceFolder, true);
                        }
                        SendFilesToClient(toDeviceFolder, devId, ContentType.Products);
                        Log.Write(LR.GetLog("Выгружена номенклатура"));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LR.GetLog("Ошибка отправки номенклатуры. ") + ex.Message, ex);
                    }
                }
                else
                {
                    try
                    {
                        DB db = new DB();
                        db.ParseFile(MedusaConfigurationStructFile);
                        var toDeviceFolder = GetDeviceFolder(OutputFolder, devId, Direction.ToDevice);
                        toDeviceFolder = Path.Combine(toDeviceFolder, @"Products");
                        using (var dirLock = GetFolderLock(toDeviceFolder))
                        {
                            if (!Directory.Exists(toDeviceFolder))
                                Directory.CreateDirectory(toDeviceFolder);
                            DBConvertor.SaveTablesFromOperationToMedusaFile(db, session, toDeviceFolder);
                            // continue inside using still releases the folder lock before the next
                            // id.
                            if (!Directory.GetFiles(toDeviceFolder).Any())
                                continue;
                            CopyStruct(toDeviceFolder);
                        }
                        SendFilesToClient(toDeviceFolder, devId, ContentType.Products);
                        Log.Write(LR.GetLog("Выгружены таблицы медузы"));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LR.GetLog("Ошибка пеобразования таблиц в формат БД медузы. ") + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Android uploads are XML documents. Other devices upload Medusa DB files, which are
        /// loaded one document at a time and handed to FireNewDocuments. The result is false if any
        /// listener reports a failed Result; a document that throws is logged without changing the
        /// result.
        /// </summary>
        protected override bool ProcessNewDocuments(string folder, string deviceId)
        {
            //если устройство андроид, то файл представлен более привычным форматом - xml - легче читать-обрабатывать. 
            if (!string.IsNullOrEmpty(deviceId) && deviceId.StartsWith(ANDROID_ORIGINAL_PREFIX))
            {
                List<Document> documents = new List<Document>();
                var xmlFiles = Directory.GetFiles(folder, "*.xml");
                var userId = "";
                foreach (var file in xmlFiles)
                {
                    var fileName = Path.GetFileName(file);
                    // Files whose names start with "license" are written to the instance license
                    // folder and, when available, to the platform license folder, and are not read
                    // as documents; the platform copy has its own error handling.
                    if (fileName.StartsWith("license"))//лицензии читать
                    {

                        string licenseDir = Warehouse.Main.AppInstance.Folders.LicenseFolder;
                        if (!string.IsNullOrEmpty(licenseDir))
                        {
                            WriteLicense(licenseDir, fileName, File.ReadAllBytes(file));
                        }
                        try
                        {
                            licenseDir = Infrastructure.FolderInfo.GetPlatformLicenseDir();
                            if (!String.IsNullOrEmpty(licenseDir))
                            {
                                WriteLicense(licenseDir, fileName, File.ReadAllBytes(file));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("AddLicense to platform folder error!", ex);
                        }

                    }
                    else
                    {
                        var xmlLines = File.ReadAllText(file);
                        var doc = BaseRuntimeContext.Current.Serializer.Deserialize(xmlLines) as Document;
                        if (doc != null)
                        {
                            documents.Add(doc);
                            // The user id of the last parsed document is reported for the whole
                            // batch.
                            userId = doc.UserId;
                        }
                    }
                }
                // All parsed documents are stored in one call with the device id and the current
                // time; the Android branch returns true however many files parsed.
                DocumentStorage.SetDocumentsInternal(documents, true, false, new DeviceInfo()
                {
                    DeviceId = deviceId,
                    UserId = userId,
                    LastInfoTime = DateTime.Now
                }, "",
                   doc => { });

                return true;
            }
            //читаем каждый с помощью БД - форматы несовместимы
            bool isSuccess = true;
            DB db = new Alnotor.MedusaDB.DB();
            db.ParseFile(MedusaConfigurationStructFile);
            // Each id found in the folder is loaded into its own ActionSession.
            var fileidList = DBConvertor.GetDocumentIdListFromMedusaDBFolder(folder);
            foreach (var fileId in fileidList)
            {
                try
                {
                    Log.Write(LR.GetLog(string.Format("Загрузка документа медузы с id: {0}", fileId)));

                    var session = new ActionSession();
                    DBConvertor.LoadDocumentFromMedusaDBToOperation(db, session, folder, fileId);
                    var newDocArgs = new OnNewDocumentEventArgs();
                    newDocArgs.Session = session;
                    this.FireNewDocuments(newDocArgs);
                    if (!newDocArgs.Result) isSuccess = false;
                }
                catch (Exception ex)
                {
                    Log.Write(LR.GetLog("Ошибка загрузка документа медузы"), ex);
                }

            }
            return isSuccess;
        }

        private void WriteLicense(string licDir, string licenseFileName, byte[] fileBytes)
        {
            // FileMode.Create overwrites an existing license with the same name.
            if (!Directory.Exists(licDir))
                Directory.CreateDirectory(licDir);
            using (var fs = new FileStream(Path.Combine(licDir, licenseFileName), FileMode.Create))
                fs.Write(fileBytes, 0, fileBytes.Length);
        }

        /// <summary>
        /// Broadcast form: compares against stored versions (all = false) and sends to Android
        /// devices.
        /// </summary>
        public override void SendTables()
        {
            SendTables("ALL_ANDROID");
        }

        public void SendTables(string deviceId, bool all = false)
        {
            // Only ALL_ANDROID or @ ids are handled; other ids do nothing. TablesManager decides
            // from verInfo which tables and handled files the device needs, and when none are
            // needed nothing is written or queued. Otherwise they are zipped to Tables\tables.zip,
            // replacing an older zip, and that file is queued.
            if (deviceId == "ALL_ANDROID" || deviceId.StartsWith(ANDROID_ORIGINAL_PREFIX))
            {
                try
                {
                    var toDeviceFolder = GetDeviceFolder(OutputFolder, deviceId, Direction.ToDevice);
                    toDeviceFolder = Path.Combine(toDeviceFolder, @"Tables");
                    using (var dirLock = GetFolderLock(toDeviceFolder))
                    {
                        if (!Directory.Exists(toDeviceFolder))
                            Directory.CreateDirectory(toDeviceFolder);
                        var tableFiles = new List<string>();
                        var handledFiles = new List<string>();

                        var dvcInfo = new DeviceInfo() { DeviceId = deviceId };

                        var verInfo = new InvokeArgs();
                        // When all is false, this also advances TableVersions, so the next call
                        // compares against the versions seen now.
                        FillVersionsForCheckNeedTables(verInfo, all);

                        BaseRuntimeContext.Current.TablesManager.IntNeedExchangeTables(dvcInfo,
                            verInfo,
                            ref tableFiles,
                            ref handledFiles, false);
                        if (tableFiles.Count + handledFiles.Count == 0)
                        {
                            return;
                        }

                        var filePath = Path.Combine(toDeviceFolder, "tables.zip");
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                        BaseRuntimeContext.Current.TablesManager.ZipTablesToFile(filePath, ref tableFiles, ref handledFiles);
                        // When ZipTablesToFile produces no file, nothing is queued.
                        if (!File.Exists(filePath)) return;
                        SendFilesToClient(filePath, deviceId, ContentType.Tables);

                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LR.GetLog("Ошибка отправки номенклатуры. ") + ex.Message, ex);
                }
            }
        }

        private void FillVersionsForCheckNeedTables(InvokeArgs verInfo, bool all)
        {
            // Only device-side, non-local tables are listed. With all, every baseline is empty and
            // TableVersions is left alone. Otherwise the baseline is the stored version and the
            // current version replaces it, e.g. stored "v1" and current "v2" give verInfo "v1" and
            // TableVersions "v2"; a table without a stored version gets an empty baseline and its
            // current version is stored.
            foreach (var table in Warehouse.Environment.Tables)
            {
                if (table.DeviceSide && !table.OnlyLocal)
                {
                    var key = "#Table:" + table.Name;
                    verInfo[key] = string.Empty;
                    if (all)
                    {
                        verInfo[key] = "";
                    }
                    else
                    {
                        var newVersion = GetVersion(table);

                        if (TableVersions.ContainsKey(key))//была версия - сравним с сохраненной
                        {
                            verInfo[key] = TableVersions[key];
                            TableVersions[key] = newVersion;
                        }
                        else //записей нет - запишем новый хэш - отошлем таблицу
                        {
                            verInfo[key] = "";
                            TableVersions.Add(key, newVersion);
                        }
                    }
                }
            }
        }

        private string GetVersion(DocumentTableInfo tableInfo)
        {
            // SQL tables read Version from their SQLite file under DocumentsPath\Tables, opened
            // for reading and closed at once; other tables take it from TableStorage. A missing
            // file or table gives "".
            if (tableInfo.IsSQLTable)
            {
                var fileName = Path.Combine(Path.Combine(PathConfiguration.DocumentsPath, "Tables"),
                                  SQLiteTableFile.GetEnvironmentTableFileName(tableInfo.Name));
                if (File.Exists(fileName))
                {
                    using (SQLiteTableFile file = SQLiteFile.GetEnvironmentTableFileByFileName(fileName, tableInfo, SQLiteFile.OpenType.Read))
                    {
                        return ((SQLiteTable)file.EnvironmentTable).Version;
                    }
                }
            }
            else
            {
                var table = TableStorage.GetTable(tableInfo);

                if (table != null)
                    return table.Version;
            }

            return "";
        }
    }
}
