using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MAKIMOJI.Persistence.Sqlite
{
    /// <summary>
    /// Keeps one project file open once: a named mutex shuts out other processes, and the set of
    /// held paths shuts out this process, whose owning thread the mutex would let in again.
    /// </summary>
    internal sealed class ProjectLock : IDisposable
    {
        private static readonly HashSet<string> HeldPaths = new HashSet<string>(StringComparer.Ordinal);
        private readonly Mutex _mutex;
        private readonly string _key;
        private bool _disposed;

        private ProjectLock(Mutex mutex, string key)
        {
            _mutex = mutex;
            _key = key;
        }

        internal static ProjectLock Acquire(string fullPath)
        {
            // Paths are compared case-insensitively, so "A.mkmj" and "a.MKMJ" share one lock.
            string key = fullPath.ToUpperInvariant();
            lock (HeldPaths)
            {
                if (HeldPaths.Contains(key)) throw AlreadyOpen(fullPath);
                Mutex mutex = new Mutex(false, MutexName(key));
                bool acquired;
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                {
                    mutex.Dispose();
                    throw AlreadyOpen(fullPath);
                }

                HeldPaths.Add(key);
                return new ProjectLock(mutex, key);
            }
        }

        public void Dispose()
        {
            lock (HeldPaths)
            {
                if (_disposed) return;
                _disposed = true;
                HeldPaths.Remove(_key);
            }

            try { _mutex.ReleaseMutex(); }
            finally { _mutex.Dispose(); }
        }

        /// <summary>
        /// A mutex name may not hold backslashes, so the path is hashed.
        /// </summary>
        private static string MutexName(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                StringBuilder name = new StringBuilder("MAKIMOJI.Project.");
                foreach (byte value in hash) name.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return name.ToString();
            }
        }

        private static ProjectPersistenceException AlreadyOpen(string fullPath)
        {
            return new ProjectPersistenceException("The MAKIMOJI project is already open: " + fullPath + ".");
        }
    }
}
