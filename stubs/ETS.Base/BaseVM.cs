// Stand-in for the maker's base library (ETS.Base): base class of the view-models.
using System.ComponentModel;

namespace ETS.Base.VM
{
    /// <summary>
    /// Base of the view-models: change notification and the model the view-model wraps.
    /// </summary>
    public class BaseVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The model this view-model wraps.
        /// </summary>
        public object DataContext { get; set; }

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged with an empty name, which means every property changed.
        /// </summary>
        public virtual void Refresh()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Does nothing here; view-models that keep settings override it.
        /// </summary>
        public virtual void SaveConfiguration()
        {
        }
    }
}
