using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedyText.Tests
{
    // Each test starts SpeedyText on the stand-in phone with an empty isolated store and drives it as a user does
    public class AppTests
    {
        /// <summary>
        /// The back image of message id 1; the tile test further down shows that id 2 gives
        /// SpeedyText2.jpg, so this path fits only tests whose message has id 1.
        /// </summary>
        private const string ImageFile = "Shared/ShellContent/SpeedyText1.jpg";

        /// <summary>
        /// Set only by Launch or by a test that builds its own Device, so every helper that uses it
        /// needs a launch first.
        /// </summary>
        private Device phone;

        /// <summary>
        /// xUnit builds a new instance for each test, so the whole store is removed before every
        /// test and no messages, settings or tile images carry over.
        /// </summary>
        public AppTests()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.Remove();
            }
        }

        /// <summary>
        /// Saving with no messages still writes an empty list, so the app starts on its welcome
        /// screen.
        /// </summary>
        private void Launch(params MessageItem[] saved)
        {
            MessageStorage storage = new MessageStorage();
            foreach (MessageItem item in saved)
            {
                storage.MessageItems.Add(item);
            }
            storage.SaveData();
            // A new Device replaces the previous one as the target of posted actions and clears
            // its queue.
            phone = new Device(() => new App());
            phone.Launch();
        }

        // Contacts as name, number, name, number...
        private static MessageItem Message(int id, string title, string text, params string[] contacts)
        {
            MessageItem item = new MessageItem { Id = id, Title = title, Text = text };
            // Reads the contacts in pairs, so an odd count throws at contacts[i + 1]; ("Ann",
            // "555") gives one contact.
            for (int i = 0; i < contacts.Length; i += 2)
            {
                item.ContactItems.Add(new ContactItem { Name = contacts[i], TelephoneNumber = contacts[i + 1] });
            }
            return item;
        }

        /// <summary>
        /// With an empty store, "add" first asks for permission; "yes" answers it and opens the
        /// editor, and the answer is not asked for again.
        /// </summary>
        private void OpenNewMessage()
        {
            phone.Tap("add");
            phone.Tap("yes");
        }

        private void Pick(string name, string number)
        {
            // Opens the chooser task; Device.Pick then completes it with an OK result and returns
            // to the editor.
            phone.Tap("phone numbers");
            phone.Pick(name, number);
        }

        private static MessageItem[] Saved()
        {
            // A separate instance reads what the app wrote, so the check covers the saved file and
            // not the app's memory.
            MessageStorage storage = new MessageStorage();
            storage.LoadData();
            return storage.MessageItems.ToArray();
        }

        private static bool ImageExists()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.FileExists(ImageFile);
            }
        }

        [Fact]
        public void Launch_ListsSavedMessagesSortedByTitle()
        {
            // Writes Messages.xml by hand in Zoo, Home order, so the sorted list on screen proves
            // the app sorts on load.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = store.CreateFile("Messages.xml"))
            {
                new XElement("Messages", Message(1, "Zoo", "At the zoo", "Ann", "555").ToXElement(), Message(2, "Home", "On my way", "Ann", "555").ToXElement()).Save(stream);
            }
            StringWriter output = new StringWriter();
            // Main prints the first screen, runs the tap, prints again and stops at "quit", so
            // output holds both the messages pivot and the about pivot.
            Console.SetIn(new StringReader("tap about\nquit\n"));
            Console.SetOut(output);

            Phone.Program.Main(new string[0]);
            string screens = output.ToString();
            Assert.Contains("SPEEDYTEXT\n<messages> (open)\n<help>\n<about>\nmessagesListBox:\n  1. Home | On my way | (SendButton)\n  2. Zoo | At the zoo", screens);
            // The welcome text shows only while the list is empty.
            Assert.DoesNotContain("Welcome", screens);
            // The version is matched as four dotted numbers, whatever its value.
            Assert.Matches(@"<about> \(open\)\nSpeedyText\nversion\n\d+\.\d+\.\d+\.\d+\n.*\n\[buy now\]", screens);
        }

        [Fact]
        public void Add_AsksForPermissionOnceThenOpensTheEditor()
        {
            Launch();
            Assert.Contains("Welcome to SpeedyText!", phone.Screen());

            phone.Tap("add");
            Assert.Contains("== message box: permissions", phone.Screen());
            // "no" closes the box and stays on the main page without opening the editor.
            phone.Tap("no");
            Assert.StartsWith("== /Views/MainPage.xaml", phone.Screen());
            Assert.DoesNotContain("message box", phone.Screen());

            OpenNewMessage();
            Assert.StartsWith("== /Views/MessagePage.xaml\nSPEEDYTEXT\nadd\n", phone.Screen());
            // Quit raises Closing and saves the settings; the new Device reuses the same store,
            // because the constructor does not run again, and the remembered answer skips the
            // question.
            phone.Quit();

            phone = new Device(() => new App());
            phone.Launch();
            phone.Tap("add");
            Assert.StartsWith("== /Views/MessagePage.xaml", phone.Screen());
        }

        [Fact]
        public void Edit_OpensTheEditorWithTheMessage()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));

            // "Home" matches the item's TextBlock by its text; the tap bubbles up to the
            // ListBoxItem, selects it and opens the editor.
            phone.Tap("Home");
            string screen = phone.Screen();
            Assert.Contains("edit\ntitle\ntitleTextBox: [Home]", screen);
            Assert.Contains("textTextBox: [On my way]", screen);
            Assert.Contains("  1. Ann | 555 | (hold: delete)", screen);
            // The menu item reads "save without pinning" while the message has no tile.
            Assert.Contains("app bar: [save and pin] [delete] | menu: [save without pinning]", screen);
        }

        [Fact]
        public void CharacterCounts_FollowTyping()
        {
            Launch();
            OpenNewMessage();

            phone.Type("titleTextBox", "Hello");
            phone.Type("textTextBox", "Hi there");
            // The counters show the typed length against limits of 30 and 160.
            Assert.Contains("titleTextBox: [Hello]\n(5 / 30 characters)", phone.Screen());
            Assert.Contains("textTextBox: [Hi there]\n(8 / 160 characters)", phone.Screen());
        }

        [Fact]
        public void Recipients_AreAddedOnceSortedAndRemoved()
        {
            Launch();
            OpenNewMessage();

            Pick("Zed", "555-0102");
            Pick("Ann", "555-0101");
            // Picking Ann a second time adds nothing.
            Pick("Ann", "555-0101");
            phone.Tap("phone numbers");
            // Back on the chooser returns a Cancel result, which adds no contact.
            phone.Back();
            // Zed was picked first but is listed second, so the contacts are sorted by name.
            Assert.Contains("contactsListBox:\n  1. Ann | 555-0101 | (hold: delete)\n  2. Zed | 555-0102 | (hold: delete)\napp bar", phone.Screen());

            // The context menu is found through All, even though the screen lists it only as
            // "(hold: …)".
            phone.TapItem("contactsListBox", 1, "delete");
            Assert.Contains("contactsListBox:\n  1. Zed | 555-0102 | (hold: delete)\napp bar", phone.Screen());
        }

        [Fact]
        public void SaveAndPin_SavesTheMessageAndPinsItsTile()
        {
            Launch(Message(1, "Zoo", "At the zoo", "Ann", "555"));
            OpenNewMessage();
            phone.Type("titleTextBox", "Home");
            phone.Type("textTextBox", "On my way");
            Pick("Bob", "556");
            phone.Tap("save and pin");

            Assert.Contains("  1. Home | On my way | (SendButton)\n  2. Zoo", phone.Screen());
            MessageItem saved = Saved().Single(m => m.Title == "Home");
            // The store already holds id 1, so the new message gets 2, the next id after the
            // highest.
            Assert.Equal(2, saved.Id);
            Assert.Equal("556", saved.ContactItems.Single().TelephoneNumber);

            phone.Tap("Home");
            // Once the message is pinned, the menu item turns into "save and unpin".
            Assert.Contains("menu: [save and unpin]", phone.Screen());
            phone.Type("titleTextBox", "Home again");
            phone.Tap("save and pin");
            phone.Start();
            // Assert.Equal on the whole start screen proves that saving again updated the one
            // tile, with its new title and the id=2 URI, rather than pinning a second tile.
            Assert.Equal("== start screen\ntile 1: Home again -> /Views/MainPage.xaml?id=2 (back: isostore:/Shared/ShellContent/SpeedyText2.jpg)\n", phone.Screen());
        }

        [Fact]
        public void SaveAndPin_RefusesAMissingTitleTextOrRecipient()
        {
            Launch();
            OpenNewMessage();

            phone.Tap("save and pin");
            Assert.Contains("== message box: missing information", phone.Screen());
            phone.Tap("ok");
            phone.Type("titleTextBox", "Home");
            phone.Tap("save and pin");
            Assert.Contains("== message box: missing information", phone.Screen());
            phone.Tap("ok");
            phone.Type("textTextBox", "On my way");
            phone.Tap("save and pin");
            Assert.Contains("== message box: missing information", phone.Screen());
            phone.Tap("ok");
            Pick("Ann", "555");
            // A title of only spaces counts as missing, just as an empty title, text or recipient
            // list does.
            phone.Type("titleTextBox", "   ");
            phone.Tap("save and pin");
            Assert.Contains("== message box: missing information", phone.Screen());

            Assert.StartsWith("== /Views/MessagePage.xaml", phone.Screen());
            // None of the four refusals saved a message or pinned a tile.
            Assert.Empty(Saved());
            Assert.Empty(ShellTile.ActiveTiles);
        }

        [Fact]
        public void SaveAndPin_CutsTileTextsThatDoNotFit()
        {
            Launch();
            OpenNewMessage();
            phone.Type("titleTextBox", "Call me when you land");
            phone.Type("textTextBox", string.Join(" ", Enumerable.Repeat("Running late", 12)));
            Pick("Ann", "555");
            phone.Tap("save and pin");

            phone.Start();
            // The 21-character title is cut after a word, to "Call me when...".
            Assert.Contains("tile 1: Call me when... ->", phone.Screen());
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (MemoryStream image = new MemoryStream())
            {
                store.OpenFile(ImageFile, FileMode.Open).CopyTo(image);
                byte[] bytes = image.ToArray();
                // SaveJpeg writes 6 header bytes and 2 end bytes around the comment, so this reads
                // only the text rendered onto the back image.
                string backText = Encoding.UTF8.GetString(bytes, 6, bytes.Length - 8);
                // The text is 12 × "Running late", which is 155 characters; the back keeps five
                // repeats (64 characters) plus "...". The exact match also shows that nothing else
                // was rendered.
                Assert.Equal(string.Join(" ", Enumerable.Repeat("Running late", 5)) + "...", backText);
            }
        }

        [Fact]
        public void SaveWithoutPinning_SavesAndRemovesTheTileAndItsImage()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));
            phone.Tap("Home");
            // Pins the existing message first, so that the unpin path has a tile and an image to
            // remove.
            phone.Tap("save and pin");
            Assert.Single(ShellTile.ActiveTiles);
            Assert.True(ImageExists());

            phone.Tap("Home");
            phone.Type("textTextBox", "On my way home");
            phone.Tap("save and unpin");
            Assert.Empty(ShellTile.ActiveTiles);
            Assert.False(ImageExists());
            // Unpinning still saves the edit.
            Assert.Equal("On my way home", Saved().Single().Text);
        }

        [Fact]
        public void Delete_AsksThenRemovesTheMessageItsTileAndImage()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));
            phone.Tap("Home");
            phone.Tap("save and pin");
            phone.Tap("Home");

            phone.Tap("delete");
            Assert.Contains("== message box: delete message", phone.Screen());
            // "no" leaves the editor open and keeps the message.
            phone.Tap("no");
            Assert.StartsWith("== /Views/MessagePage.xaml", phone.Screen());
            Assert.Single(Saved());

            phone.Tap("delete");
            phone.Tap("yes");
            // After the delete the list is empty, so the main page shows the welcome text again.
            Assert.Contains("Welcome to SpeedyText!", phone.Screen());
            Assert.Empty(Saved());
            Assert.Empty(ShellTile.ActiveTiles);
            Assert.False(ImageExists());
        }

        [Fact]
        public void Send_ContinueInTheTrialPopupOpensTheSmsToAllRecipients()
        {
            Launch(Message(1, "Home", "On my way", "Zed", "555-0102", "Ann", "555-0101"));

            // "SendButton" is found inside item 1 by its x:Name.
            phone.TapItem("messagesListBox", 1, "SendButton");
            string screen = phone.Screen();
            Assert.Contains("== message box\nThis is the trial of SpeedyText.", screen);
            Assert.Contains("[buy now] [continue]", screen);
            // The trial popup replaces the page: neither the title nor the app bar is listed.
            Assert.DoesNotContain("SPEEDYTEXT", screen);
            Assert.DoesNotContain("app bar", screen);

            phone.Tap("continue");
            // The numbers follow the sorted contacts, Ann's number before Zed's, and each one ends
            // with ";".
            Assert.Equal("== SMS to: 555-0101;555-0102;\nOn my way\n", phone.Screen());
            // Back from the SMS task returns to the app with the app bar back.
            phone.Back();
            Assert.Contains("SPEEDYTEXT", phone.Screen());
            Assert.Contains("app bar: [add]", phone.Screen());
        }

        [Fact]
        public void Send_BackClosesThePopupAndBuyNowOpensTheMarketplace()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));

            phone.TapItem("messagesListBox", 1, "SendButton");
            // Back closes the popup as it closes a message box and leaves the main page showing.
            phone.Back();
            Assert.DoesNotContain("message box", phone.Screen());
            Assert.Contains("SPEEDYTEXT", phone.Screen());

            phone.TapItem("messagesListBox", 1, "SendButton");
            phone.Tap("buy now");
            Assert.Equal("== marketplace: details of this app\n", phone.Screen());
        }

        [Fact]
        public void Tile_LaunchesTheAppAndSendsItsMessage()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));
            phone.Tap("Home");
            phone.Tap("save and pin");

            phone.TapTile("Home");
            string screen = phone.Screen();
            // The tile starts a new launch at its own URI, and the app at once opens the trial
            // popup for message 1.
            Assert.StartsWith("== /Views/MainPage.xaml?id=1\n== message box\n", screen);
            phone.Tap("continue");
            Assert.Equal("== SMS to: 555;\nOn my way\n", phone.Screen());
        }

        [Fact]
        public void About_RatesEmailsBuysAndHidesTheAppBar()
        {
            Launch();

            phone.Tap("about");
            // The about pivot hides the app bar.
            Assert.DoesNotContain("app bar", phone.Screen());
            phone.Tap("rate us");
            Assert.Equal("== marketplace: review this app\n", phone.Screen());
            phone.Back();
            phone.Tap("email us");
            Assert.Equal("== email to: feedback@contact.example\nsubject: SpeedyText Feedback\n", phone.Screen());
            phone.Back();
            phone.Tap("buy now");
            Assert.Equal("== marketplace: details of this app\n", phone.Screen());
            phone.Back();
            // Tapping the "messages" header text selects that pivot item, and the app bar comes
            // back.
            phone.Tap("messages");
            Assert.Contains("app bar: [add]", phone.Screen());
        }

        [Fact]
        public void Lifetime_TombstonedResumeBringsBackTheCurrentMessage()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));
            phone.Tap("Home");
            Application before = Application.Current;

            phone.Start();
            phone.Resume(true);
            // A tombstoned resume builds a new App, yet the editor comes back with the same
            // message and contact, from the restored State and journal.
            Assert.NotSame(before, Application.Current);
            Assert.Contains("edit\ntitle\ntitleTextBox: [Home]", phone.Screen());
            Assert.Contains("  1. Ann | 555", phone.Screen());
        }

        [Fact]
        public void Lifetime_ResumeKeepsThePopupState()
        {
            Launch(Message(1, "Home", "On my way", "Ann", "555"));
            phone.TapItem("messagesListBox", 1, "SendButton");

            phone.Start();
            phone.Resume(false);
            // A preserved resume keeps the same instance, so the popup is still open.
            Assert.Contains("[buy now] [continue]", phone.Screen());
            phone.Start();
            phone.Resume(true);
            // After tombstoning, the new App still has the popup flag, brought back from State.
            Assert.True(((App)Application.Current).AdPopupOpen);
        }

        // The rules of MessageStorage and MessageItem

        [Fact]
        public void MessageStorage_GivesTheNextIdAfterTheHighestAndKeepsIdsOnReload()
        {
            // Id 5 is kept as given, and "Home", added without an id, gets 6.
            MessageStorage storage = new MessageStorage();
            storage.MessageItems.Add(Message(5, "Zoo", "At the zoo"));
            storage.MessageItems.Add(new MessageItem { Title = "Home" });
            storage.SaveData();

            MessageStorage reloaded = new MessageStorage();
            reloaded.LoadData();
            reloaded.MessageItems.Add(new MessageItem { Title = "Bus" });
            // After the reload, "Bus" gets 7; sorted by title this gives Bus 7, Home 6 and Zoo 5.
            Assert.Equal(new[] { 7, 6, 5 }, reloaded.MessageItems.Select(m => m.Id));
        }

        [Fact]
        public void MessageStorage_SortsByTitleAndAgainWhenATitleChanges()
        {
            MessageStorage storage = new MessageStorage();
            ObservableCollection<MessageItem> items = storage.MessageItems;
            items.Add(Message(1, "Zoo", "At the zoo"));
            items.Add(Message(2, "Bus", "On the bus"));
            items.Add(Message(3, "Home", "On my way"));
            Assert.Equal(new[] { "Bus", "Home", "Zoo" }, items.Select(m => m.Title));

            // Renaming "Bus" to "Walk" moves it between Home and Zoo, within the same collection
            // instance.
            items[0].Title = "Walk";
            Assert.Equal(new[] { "Home", "Walk", "Zoo" }, items.Select(m => m.Title));
            Assert.Same(items, storage.MessageItems);
        }

        [Fact]
        public void MessageItem_XmlRoundTripKeepsItsContacts()
        {
            MessageItem item = Message(3, "Home", "On my way", "Zed", "556", "Ann", "555");
            item.Color = "Red";

            MessageItem copy = MessageItem.FromXElement(XElement.Parse(item.ToXElement().ToString()));
            Assert.Equal((3, "Home", "On my way", "Red"), (copy.Id, copy.Title, copy.Text, copy.Color));
            // The contacts come back sorted by name, Ann before Zed, although Zed was added first.
            Assert.Equal(new[] { "Ann 555", "Zed 556" }, copy.ContactItems.Select(c => c.Name + " " + c.TelephoneNumber));
        }
    }
}
