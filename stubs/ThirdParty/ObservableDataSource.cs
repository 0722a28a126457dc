// Stand-in for DynamicDataDisplay's ObservableDataSource<T>, which no registry serves: a collection
// whose changes, unless suspended, raise DataChanged so that the views bound to it redraw.
using System.Collections.ObjectModel;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public class ObservableDataSource<T>
    {
        private bool _suspended;

        public ObservableDataSource()
        {
            Collection.CollectionChanged += (s, e) =>
                {
                    if (!_suspended)
                    {
                        DataChanged?.Invoke(this, EventArgs.Empty);
                    }
                };
        }

        public ObservableCollection<T> Collection { get; } = new ObservableCollection<T>();

        public event EventHandler DataChanged;

        public void SuspendUpdate()
        {
            _suspended = true;
        }

        public void ResumeUpdate()
        {
            _suspended = false;
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
