using System;

namespace Alnotor.Connectivity.MedusaCloud
{
    public interface IFileLockHolder
    {
        /// <summary>
        /// Blocks until the file is free. Disposing the returned locker releases it.
        /// </summary>
        IFileLocker LockFile(string file);
    }

    public interface IFileLocker : IDisposable
    {
    }
}
