/*
 * Mirrors a ListView's selection into a given IList. After Bind, each SelectionChanged first
 * removes deselected items, then adds newly selected ones unless they are already present, so this
 * path adds no duplicates. A selection made before Bind is not copied, and calling Bind twice
 * subscribes the handler twice.
 */
using System.Collections;
using System.Windows.Controls;

namespace multi_gw_control
{
    /// <summary>
    /// Keeps a collection in step with the selection of a ListView.
    /// </summary>
    public class SelectedItemsBinder
    {
        private ListView _listView;
        private IList _collection;

        public SelectedItemsBinder(ListView listView, IList collection)
        {
            _listView = listView;
            _collection = collection;
        }

        public void Bind()
        {
            _listView.SelectionChanged += ListView_SelectionChanged;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (object item in e.RemovedItems)
            {
                if (_collection.Contains(item))
                    _collection.Remove(item);
            }
            foreach (object item in e.AddedItems)
            {
                if (!_collection.Contains(item))
                    _collection.Add(item);
            }
        }
    }
}
