// Stand-in for the maker's base library (ETS.Base): observable collection for worker threads.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace ETS.Collections
{
    /// <summary>
    /// ObservableCollection that worker threads may change while the UI is bound to it: a
    /// CollectionChanged handler that belongs to a WPF object runs on that object's dispatcher,
    /// other handlers run on the thread that made the change.
    /// </summary>
    public class MTObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Calls each handler in turn; one whose target is a DispatcherObject is invoked, and
        /// waited for, on that object's dispatcher.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler handlers = CollectionChanged;
            if (handlers == null)
            {
                return;
            }
            using (BlockReentrancy())
            {
                foreach (NotifyCollectionChangedEventHandler handler in handlers.GetInvocationList())
                {
                    DispatcherObject dispatcherObject = handler.Target as DispatcherObject;
                    if (dispatcherObject != null)
                    {
                        dispatcherObject.Dispatcher.Invoke(handler, this, e);
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }
    }
}
