// Stand-in for Silverlight's IsolatedStorageSettings: the app's settings, kept as text in its isolated store;
// the phone saves them when the app is deactivated or closed.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Keeps every value as its text: each is written with ToString and read back as a string, so
    /// after a reload an int or bool comes back as a string, where Silverlight keeps each value's
    /// type.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    applicationSettings = new IsolatedStorageSettings();
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (store.FileExists(FileName))
                        {
                            using (Stream stream = store.OpenFile(FileName, FileMode.Open))
                            {
                                foreach (XElement setting in XElement.Load(stream).Elements())
                                {
                                    applicationSettings.values[(string)setting.Attribute("Key")] = setting.Value;
                                }
                            }
                        }
                    }
                }
                return applicationSettings;
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream stream = store.CreateFile(FileName))
            {
                new XElement("Settings", values.Select(v => new XElement("Setting", new XAttribute("Key", v.Key), v.Value.ToString()))).Save(stream);
            }
        }

        // A new process reads them again from the store
        internal static void Forget()
        {
            applicationSettings = null;
        }
    }
}
