/*
 * Holds a text message with a title, body, colour and list of contacts as bindable objects, and
 * converts messages and contacts to and from XML elements. MessageItem listens to its contact
 * collection and to each contact's property changes. After any such change it re-sorts the
 * contacts by name and raises a "ContactItems" notification. FromXElement and ToXElement write and
 * expect the same child element names, so a saved message can be read back; any exception while
 * reading or writing yields null rather than propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Linq;


namespace SpeedyText
{
    public class MessageItem : INotifyPropertyChanged
    {
        private const string XmlElementName = "MessageItem";

        private int id;
        private string title = "";
        private string text = "";
        private ObservableCollection<ContactItem> contactItems = new ObservableCollection<ContactItem>();
        /// <summary>
        /// Stored and serialized as a plain string; no set of allowed values is checked here.
        /// </summary>
        private string color = "Theme";
        private bool isPinned;

        // Parameters for communication between pages
        private string addOrEdit = "add";

        public event PropertyChangedEventHandler PropertyChanged;


        public MessageItem()
        {
            // Must be attached before any contact is added, or added contacts would not get their
            // PropertyChanged hooked and the list would not be sorted.
            contactItems.CollectionChanged += new NotifyCollectionChangedEventHandler(ContactItems_CollectionChanged);
        }

        public int Id 
        { 
            get { return id; } 
            set { if (id != value) { id = value; NotifyPropertyChanged("Id"); } } 
        }

        public string Title
        {
            get { return title; }
            set { if (title != value) { title = value; NotifyPropertyChanged("Title"); } }
        }

        public string Text
        {
            get { return text; }
            set { if (text != value) { text = value; NotifyPropertyChanged("Text"); } }
        }

        /// <summary>
        /// No setter: the field is replaced by SortContactItems, so callers holding an earlier
        /// reference keep a collection that no longer belongs to this message.
        /// </summary>
        public ObservableCollection<ContactItem> ContactItems
        {
            get { return contactItems; }
        }

        public string Color
        {
            get { return color; }
            set { if (color != value) { color = value; NotifyPropertyChanged("Color"); } }
        }


        public bool IsPinned
        {
            get { return isPinned; }
            // Unlike the other properties, this setter raises no PropertyChanged.
            set { isPinned = value; }

        }
        public string AddOrEdit
        {
            get { return addOrEdit; }
            set { addOrEdit = value; }
        }

        

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from removed contacts to added ones, so that
        /// renaming any current contact also triggers a re-sort.
        /// </summary>
        private void ContactItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    ((ContactItem)e.OldItems[i]).PropertyChanged -= new PropertyChangedEventHandler(ContactItem_PropertyChanged);
                }
            }
            if (e.NewItems != null)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    ((ContactItem)e.NewItems[i]).PropertyChanged += new PropertyChangedEventHandler(ContactItem_PropertyChanged);
                }
            }
            // Sorting replaces contactItems with a new collection, so the notification below tells
            // bound views to read the property again.
            SortContactItems();

            NotifyPropertyChanged("ContactItems");
        }

        private void ContactItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SortContactItems();

            NotifyPropertyChanged("ContactItems");
        }

        /// <summary>
        /// Builds a name-ordered copy by insertion: each contact goes before the first
        /// already-placed contact with a greater name, otherwise at the end, so equal names keep
        /// their order. Example: "Bo", "Al", "Bo" becomes [Bo], then [Al, Bo], then [Al, Bo, Bo].
        /// </summary>
        private void SortContactItems()
        {
            ObservableCollection<ContactItem> temp = new ObservableCollection<ContactItem>();

            for (int i = 0; i < contactItems.Count; i++)
            {
                bool wasInserted = false;
                    
                for (int j = 0; j < temp.Count; j++)
                {
                    if (contactItems[i].Name.CompareTo(temp[j].Name) < 0)
                    {
                        temp.Insert(j, contactItems[i]);
                        wasInserted = true;
                        break;
                    }
                }

                if (!wasInserted)
                {
                    temp.Add(contactItems[i]);
                }
            }
            // The handler is attached only after the copy is filled, so the inserts above do not
            // re-enter this method.
            temp.CollectionChanged += new NotifyCollectionChangedEventHandler(ContactItems_CollectionChanged);
            contactItems.CollectionChanged -= new NotifyCollectionChangedEventHandler(ContactItems_CollectionChanged);

            contactItems = temp;
            
        }

        /// <summary>
        /// Returns null if the element is not a MessageItem or if anything fails, for example a
        /// missing Id, Title, Text or Color child or an Id that is not an integer.
        /// </summary>
        public static MessageItem FromXElement(XElement xElement)
        {
            try
            {
                if (xElement.Name != XmlElementName)
                {
                    return null;
                }

                MessageItem temp = new MessageItem();

                temp.Id = Convert.ToInt32(xElement.Element("Id").Value);

                temp.Title = Convert.ToString(xElement.Element("Title").Value);
                temp.Text = Convert.ToString(xElement.Element("Text").Value);

                // Descendants walks every nested element, including Id, Title and the Name
                // children of contacts; ContactItem.FromXElement returns null for anything not
                // named ContactItem, so only contacts are added. Each add triggers a re-sort, so
                // the loaded list ends up ordered by name.
                foreach (var contactItem in xElement.Descendants())
                {
                    ContactItem tempContactItem = ContactItem.FromXElement(contactItem);
                    if (tempContactItem != null)
                    {
                        temp.contactItems.Add(tempContactItem);
                    }
                }
                temp.Color = Convert.ToString(xElement.Element("Color").Value);

                return temp;
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes Id, Title, Text, one element per contact in current sorted order, then Color;
        /// IsPinned and AddOrEdit are not written.
        /// </summary>
        public XElement ToXElement()
        {
            try
            {
                XElement xElement = new XElement(XmlElementName);
                xElement.Add(new XElement("Id", id));

                xElement.Add(new XElement("Title", title));
                xElement.Add(new XElement("Text", text));

                foreach (var contactItem in contactItems)
                {
                    XElement tempContactItem = contactItem.ToXElement();
                    if (tempContactItem != null)
                    {
                        xElement.Add(tempContactItem);
                    }
                }
                xElement.Add(new XElement("Color", color));

                return xElement;
            }
            catch (System.Exception)
            {
            }
            return null;
        }

    }

    public class ContactItem : INotifyPropertyChanged
    {
        private const string XmlElementName = "ContactItem";

        private string name = "";
        private string telephoneNumber = "";

        public ContactItem()
        {
        }

        public string Name
        {
            get { return name; }
            set { if (name != value) { name = value; NotifyPropertyChanged("Name"); } }
        }

        public string TelephoneNumber
        {
            get { return telephoneNumber; }
            set { if (telephoneNumber != value) { telephoneNumber = value; NotifyPropertyChanged("TelephoneNumber"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns null for elements with another name, or when a Name or TelephoneNumber child is
        /// missing, because reading Value on a missing child throws and the exception is caught.
        /// </summary>
        public static ContactItem FromXElement(XElement xElement)
        {
            try
            {
                if (xElement.Name != XmlElementName)
                {
                    return null;
                }

                ContactItem temp = new ContactItem();

                temp.Name = Convert.ToString(xElement.Element("Name").Value);
                temp.TelephoneNumber = Convert.ToString(xElement.Element("TelephoneNumber").Value);

                return temp;
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Produces the ContactItem element layout that FromXElement reads back.
        /// </summary>
        public XElement ToXElement()
        {
            try
            {
                XElement xElement = new XElement(XmlElementName);

                xElement.Add(new XElement("Name", name));
                xElement.Add(new XElement("TelephoneNumber", telephoneNumber));

                return xElement;
            }
            catch (System.Exception)
            {
            }
            return null;
        }
        
    }
}
