/*
 * Polls InputFolderName on a thread-pool thread for a flag file and, when it appears, processes
 * the documents in that folder. Two events coordinate shutdown: _processMonitor is both the poll
 * delay and the stop signal, and _stoppedEvent tells Stop that the loop has ended. Registration
 * data is kept only in an in-memory dictionary. Most other overrides do nothing or return a fixed
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;


namespace Alnotor.Connectivity.MedusaCloud
{
    public class FolderExchangeService : AbstractExchangeService
    {
        private const string INPUT_FILE_FLAG_NAME = "INPUT_FLAG.txt";

        /// <summary>
        /// In-memory only, so its contents are lost when the instance goes away.
        /// </summary>
        private Dictionary<string, string> regData = new Dictionary<string, string>(10);
        
        public override void Start()
        {
            if (IsStarted)
                return;

            // Both events are reset before the thread starts so a signal left over from an earlier
            // Stop does not end the new loop at once.
            _processMonitor.Reset();
            _stoppedEvent.Reset();

            ThreadPool.QueueUserWorkItem(x =>
            {
                MonitorFolderFileFlagThreadProc();
            });

            IsStarted = true;
        }

        public override void Stop()
        {
            if (!IsStarted)
                return;

            // Signals the loop, then blocks until the loop sets _stoppedEvent. If a document batch
            // is being processed, Stop waits for it to finish.
            _processMonitor.Set();

            _stoppedEvent.WaitOne();

            IsStarted = false;
        }

        public override void Dispose()
        {
            Stop();
        }

        public void MonitorFolderFileFlagThreadProc()
        {
            // The flag path is fixed when the loop starts, while ProcessNewDocuments reads
            // InputFolderName again each time. A null folder puts the flag in the current
            // directory.
            string flagFile = Path.Combine(InputFolderName ?? "", INPUT_FILE_FLAG_NAME);

            while (true)
            {
                // Waits Timeout between polls; a true result means Stop signalled, so the loop
                // exits.
                bool isExit = _processMonitor.WaitOne(Timeout);
                if (isExit)
                    break;

                try
                {
                    if (File.Exists(flagFile))
                    {
                        // On success the input files are cleared. On failure only the flag is
                        // removed, so the batch is not retried until the flag is written again.
                        bool isSuccess = ProcessNewDocuments(InputFolderName, "ALL");
                        if (isSuccess)
                        {
                            ClearInputFiles(InputFolderName);
                        }
                        else
                        {
                            ClearInputFlag(InputFolderName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop keeps polling instead of dying.
                    Log.Write(LR.GetLog("Ошибка обработки документов медузы."), e, Log.LogType.Error);
                }
            }
            // Must run after the loop, or Stop would block forever.
            _stoppedEvent.Set();
        }
                
        private void ClearInputFlag(string folder)
        {
            try
            {
                File.Delete(Path.Combine(folder, INPUT_FILE_FLAG_NAME));
            }
            catch (Exception e)
            {
                Log.Write(LR.GetLog("Ошибка удаления файла флага"), e, Log.LogType.Error);
            }
        }

        /// <summary>
        /// The url argument is ignored; an unknown id returns null.
        /// </summary>
        public override string GetRegisterData(string url, string dataId)
        {
            if (regData.ContainsKey(dataId))
                return regData[dataId];
            return null;
        }

        /// <summary>
        /// Adds or overwrites the value for dataId and always reports success.
        /// </summary>
        public override bool SetRegisterData(string url, string dataId, string regData)
        {
            if (!this.regData.ContainsKey(dataId))
                this.regData.Add(dataId, regData);
            else
                this.regData[dataId] = regData;
            return true;
        }

        /// <summary>
        /// Removing an absent id is not an error; the result is always true.
        /// </summary>
        public override bool ClearRegisterData(string url, string dataId)
        {
            if (regData.ContainsKey(dataId))
                regData.Remove(dataId);
            return true;
        }

        /// <summary>
        /// This and the remaining overrides are deliberately empty or return fixed values, so this
        /// service sends nothing and reports success.
        /// </summary>
        public override void SendDocument(ActionSession session, string deviceId)
        {
        }

        public override void SendProducts(ActionSession session)
        {
            //do nothing
        }

        public override void SendEnvironment()
        {
        }

        public override string CheckConnection(string url)
        {
            return "";
        }

        public override string DeviceList(string url, string sessionKey)
        {
            return "";
        }

        public override bool RegDevice(string url, string deviceId, string sessionKey)
        {
            return true;
        }

        public override bool UnRegDevice(string url, string deviceId)
        {
            return true;
        }

        public override void SendProducts(ActionSession session, string deviceId)
        {
        }

        public override void SendTables()
        {
        }
    }
}
