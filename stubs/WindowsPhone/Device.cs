// The stand-in phone: it launches the app, plays the user's taps, typing and picks, the Back and Start keys,
// resuming and pinned tiles, raises the app's lifetime events as the phone does, and shows each screen as text.
// The phone program and the tests drive the app through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Telerik.Windows.Controls;

namespace WindowsPhone
{
    public class Device
    {
        private enum Showing { App, Task, Start, Closed }

        private static readonly Queue<Action> posted = new Queue<Action>();
        private static Device current;

        private readonly Func<Application> createApp;
        private Showing showing = Showing.Closed;
        private string taskScreen;
        private PhoneNumberChooserTask chooser;

        public Device(Func<Application> createApp)
        {
            this.createApp = createApp;
            current = this;
            posted.Clear();
            ShellTile.Load();
        }

        private static PhoneApplicationFrame Frame
        {
            get { return (PhoneApplicationFrame)Application.Current.RootVisual; }
        }

        private static PhoneApplicationPage Page
        {
            get { return (PhoneApplicationPage)Frame.Content; }
        }

        internal static void Post(Action action)
        {
            posted.Enqueue(action);
        }

        // Show() of a launcher or a chooser: once the handler returns, the app is deactivated and the task's screen opens
        internal static void OpenTask(string screen, PhoneNumberChooserTask chooser)
        {
            Post(() =>
            {
                current.Deactivate();
                current.showing = Showing.Task;
                current.taskScreen = screen;
                current.chooser = chooser;
            });
        }

