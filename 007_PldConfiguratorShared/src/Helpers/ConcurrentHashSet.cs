/*
 * Wraps a HashSet so several threads can share it, guarding every operation with one
 * ReaderWriterLockSlim. Add, Remove and Clear take the write lock, which shuts out all other
 * callers, while Contains and Count take the read lock, so lookups can run side by side. Each call
 * locks and unlocks on its own, so a Contains followed by an Add is not atomic. Dispose releases
 * the lock object, after which the set should no longer be used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PldConfigurator.Shared.Helpers
{
    public class ConcurrentHashSet<T> : IDisposable
    {
        #region Fields

        // The _lockObject is used to protect read and write operations and ensure the thread safety of the class's methods that interact with the _hashSet.
        private readonly ReaderWriterLockSlim _lockObject = new ReaderWriterLockSlim();

        // HashSet such that majority of the time Add and Contains methods actually result in O(1)
        private readonly HashSet<T> _hashSet = new HashSet<T>();

        #endregion

       #region Public Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Add(T item)
        {
            // The write lock waits until no reader or writer holds the lock, so the set is never
            // changed while a lookup is running.
            _lockObject.EnterWriteLock();
            try
            {
                // HashSet.Add returns false for a duplicate, so callers can use this result as an
                // atomic check-and-add instead of calling Contains first.
                return _hashSet.Add(item);
            }
            finally
            {
                // The lock is entered before the try block, so the finally block only runs once
                // this thread holds the lock; the check releases only a lock that this thread
                // owns.
                if (_lockObject.IsWriteLockHeld)
                    _lockObject.ExitWriteLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            _lockObject.EnterWriteLock();
            try
            {
                _hashSet.Clear();
            }
            finally
            {
                if (_lockObject.IsWriteLockHeld)
                    _lockObject.ExitWriteLock();
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Contains(T item)
        {
            // Read locks are shared, so many Contains and Count calls can run at once but wait
            // while any writer holds the lock.
            _lockObject.EnterReadLock();
            try
            {
                return _hashSet.Contains(item);
            }
            finally
            {
                if (_lockObject.IsReadLockHeld)
                    _lockObject.ExitReadLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Remove(T item)
        {
            _lockObject.EnterWriteLock();
            try
            {
                return _hashSet.Remove(item);
            }
            finally
            {
                if (_lockObject.IsWriteLockHeld)
                    _lockObject.ExitWriteLock();
            }
        }

        /// <summary>
        /// The count is only a snapshot, and another thread may change it as soon as the read lock
        /// is released.
        /// </summary>
        public int Count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                _lockObject.EnterReadLock();
                try
                {
                    return _hashSet.Count;
                }
                finally
                {
                    if(_lockObject.IsReadLockHeld)
                        _lockObject.ExitReadLock();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer passes false, so only an explicit Dispose releases the lock object.
            if (!disposing || _lockObject == null)
                return;

            _lockObject.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~ConcurrentHashSet()
        {
            Dispose(false);
        }
        #endregion
    }
}
