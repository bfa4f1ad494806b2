/*
 * Exposes one static AppResources object through an instance property, so every ResourcesWrapper
 * returns the same object.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using Telerik.Windows.Controls;
using Microsoft.Phone.Tasks;

namespace SpeedyText
{
    public class ResourcesWrapper
    {
        /// <summary>
        /// Created once, when the class is first used.
        /// </summary>
        private static AppResources _wrappedResources = new AppResources();
        public ResourcesWrapper() { }
        public AppResources WrappedResources { get { return _wrappedResources; } }
    }
}
