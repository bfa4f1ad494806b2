// Stand-in for Silverlight for Windows Phone's controls (System.Windows.Controls), input and navigation types,
// with only the members that SpeedyText and its XAML use. Text is measured, not drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigationService
    {
        private readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace System.Windows.Controls
{
    public enum TextWrapping { NoWrap, Wrap }

    public class TextChangedEventArgs : RoutedEventArgs { }

    public class SelectionChangedEventArgs : RoutedEventArgs { }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
    }

    public class Image : FrameworkElement { }

    public class TextBlock : FrameworkElement
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }

        public double FontSize { get; set; } = 20;

        public TextWrapping TextWrapping { get; set; }

        // The renderer's part: every character advances half the font size, a line is 4/3 of it high
        public double ActualWidth
        {
            get { return Lines().Max(line => line.Length) * FontSize / 2; }
        }

        public double ActualHeight
        {
            get { return Lines().Count * FontSize * 4 / 3; }
        }

        private List<string> Lines()
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    // Width defaults to NaN, so with Width unset this comparison is never true and
                    // Wrap leaves each paragraph on one line, whereas a real TextBlock wraps at
                    // the width its layout gives it.
                    if (TextWrapping == TextWrapping.Wrap && line.Length > 0 && longer.Length * FontSize / 2 > Width)
                    {
                        lines.Add(line);
                        longer = word;
                    }
                    line = longer;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public class Control : FrameworkElement
    {
        public bool Focus()
        {
            // Gives true without moving any focus, whereas Silverlight's Focus returns false when
            // the control cannot take focus.
            return true;
        }
    }

    public class TextBox : Control
    {
        private string text = "";

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public int MaxLength { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                if (text != (value ?? ""))
                {
                    text = value ?? "";
                    TextChanged?.Invoke(this, new TextChangedEventArgs());
                }
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl { }

    public class Page : UserControl
    {
        public NavigationContext NavigationContext { get; internal set; }
        public NavigationService NavigationService { get; internal set; }
    }

    public class Button : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ListBoxItem : ContentControl { }

    public class ItemCollection : List<object> { }

    public abstract class FrameworkTemplate
    {
        internal XElement Content;
        internal object Component;
    }

    public class DataTemplate : FrameworkTemplate { }

    public class ControlTemplate : FrameworkTemplate { }

    public class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public FrameworkElement ContainerFromItem(object item)
        {
            return owner.Logical.OfType<ListBoxItem>().FirstOrDefault(container => container.Content == item);
        }
    }

    // Items come from XAML or from ItemsSource; each source item gets a ListBoxItem holding its ItemTemplate
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;

        public ItemsControl()
        {
            ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        public ItemCollection Items { get; } = new ItemCollection();

        public DataTemplate ItemTemplate { get; set; }

        public ItemContainerGenerator ItemContainerGenerator { get; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= Source_CollectionChanged;
                }
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged source)
                {
                    source.CollectionChanged += Source_CollectionChanged;
                }
                Source_CollectionChanged(this, null);
            }
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the source, even one added item, clears and rebuilds every container,
            // so a ListBoxItem got earlier from ContainerFromItem is replaced each time.
            // Silverlight's ItemsControl updates only the containers of the changed items.
            Items.Clear();
            Logical.Clear();
            foreach (object item in itemsSource ?? new object[0])
            {
                Items.Add(item);
                ListBoxItem container = new ListBoxItem { Content = item };
                Adopt(container);
                container.Adopt(XamlBuilder.Build(ItemTemplate));
                container.DataContext = item;
            }
        }
    }

    public class Selector : ItemsControl
    {
        private int selectedIndex = -1;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
                }
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex < 0 ? null : Items[selectedIndex]; }
        }
    }

    public class ListBox : Selector { }
}
