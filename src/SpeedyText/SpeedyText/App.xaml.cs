/*
 * Holds the app-wide state that pages reach through Application.Current: the message store, the
 * single MainViewModel, localized strings, and the flags for ad display, trial status and user
 * consent. The constructor builds the frame, loads saved messages and only then creates the view
 * model, so the store exists before anything reads it. On launch and on activation, the consent
 * flag is read back from isolated storage settings, and the ad visibility and title that depend on
 * the trial state are recomputed. On deactivation the current message and the ad popup flag are
 * copied into the phone service state, and on activation they are restored only if the process was
 * tombstoned.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

using System.Windows;
using System.Resources;
using System.Reflection;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;

namespace SpeedyText
{
    public partial class App : Application
    {
        // Changed for each app submission
        private const string adUnitId = "AD_UNIT_ID_PLACEHOLDER";
        private const string applicationId = "APPLICATION_ID_PLACEHOLDER";
        private const string contentIdentifier = "CONTENT_IDENTIFIER_PLACEHOLDER";

        /// <summary>
        /// Looks up strings such as APP_TITLE in the SpeedyText.AppResources resources of this
        /// assembly, using the current UI culture.
        /// </summary>
        ResourceManager rm = new ResourceManager("SpeedyText.AppResources", Assembly.GetExecutingAssembly());

        // Options variables
        private string appTitle = string.Empty;
        private IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        /// <summary>
        /// Settings key for the consent flag, whose value is stored as the string form of a bool.
        /// </summary>
        private string HAS_USER_GRANTED_ACCESS = "hasUserGrantedAccess";
        private LicenseInformation licenseInfo = new LicenseInformation();

        // Variables
        private MessageStorage messageStorage;
        private MainViewModel viewModel;

        private bool hasUserGrantedAccess;
        private bool adPopupOpen;

        private bool isAdVisible = true;
        private bool isFreeTrial;
        private bool isFreeTrialDebug;
        private bool isLiteVersion;

        public App()
        {
            UnhandledException += new System.EventHandler<ApplicationUnhandledExceptionEventArgs>(App_UnhandledException);

            InitializeComponent();

            RootVisual = new PhoneApplicationFrame();

            // The store must be created and loaded before the view model is used, because
            // MainViewModel.Messages and its add and remove methods all go through
            // App.MessageStorage.
            this.messageStorage = new MessageStorage();
            this.messageStorage.LoadData();

            this.viewModel = new MainViewModel();
        }

        public System.IO.IsolatedStorage.IsolatedStorageSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public bool HasUserGrantedAccess
        {
            get { return this.hasUserGrantedAccess; }
            set
            {
                // Stored as bool.ToString(), so the value is "True" or "False", which is the exact
                // text CheckUserGrantedAccess compares against.
                settings[HAS_USER_GRANTED_ACCESS] = value.ToString();
                this.hasUserGrantedAccess = value;
            }
        }

        public string ContentIdentifier
        {
            get { return contentIdentifier; }
        }

        public string AdUnitId
        {
            get { return adUnitId; }
        }

        public string ApplicationId
        {
            get { return applicationId; }
        }

        public MessageStorage MessageStorage
        {
            get { return messageStorage; }
        }

        public MainViewModel MainViewModel
        {
            get { return viewModel; }
        }

        public ResourceManager RM
        {
            get { return rm; }
        }

        public bool IsAdVisible
        {
            get { return isAdVisible; }
            set { isAdVisible = value; }
        }

        public bool IsLiteVersion
        {
            get { return isLiteVersion; }
        }

        public bool IsFreeTrial
        {
            get { return isFreeTrial; }
            set { isFreeTrial = value; }
        }

        public string AppTitle
        {
            // Returned upper-cased, while AppTitleCamelCase gives the text as it was set; both
            // stay empty until SetTrialRelatedProperties runs on launch or activation.
            get { return appTitle.ToUpper(); }
            set { this.appTitle = value; }
        }

        public string AppTitleCamelCase
        {
            get { return appTitle; }
        }

        public bool AdPopupOpen
        {
            get { return adPopupOpen; }
            set { adPopupOpen = value; }
        }

        /// <summary>
        /// Reads the trial state from the Marketplace license and picks the ad setting and title
        /// from it. The lite build always shows ads and uses APP_TITLE_LITE. The full build shows
        /// ads only while IsTrial() is true, so a trial turns ads on and a purchased copy turns
        /// them off, and both use APP_TITLE.
        /// </summary>
        private void SetTrialRelatedProperties()
        {
            IsFreeTrial = licenseInfo.IsTrial();

            if (isLiteVersion)
            {
                this.AppTitle = rm.GetString("APP_TITLE_LITE");
                IsAdVisible = true;
                return;
            }
            else
            {
                if (IsFreeTrial)
                {
                    IsAdVisible = true;
                }
                else
                {
                    IsAdVisible = false;
                }

                this.AppTitle = rm.GetString("APP_TITLE");
            }
        }

        private void CheckUserGrantedAccess()
        {
            // A missing key means consent was never stored, so false is written back, which also
            // creates the key. A stored value of "True" is rewritten as the same value through the
            // setter, and any other stored value leaves the field as it is.
            if (settings.Contains(HAS_USER_GRANTED_ACCESS))
            {
                string result = this.settings[HAS_USER_GRANTED_ACCESS].ToString();
                if (result != null && result == "True")
                {
                    HasUserGrantedAccess = true;
                }
            }
            else
            {
                HasUserGrantedAccess = false;
            }
        }

        private void BackupTombstoningData()
        {
            // Values in the phone service State are serialized when the process is tombstoned;
            // CurrentMessage is stored only when there is one, while the popup flag is always
            // stored.
            IDictionary<string, object> state = Microsoft.Phone.Shell.PhoneApplicationService.Current.State;
            if (this.MainViewModel.CurrentMessage != null)
            {
                state["CurrentMessage"] = this.MainViewModel.CurrentMessage;
            }
            state["AdPopupOpen"] = adPopupOpen;
        }

        private void RestoreTombstoningData()
        {
            IDictionary<string, object> state = Microsoft.Phone.Shell.PhoneApplicationService.Current.State;
            if (state.ContainsKey("CurrentMessage"))
            {
                this.MainViewModel.CurrentMessage = (MessageItem)state["CurrentMessage"];
            }
            if (state.ContainsKey("AdPopupOpen"))
            {
                this.adPopupOpen = (bool)state["AdPopupOpen"];
            }
        }

        private void App_Launching(object sender, Microsoft.Phone.Shell.LaunchingEventArgs e)
        {
            CheckUserGrantedAccess();
            SetTrialRelatedProperties();
        }

        private void App_Deactivated(object sender, Microsoft.Phone.Shell.DeactivatedEventArgs e)
        {
            BackupTombstoningData();
        }

        private void App_Activated(object sender, Microsoft.Phone.Shell.ActivatedEventArgs e)
        {
            CheckUserGrantedAccess();
            SetTrialRelatedProperties();

            // If the instance was preserved, the fields still hold their values in memory. Only
            // after tombstoning, when the App constructor has run again and the messages have been
            // reloaded from the file, are the saved values copied back.
            if (!e.IsApplicationInstancePreserved)
            {
                RestoreTombstoningData();
            }
        }

        private void App_Closing(object sender, Microsoft.Phone.Shell.ClosingEventArgs e)
        {
        }

        private void App_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {

        }

    }
}
