/*
 * Keeps the messages in an observable collection that stays sorted by title and mirrors the
 * Messages.xml file in isolated storage. A CollectionChanged handler gives new items (Id 0) the
 * next id above the current maximum, subscribes to each item's PropertyChanged and re-sorts the
 * list. Because of this, adding, removing or editing an item keeps the order without the caller
 * doing anything. LoadData replaces the collection with the file's contents and SaveData rewrites
 * the file from it; saving happens only when SaveData is called.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System.ComponentModel;

namespace SpeedyText
{
    public class MessageStorage
    {
        private const string XmlFileName = "Messages.xml";

        private ObservableCollection<MessageItem> messageItems = new ObservableCollection<MessageItem>();

        public MessageStorage()
        {
            // Attached once here; SortMessageItems detaches and reattaches it around its own
            // moves.
            messageItems.CollectionChanged += new NotifyCollectionChangedEventHandler(MessageItems_CollectionChanged);
        }

        public ObservableCollection<MessageItem> MessageItems
        {
            get { return messageItems; }
        }

        public bool DoesXmlFileExist
        {
            get
            {
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                return store.FileExists(XmlFileName);
            }
        }

        private void MessageItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed items stop triggering re-sorts.
            if (e.OldItems != null)
            {
                for (int i = 0; i < e.OldItems.Count; ++i)
                {
                    ((MessageItem)e.OldItems[i]).PropertyChanged -= new PropertyChangedEventHandler(MessageItems_PropertyChanged);
                }
            }

            if (e.NewItems != null)
            {
                // Recalculate the max id value across all message items whenever a new item is added and use it as a seed value
                int seed = 0;
                // The new items are already in the collection, so they are part of this scan, but
                // those with Id 0 do not raise the maximum. For example, existing ids 3 and 7 plus
                // two new items give the new items 8 and 9.
                for (int i = 0; i < this.messageItems.Count; ++i)
                {
                    if (this.messageItems[i].Id > seed)
                    {
                        seed = this.messageItems[i].Id;
                    }
                }

                for (int i = 0; i < e.NewItems.Count; ++i)
                {
                    if (((MessageItem)e.NewItems[i]).Id == 0)       // New items have an ID of 0, fresh out of the constructor
                    {
                        ((MessageItem)e.NewItems[i]).Id = ++seed;
                    }

                    ((MessageItem)e.NewItems[i]).PropertyChanged += new PropertyChangedEventHandler(MessageItems_PropertyChanged);
                }
            }

            // Runs for every kind of change, including removals and Clear.
            SortMessageItems();
        }

        void MessageItems_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change re-sorts the list, not only a change to Title, because the
            // property name is not checked.
            SortMessageItems();
        }

        /// <summary>
        /// Builds a sorted copy by insertion: each item goes before the first item with a greater
        /// Title, so items with equal titles keep their current order. Titles are compared with
        /// string.CompareTo, which uses the current culture.
        /// </summary>
        private void SortMessageItems()
        {
            ObservableCollection<MessageItem> sortedItems = new ObservableCollection<MessageItem>();

            for (int i = 0; i < this.messageItems.Count; ++i)
            {
                bool inserted = false;
                for (int j = 0; j < sortedItems.Count; ++j)
                {
                    if (this.messageItems[i].Title.CompareTo(sortedItems[j].Title) < 0)
                    {
                        sortedItems.Insert(j, this.messageItems[i]);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                {
                    sortedItems.Add(this.messageItems[i]);
                }
            }

            // Detached so that the Move calls below do not re-enter this method through the
            // handler.
            messageItems.CollectionChanged -= new NotifyCollectionChangedEventHandler(MessageItems_CollectionChanged);
            for (int i = 0; i < sortedItems.Count; ++i)
            {
                // Positions before i are already correct, so index is never below i. For example,
                // [C, A, B] becomes [A, C, B] after Move(1, 0) and then [A, B, C] after Move(2,
                // 1).
                int index = messageItems.IndexOf(sortedItems[i]);
                if (index != i)
                {
                    messageItems.Move(index, i);
                }
            }
            messageItems.CollectionChanged += new NotifyCollectionChangedEventHandler(MessageItems_CollectionChanged);
        }

        public void LoadData()
        {
            // This is necessary because we are extracting data again after some has already been loaded
            // And we don't want to append to the savedItems, we want to have a fresh copy from the file!
            this.messageItems.Clear();

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

            if (!store.FileExists(XmlFileName))
                return;

            IsolatedStorageFileStream myStream = new IsolatedStorageFileStream(XmlFileName, System.IO.FileMode.Open, store);
            XDocument savedDoc = XDocument.Load(myStream);
            myStream.Close();

            // Descendants() walks every element under the root, not only its direct children, and
            // elements for which FromXElement returns null are skipped. Each Add runs the
            // CollectionChanged handler, so stored ids are kept and the list is re-sorted after
            // every item.
            foreach (XElement messageElement in savedDoc.Root.Descendants())
            {
                MessageItem messageItem = MessageItem.FromXElement(messageElement);
                if (messageItem != null)
                {
                    this.messageItems.Add(messageItem);
                }
            }
        }

        public void SaveData()
        {
            XElement root = new XElement("Messages");

            foreach (MessageItem messageItem in this.messageItems)
            {
                XElement element = messageItem.ToXElement();
                if (element != null)
                {
                    root.Add(element);
                }
            }

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Create truncates an existing file, so entries that are no longer in the
            // collection do not survive a save.
            IsolatedStorageFileStream myStream = new IsolatedStorageFileStream(XmlFileName, System.IO.FileMode.Create, store);
            XDocument savedDoc = new XDocument();
            savedDoc.Add(root);
            savedDoc.Save(myStream);
            myStream.Close();
        }

    }
}