        public void Launch(string uri = "/Views/MainPage.xaml")
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("Shared/ShellContent");
            }
            NewInstance();
            PhoneApplicationService.Current.RaiseLaunching();
            Frame.Navigate(new Uri(uri, UriKind.Relative));
            Run();
        }

        // By x:Name or by the text shown: a message box's button, an app bar button or menu item, or an element
        public void Tap(string target)
        {
            Expect(Showing.App);
            if (RadMessageBox.Open != null)
            {
                if (!RadMessageBox.Open.Buttons.Contains(target))
                {
                    throw new InvalidOperationException("the message box has no button " + target);
                }
                RadMessageBox.Close(target);
            }
            else
            {
                ApplicationBarMenuItem button = AppBarItems().FirstOrDefault(item => item.Text == target);
                if (button == null)
                {
                    Press(Find(Visible(Page, true), target));
                }
                else if (button.IsEnabled)
                {
                    button.RaiseClick();
                }
            }
            Run();
        }

        // The list's item by its number from 1, or an element or context-menu item inside it
        public void TapItem(string list, int number, string target = null)
        {
            ExpectPage();
            FrameworkElement item = ((ItemsControl)Page.FindName(list)).Logical[number - 1];
            Press(target == null ? item : Find(All(item), target));
            Run();
        }

        public void Type(string textBox, string text)
        {
            ExpectPage();
            TextBox box = (TextBox)Page.FindName(textBox);
            // Typing is cut to MaxLength here as the keyboard limits it. Silverlight does not cut
            // Text that is set in code.
            box.Text = box.MaxLength > 0 && text.Length > box.MaxLength ? text.Substring(0, box.MaxLength) : text;
            Run();
        }

        public void Pick(string name, string number)
        {
            if (chooser == null)
            {
                throw new InvalidOperationException("no chooser is open");
            }
            Return(new PhoneNumberResult { TaskResult = TaskResult.OK, DisplayName = name, PhoneNumber = number });
        }

        public void Back()
        {
            if (showing == Showing.Task)
            {
                Return(new PhoneNumberResult { TaskResult = TaskResult.Cancel });
                return;
            }
            Expect(Showing.App);
            if (RadMessageBox.Open != null)
            {
                RadMessageBox.Close(null);
            }
            else if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
            else
            {
                Quit();
                showing = Showing.Closed;
            }
            Run();
        }

        public void Start()
        {
            if (showing == Showing.App)
            {
                Deactivate();
            }
            if (showing != Showing.Closed)
            {
                showing = Showing.Start;
            }
        }

        // Preserved: the same instance goes on. Tombstoned: a new instance gets the State back and its last page again.
        public void Resume(bool tombstoned)
        {
            Expect(Showing.Start);
            if (tombstoned)
            {
                IDictionary<string, object> state = PhoneApplicationService.Current.State;
                List<Uri> journal = Frame.Journal;
                NewInstance();
                PhoneApplicationService.Current.State = state;
                PhoneApplicationService.Current.RaiseActivated(false);
                Frame.Restore(journal);
            }
            else
            {
                showing = Showing.App;
                PhoneApplicationService.Current.RaiseActivated(true);
                Frame.Resume();
            }
            Run();
        }

        // By its title or its number from 1: the app is launched afresh at the tile's URI
        public void TapTile(string tile)
        {
            ShellTile pinned = ShellTile.Pinned.FirstOrDefault(t => t.Data.Title == tile)
                ?? (int.TryParse(tile, out int number) && number > 0 && number <= ShellTile.Pinned.Count ? ShellTile.Pinned[number - 1] : null)
                ?? throw new InvalidOperationException("no tile " + tile);
            Start();
            Launch(pinned.NavigationUri.OriginalString);
        }

        public void Quit()
        {
            if (showing == Showing.App)
            {
                PhoneApplicationService.Current.RaiseClosing();
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            if (showing == Showing.Task)
            {
                return screen.AppendLine("== " + taskScreen).ToString();
            }
            if (showing != Showing.App)
            {
                screen.AppendLine(showing == Showing.Closed ? "== start screen (the app is closed)" : "== start screen");
                for (int i = 0; i < ShellTile.Pinned.Count; ++i)
                {
                    ShellTile tile = ShellTile.Pinned[i];
                    screen.AppendLine("tile " + (i + 1) + ": " + tile.Data.Title + " -> " + tile.NavigationUri + " (back: " + tile.Data.BackBackgroundImage + ")");
                }
                return screen.ToString();
            }

            screen.AppendLine("== " + Frame.Journal.Last());
            foreach (string line in Visible(Page, false).Select(Line).Where(line => line != null))
            {
                screen.AppendLine(line);
            }
            IApplicationBar bar = Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                Func<IList, string> labels = items => string.Join(" ", items.Cast<ApplicationBarMenuItem>().Select(b => Label(b.Text, b.IsEnabled)));
                screen.AppendLine("app bar: " + labels(bar.Buttons) + (bar.MenuItems.Count == 0 ? "" : " | menu: " + labels(bar.MenuItems)));
            }
            RadMessageBox.Box box = RadMessageBox.Open;
            if (box != null)
            {
                screen.AppendLine("== message box" + (string.IsNullOrEmpty(box.Title) ? "" : ": " + box.Title)).AppendLine(box.Message).AppendLine(string.Join(" ", box.Buttons.Select(b => Label(b, true))));
            }
            return screen.ToString();
        }

        // A new instance of the app, as after a launch or tombstoning
        private void NewInstance()
        {
            IsolatedStorageSettings.Forget();
            RadMessageBox.Open = null;
            createApp();
            showing = Showing.App;
        }

        private void Deactivate()
        {
            PhoneApplicationService.Current.RaiseDeactivated();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        // Back to the app from a task's screen, with the chooser's result
        private void Return(PhoneNumberResult result)
        {
            PhoneNumberChooserTask completed = chooser;
            chooser = null;
            showing = Showing.App;
            PhoneApplicationService.Current.RaiseActivated(true);
            completed?.Complete(result);
            Frame.Resume();
            Run();
        }

        private void Expect(Showing expected)
        {
            if (showing != expected)
            {
                throw new InvalidOperationException(expected == Showing.App ? "the app is not on screen" : "the app is not in the background");
            }
        }

        private void ExpectPage()
        {
            Expect(Showing.App);
            if (RadMessageBox.Open != null)
            {
                throw new InvalidOperationException("a message box is open");
            }
        }

        private static void Run()
        {
            try
            {
                while (posted.Count > 0)
                {
                    posted.Dequeue()();
                }
            }
            catch
            {
                posted.Clear();
                throw;
            }
        }

        // A tap goes to the element, then up through its parents, as Silverlight's mouse events bubble
        private static void Press(FrameworkElement element)
        {
            for (FrameworkElement e = element; e != null; e = e.Parent)
            {
                if (e is MenuItem menuItem)
                {
                    menuItem.RaiseClick();
                    return;
                }
                if (e is Button button)
                {
                    button.RaiseClick();
                    return;
                }
                e.RaiseMouseLeftButtonUp();
                if (e is ListBoxItem || (e.Parent is PivotItem header && header.Header == e))
                {
                    FrameworkElement item = e as ListBoxItem ?? e.Parent;
                    ((Selector)item.Parent).SelectedIndex = item.Parent.Logical.IndexOf(item);
                    return;
                }
            }
        }

        private static FrameworkElement Find(IEnumerable<FrameworkElement> elements, string target)
        {
            return elements.FirstOrDefault(e => e.Name == target || Shown(e) == target) ?? throw new InvalidOperationException("nothing to tap: " + target);
        }

        private static string Shown(FrameworkElement element)
        {
            return (element as TextBlock)?.Text ?? (element as Button)?.Content as string ?? (element as MenuItem)?.Header as string;
        }

        private static IEnumerable<ApplicationBarMenuItem> AppBarItems()
        {
            IApplicationBar bar = Page.ApplicationBar;
            return bar == null || !bar.IsVisible ? Enumerable.Empty<ApplicationBarMenuItem>()
                : bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>());
        }

        private static IEnumerable<FrameworkElement> All(FrameworkElement element)
        {
            return new[] { element }.Concat(element.Logical.SelectMany(All));
        }

        // What shows: what is not collapsed, the pivot's headers and its selected item; list items whole, unless
        // looking into them; context menus only when held
        private static IEnumerable<FrameworkElement> Visible(FrameworkElement element, bool intoItems)
        {
            if (element.Visibility == Visibility.Collapsed || element is ContextMenu)
            {
                yield break;
            }
            yield return element;

            IEnumerable<FrameworkElement> children = element is ListBoxItem && !intoItems ? Enumerable.Empty<FrameworkElement>() : element.Logical;
            if (element is Pivot pivot)
            {
                List<PivotItem> items = pivot.Logical.OfType<PivotItem>().Where(item => item.Visibility == Visibility.Visible).ToList();
                children = items.Select(item => (FrameworkElement)item.Header)
                    .Concat(items.Where(item => item == pivot.SelectedItem).Select(item => (FrameworkElement)item.Content));
            }
            foreach (FrameworkElement child in children)
            {
                foreach (FrameworkElement visible in Visible(child, intoItems))
                {
                    yield return visible;
                }
            }
        }

        private static string Line(FrameworkElement element)
        {
            switch (element)
            {
                case TextBlock block when block.Parent is PivotItem item && item.Header == block:
                    return "<" + block.Text + ">" + (((Selector)item.Parent).SelectedItem == item ? " (open)" : "");
                case TextBlock block:
                    return block.Text.Length == 0 ? null : block.Text;
                case TextBox box:
                    return box.Name + ": [" + box.Text + "]";
                case Button button:
                    return Label(button.Content as string, true);
                case Image image:
                    return image.Name == null ? null : "(" + image.Name + ")";
                case ListBox list:
                    return list.Logical.Count == 0 ? null : list.Name + ":";
                case ListBoxItem item:
                    List<string> texts = Visible(item, true).Skip(1).Select(Line).Where(line => line != null).ToList();
                    texts.AddRange(All(item).OfType<ContextMenu>().Select(menu => "(hold: " + string.Join(", ", menu.Items.Cast<MenuItem>().Select(m => m.Header)) + ")"));
                    return "  " + (item.Parent.Logical.IndexOf(item) + 1) + ". " + string.Join(" | ", texts);
                default:
                    return null;
            }
        }

        private static string Label(string text, bool isEnabled)
        {
            return "[" + text + "]" + (isEnabled ? "" : " (disabled)");
        }
    }
}
