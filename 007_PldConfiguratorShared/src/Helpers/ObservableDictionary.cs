/*
 * Wraps a Dictionary behind one lock, so reads and writes from different threads are serialized.
 * Each write releases the lock before calling OnChanged, which raises the notifications at once or
 * posts them to the captured context. Readers get copies (Keys, Values and the enumerator), never
 * live views of the inner dictionary. The notifications carry no details of the change, so
 * listeners must re-read the whole collection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace PldConfigurator.Shared.Helpers
{
    /// <summary>
    /// Dictionary that can serve as a collection view source: every change raises a Reset
    /// CollectionChanged plus Count and indexer PropertyChanged. Changes made off the thread that
    /// created it (e.g. the UI thread) are announced on that thread's synchronization context.
    /// Enumeration works on a snapshot, so a view can read while another thread writes.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly Dictionary<TKey, TValue> _dictionary;
        /// <summary>
        /// Captured at construction. It is null when the constructing thread has no context, such
        /// as a plain thread-pool thread, and then notifications are raised on whichever thread
        /// made the change.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly object _sync = new object();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableDictionary()
        {
            _dictionary = new Dictionary<TKey, TValue>();
        }

        public ObservableDictionary(IDictionary<TKey, TValue> dictionary)
        {
            // The entries are copied, so later changes to the passed dictionary are neither seen
            // nor announced; a null argument throws.
            _dictionary = new Dictionary<TKey, TValue>(dictionary);
        }

        public TValue this[TKey key]
        {
            get { lock (_sync) return _dictionary[key]; }
            set
            {
                // Unlike Add, an existing key is overwritten, and the change is announced even
                // when the new value equals the old one.
                lock (_sync) _dictionary[key] = value;
                OnChanged();
            }
        }

        public ICollection<TKey> Keys { get { lock (_sync) return new List<TKey>(_dictionary.Keys); } }
        public ICollection<TValue> Values { get { lock (_sync) return new List<TValue>(_dictionary.Values); } }
        public int Count { get { lock (_sync) return _dictionary.Count; } }
        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            // On a duplicate key Add throws before OnChanged is reached, so nothing is announced.
            lock (_sync) _dictionary.Add(key, value);
            OnChanged();
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            bool removed;
            lock (_sync) removed = _dictionary.Remove(key);
            if (removed) OnChanged();
            return removed;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            bool removed;
            lock (_sync) removed = ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Remove(item);
            if (removed) OnChanged();
            return removed;
        }

        public void Clear()
        {
            lock (_sync) _dictionary.Clear();
            // Clear announces a change even when the dictionary was already empty, whereas Remove
            // stays silent when nothing was removed.
            OnChanged();
        }

        public bool ContainsKey(TKey key) { lock (_sync) return _dictionary.ContainsKey(key); }
        public bool Contains(KeyValuePair<TKey, TValue> item) { lock (_sync) return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item); }
        public bool TryGetValue(TKey key, out TValue value) { lock (_sync) return _dictionary.TryGetValue(key, out value); }
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { lock (_sync) ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).CopyTo(array, arrayIndex); }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // The copy is taken under the lock, so a writer on another thread cannot break an
            // enumeration in progress; the snapshot does not show later changes.
            lock (_sync) return new List<KeyValuePair<TKey, TValue>>(_dictionary).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void OnChanged()
        {
            // When a context is captured and the caller runs elsewhere, Post queues the events.
            // Handlers then run later, possibly after further changes, and each change queues its
            // own set of events.
            if (_context == null || _context == SynchronizationContext.Current)
                RaiseChanged(null);
            else
                _context.Post(RaiseChanged, null);
        }

        private void RaiseChanged(object state)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            // "Item[]" is the property name WPF bindings watch for indexer changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
