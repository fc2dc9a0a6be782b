/*
 * Serializes access to files by name. Each name maps to a counted locker with its own one-slot
 * semaphore, and LockFile blocks until that semaphore is free. Disposing the returned locker
 * releases it, and once no caller holds or waits on it, the entry leaves the shared map.
 */
using System.Collections.Generic;
using System.Threading;

namespace Alnotor.Connectivity.MedusaCloud
{
    public class FileLockHolder:IFileLockHolder
    {
        /// <summary>
        /// Shared map from file name to locker; it is read and changed only while the holder-wide
        /// semaphore below is held.
        /// </summary>
        private readonly Dictionary<string, FileLocker> _lockers = new Dictionary<string, FileLocker>();
        private readonly Semaphore _semaphore = new Semaphore(1, 1);

        public IFileLocker LockFile(string file)
        {
            _semaphore.WaitOne();

            FileLocker locker;
            try
            {
                if (_lockers.ContainsKey(file))
                {
                    locker = _lockers[file];
                }
                else
                {
                    locker = new FileLocker(this,file);
                    _lockers.Add(file,locker);
                }
                // The count is raised before the holder semaphore is let go, so Unlock cannot
                // remove and dispose this locker while this caller is about to wait on it.
                locker.Inc();
            }
            finally
            {
                _semaphore.Release();
            }
            


            locker.Lock();
            return locker;
            
        }

        private void Unlock(string fileName)
        {
            _semaphore.WaitOne();
            try
            {
                // An entry is removed only at count zero, when no caller holds or waits on it; a
                // name not in the map is ignored.
                if (_lockers.ContainsKey(fileName) && _lockers[fileName].Count == 0)
                {
                    _lockers[fileName]._semaphore.Dispose();
                    _lockers.Remove(fileName);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private class FileLocker: IFileLocker
        {
            private readonly FileLockHolder _holder;
            internal readonly Semaphore _semaphore = new Semaphore(1, 1);
            
            private volatile int _count;
            public string FileName { get; }
            public int Count => _count;

            public FileLocker(FileLockHolder holder,string fileName)
            {
                _holder = holder;
                FileName = fileName;
            }

            public void Inc()
            {
                Interlocked.Increment(ref _count);
            }

            public void Lock()
            {
                _semaphore.WaitOne();
            }

            public void Dispose()
            {
                Interlocked.Decrement(ref _count);
                _semaphore.Release();
                _holder.Unlock(FileName);
            }
        }
    }
}
