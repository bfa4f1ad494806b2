// Stand-in for the Windows Phone SDK (Microsoft.Phone.*): pages and their frame, the pivot, the application bar,
// start-screen tiles, the application's lifetime, the launchers and choosers, and the store's licence, with only
// the members that SpeedyText and its XAML use. Tasks open their screen on the stand-in phone (WindowsPhone.Device).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using WindowsPhone;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
    }

    public class Pivot : Selector
    {
        public Pivot()
        {
            SelectedIndex = 0;
        }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    // Maps /Views/X.xaml?k=v to the page whose XAML sits at that path. Navigation is asynchronous, as on the
    // phone: it runs after the current handler returns.
    public class PhoneApplicationFrame : ContentControl
    {
        private class Entry
        {
            internal Uri Uri;
            internal PhoneApplicationPage Page;
        }

        private readonly List<Entry> journal = new List<Entry>();

        public bool Navigate(Uri source)
        {
            Device.Post(() => { journal.Add(new Entry { Uri = source }); Show(); });
            return true;
        }

        public void GoBack()
        {
            // With one entry or none, the posted action fails on an empty journal, not at the
            // call, whereas Silverlight's GoBack throws InvalidOperationException at once when
            // there is no page to go back to.
            Device.Post(() => { journal.RemoveAt(journal.Count - 1); Show(); });
        }

        internal bool CanGoBack
        {
            get { return journal.Count > 1; }
        }

        internal List<Uri> Journal
        {
            get { return journal.Select(entry => entry.Uri).ToList(); }
        }

        // After tombstoning the last page is navigated again; the ones below it when the user goes back
        internal void Restore(List<Uri> uris)
        {
            journal.AddRange(uris.Select(uri => new Entry { Uri = uri }));
            Device.Post(Show);
        }

        internal void Resume()
        {
            Entry top = journal[journal.Count - 1];
            top.Page.OnNavigatedTo(new NavigationEventArgs(top.Uri));
        }

        private void Show()
        {
            Entry top = journal[journal.Count - 1];
            if (top.Page == null)
            {
                string[] parts = top.Uri.OriginalString.Split('?');
                Assembly assembly = Application.Current.GetType().Assembly;
                XElement xaml = XamlBuilder.Read(assembly, parts[0]);
                top.Page = (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType((string)xaml.Attribute(XName.Get("Class", XamlBuilder.X))));
                top.Page.NavigationContext = new NavigationContext();
                top.Page.NavigationService = new NavigationService(this);
                foreach (string[] pair in parts.Skip(1).SelectMany(query => query.Split('&')).Select(pair => pair.Split('=')))
                {
                    top.Page.NavigationContext.QueryString[pair[0]] = Uri.UnescapeDataString(pair[1]);
                }
            }
            Content = top.Page;
            top.Page.OnNavigatedTo(new NavigationEventArgs(top.Uri));
            top.Page.RaiseLoaded();
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
        bool IsVisible { get; set; }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
        public bool IsVisible { get; set; } = true;
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
        public Uri BackgroundImage { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackBackgroundImage { get; set; }
    }

    // The start screen's secondary tiles, kept by the phone beside the app's files
    public sealed class ShellTile
    {
        private const string FileName = "__ShellTiles";

        internal static readonly List<ShellTile> Pinned = new List<ShellTile>();

        /// <summary>
        /// Lists only the secondary tiles pinned through Create, whereas on the phone the first
        /// tile in ActiveTiles is always the application's own tile, present even when nothing else
        /// is pinned.
        /// </summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return Pinned.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        internal StandardTileData Data { get; private set; }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            // Casts the data to StandardTileData, so any other ShellTileData subclass throws here.
            // A second tile for a URI already pinned is simply added, whereas the phone accepts
            // the other tile data types and throws InvalidOperationException for the duplicate.
            Pinned.Add(new ShellTile { NavigationUri = navigationUri, Data = (StandardTileData)initialData });
            Save();
        }

        public void Update(ShellTileData data)
        {
            Data = (StandardTileData)data;
            Save();
        }

        public void Delete()
        {
            Pinned.Remove(this);
            Save();
        }

        internal static void Load()
        {
            Pinned.Clear();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(FileName))
                {
                    using (Stream stream = store.OpenFile(FileName, FileMode.Open))
                    {
                        // Rebuilds each tile from its Uri, Title and Back attributes only, so
                        // BackgroundImage is null after a reload, while the phone keeps every
                        // property the tile was given.
                        Pinned.AddRange(XElement.Load(stream).Elements().Select(tile => new ShellTile
                        {
                            NavigationUri = new Uri((string)tile.Attribute("Uri"), UriKind.Relative),
                            Data = new StandardTileData { Title = (string)tile.Attribute("Title"), BackBackgroundImage = new Uri((string)tile.Attribute("Back")) }
                        }));
                    }
                }
            }
        }

        private static void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = store.CreateFile(FileName))
            {
                new XElement("Tiles", Pinned.Select(tile => new XElement("Tile", new XAttribute("Uri", tile.NavigationUri),
                    new XAttribute("Title", tile.Data.Title), new XAttribute("Back", tile.Data.BackBackgroundImage)))).Save(stream);
            }
        }
    }

    public class LaunchingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    public class DeactivatedEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    // Declared in App.xaml; the phone raises its events and keeps its State through tombstoning
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IDictionary<string, object> State { get; internal set; } = new Dictionary<string, object>();

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseActivated(bool preserved)
        {
            Activated?.Invoke(this, new ActivatedEventArgs { IsApplicationInstancePreserved = preserved });
        }

        internal void RaiseDeactivated()
        {
            Deactivated?.Invoke(this, new DeactivatedEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhoneNumberResult : TaskEventArgs
    {
        public string DisplayName { get; internal set; }
        public string PhoneNumber { get; internal set; }
    }

    // The contacts' phone-number chooser: the user picks a name and number, or goes back
    public class PhoneNumberChooserTask
    {
        public event EventHandler<PhoneNumberResult> Completed;

        public void Show()
        {
            Device.OpenTask("choose a phone number: pick <name> <number>, or back", this);
        }

        internal void Complete(PhoneNumberResult result)
        {
            Completed?.Invoke(this, result);
        }
    }

    public class SmsComposeTask
    {
        public string To { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            Device.OpenTask("SMS to: " + To + "\n" + Body, null);
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }

        public void Show()
        {
            Device.OpenTask("email to: " + To + "\nsubject: " + Subject, null);
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            Device.OpenTask("marketplace: review this app", null);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Device.OpenTask("marketplace: details of " + (ContentIdentifier ?? "this app"), null);
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    // The store's answer: the app is not bought
    public class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}
