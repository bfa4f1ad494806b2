// Stand-in for the Windows Phone Toolkit's context menu (Microsoft.Phone.Controls), with only the members that
// SpeedyText's XAML uses: a menu attached to an element, whose items take that element's DataContext.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public class ContextMenu : ItemsControl { }

    public static class ContextMenuService
    {
        public static void SetContextMenu(FrameworkElement element, ContextMenu value)
        {
            element.Adopt(value);
        }
    }

    public class MenuItem : Control
    {
        public object Header { get; set; }

        public event EventHandler<RoutedEventArgs> Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }
}
