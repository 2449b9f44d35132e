using System.Collections.ObjectModel;

namespace SolsaRel.Collection {
    /// <summary>
    /// ObservableCollection whose changes are made under one lock, so the GPIB loop, the parser
    /// and the TCP readers can share it. CollectionChanged is raised while the lock is held, so a
    /// handler sees the change it was raised for before another thread changes the collection.
    /// </summary>
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T> {
        private readonly object _lock = new object();

        /// <summary>
        /// Largest number of items kept; past it Add drops the oldest items. 0 means no cap.
        /// </summary>
        public int MaxItems { get; set; }

        /// <summary>
        /// First item, or default when empty.
        /// </summary>
        public T Current() {
            lock (_lock) {
                return Count > 0 ? this[0] : default(T);
            }
        }

        /// <summary>
        /// Removes and returns the first item, or default when empty.
        /// </summary>
        public T Pop() {
            lock (_lock) {
                if (Count == 0) return default(T);
                T item = this[0];
                RemoveAt(0);
                return item;
            }
        }

        protected override void InsertItem(int index, T item) {
            lock (_lock) {
                base.InsertItem(index, item);
                while (MaxItems > 0 && Count > MaxItems)
                    base.RemoveItem(0);
            }
        }

        protected override void RemoveItem(int index) {
            lock (_lock) {
                base.RemoveItem(index);
            }
        }

        protected override void SetItem(int index, T item) {
            lock (_lock) {
                base.SetItem(index, item);
            }
        }

        protected override void MoveItem(int oldIndex, int newIndex) {
            lock (_lock) {
                base.MoveItem(oldIndex, newIndex);
            }
        }

        protected override void ClearItems() {
            lock (_lock) {
                base.ClearItems();
            }
        }
    }
}
