// Stand-in for the MahApps.Metro library, which no registry serves: the Metro window, its flyouts, tiles and tab
// items, with only the members the client uses, on plain WPF controls and without the Metro styling.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window with flyouts: panels that open over it while IsOpen is set.
    /// </summary>
    public class MetroWindow : Window
    {
        public ObservableCollection<Flyout> Flyouts { get; }

        public MetroWindow()
        {
            Flyouts = new ObservableCollection<Flyout>();
            Flyouts.CollectionChanged += flyoutsChanged;
        }

        private void flyoutsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Flyout flyout in e.NewItems ?? new Flyout[0])
            {
                flyout.PlacementTarget = this;
                flyout.Placement = PlacementMode.Center;
                flyout.SetBinding(FrameworkElement.DataContextProperty, new Binding("DataContext") { Source = this });
            }
        }
    }

    /// <summary>
    /// A panel of a MetroWindow, shown over it while IsOpen is set.
    /// </summary>
    public class Flyout : Popup
    {
    }

    /// <summary>
    /// A button showing a title and a count.
    /// </summary>
    public class Tile : Button
    {
        private string title;
        private string count;

        public string Title
        {
            get { return title; }
            set { title = value; showTitleAndCount(); }
        }

        public string Count
        {
            get { return count; }
            set { count = value; showTitleAndCount(); }
        }

        private void showTitleAndCount()
        {
            Content = string.IsNullOrEmpty(count) ? title : title + " (" + count + ")";
        }
    }

    public class MetroTabItem : TabItem
    {
    }
}
