// Stand-in for the MahApps.Metro library, which no registry serves: the Metro window, its flyouts, tiles and tab
// items, with only the members the client uses, on plain WPF controls and without the Metro styling.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window with flyouts: panels shown over its content, inside the window, while IsOpen is set.
    /// </summary>
    public class MetroWindow : Window
    {
        private Grid layers;

        public ObservableCollection<Flyout> Flyouts { get; }

        public MetroWindow()
        {
            Flyouts = new ObservableCollection<Flyout>();
            Flyouts.CollectionChanged += flyoutsChanged;
        }

        /// <summary>
        /// The content and the flyouts share one grid, the flyouts last, so over the content; windows
        /// and message boxes opened from a flyout show above it.
        /// </summary>
        private void flyoutsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (layers == null)
            {
                UIElement content = (UIElement)Content;
                layers = new Grid();
                Content = layers;
                if (content != null)
                {
                    layers.Children.Add(content);
                }
            }
            foreach (Flyout flyout in e.NewItems ?? new Flyout[0])
            {
                layers.Children.Add(flyout);
            }
        }
    }

    /// <summary>
    /// A panel of a MetroWindow, centred over its content while IsOpen is set.
    /// </summary>
    public class Flyout : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (flyout, e) => ((Flyout)flyout).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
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
