/*
 * Shows the list of saved text messages and, when opened with an "id" query value, composes an SMS
 * for that message straight away. When app.IsAdVisible is true, sending first goes through a
 * Telerik popup: its Buy now button opens the store and its other button sends. Navigation, the
 * Loaded handler and the popup callback share the flags showPopup, sendingSms and app.AdPopupOpen.
 * Together they decide when the page content is hidden and when the SMS is sent. Tapping a list
 * item opens MessagePage for editing unless the send button was pressed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using System.Text;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using System.Reflection;

namespace SpeedyText
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Read from the "id" query string and parsed with Convert.ToInt32, so a non-numeric value
        /// throws FormatException.
        /// </summary>
        String messageId;
        /// <summary>
        /// Set on the send button's mouse-up and consumed by the next list selection change, which
        /// then sends instead of opening the editor.
        /// </summary>
        bool sendingSms;
        /// <summary>
        /// Set during navigation and read in PhoneApplicationPage_Loaded, so the popup appears only
        /// after the page has loaded.
        /// </summary>
        bool showPopup;

        private App app = (App)Application.Current;
        private MainViewModel viewModel = ((App)Application.Current).MainViewModel;

        public MainPage()
        {
            InitializeComponent();

            DataContext = viewModel;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Cleared on each navigation so that a popup requested earlier is not shown on a later
            // return.
            showPopup = false;

            messagesListBox.ItemsSource = viewModel.Messages;

            // An id means this navigation is for sending one message, so the list content stays
            // hidden.
            if (NavigationContext.QueryString.ContainsKey("id"))
            {
                FlipVisibility(false);

                NavigationContext.QueryString.TryGetValue("id", out messageId);
                // Removing the key means a later OnNavigatedTo that sees this same query
                // collection takes the normal branch instead of sending again.
                NavigationContext.QueryString.Remove("id");

                if (!String.IsNullOrEmpty(messageId))
                {
                    viewModel.CurrentMessage = viewModel.GetMessageById(Convert.ToInt32(messageId));

                    // With ads visible, sending waits for the popup, which
                    // PhoneApplicationPage_Loaded raises through showPopup.
                    if (app.IsAdVisible)
                    {
                        this.showPopup = true;
                    }
                    else
                    {
                        this.SendSms();
                    }
                }
            }
            else if(!app.AdPopupOpen)
            {
                // The content is restored only while no ad popup is open; otherwise it stays
                // hidden behind the popup.
                FlipVisibility(true);
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Hides Buy now unless the app is lite or a free trial, then raises the popup that
        /// OnNavigatedTo deferred.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).Text = app.RM.GetString("ADD");

            //welcome text
            welcomeBorder.Visibility = viewModel.Messages.Count == 0 ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            //Package version
            AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
            versionTextBlock.Text = assemblyName.Version.ToString();

            if (!app.IsLiteVersion && !app.IsFreeTrial)
            {
                BuyNowButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (this.showPopup)
            {
                ShowPopup();
            }
        }

        /// <summary>
        /// Only OK records the grant, so later Add taps skip this dialog while the flag stays true,
        /// and then opens the editor.
        /// </summary>
        private void OnPermissionsMsgBoxClosed(MessageBoxClosedEventArgs e)
        {
            if (e.Result == DialogResult.OK)
            {
                app.HasUserGrantedAccess = true;

                NavigationService.Navigate(new Uri("/Views/MessagePage.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Hides the page content before showing the popup; app.AdPopupOpen stays true until
        /// OnMsgBoxClosed runs.
        /// </summary>
        private void ShowPopup()
        {
            FlipVisibility(false);

            ControlTemplate popupTemplate = (ControlTemplate)this.Resources["PopupTemplate"];
            string actionButtonTexts = app.RM.GetString("BUY_NOW") + "," + app.RM.GetString("CONTINUE");
            // Captions are joined with a comma and split again, giving one button per part; for
            // example, "Buy now,Continue" gives two buttons.
            var actionButtonCollection = actionButtonTexts.Split(',');
            if (actionButtonCollection.Length == 0)
            {
                actionButtonCollection = new[] { actionButtonTexts };
            }

            string message = app.RM.GetString(app.IsLiteVersion ? "POPUP_MSG_LITE" : "POPUP_MSG_TRIAL");

            app.AdPopupOpen = true;

            RadMessageBox.Show(
                popupTemplate,
                "",
                actionButtonCollection,
                message,
                null,
                false,
                true,
                HorizontalAlignment.Center,
                VerticalAlignment.Top,
                m =>
                {
                    this.OnMsgBoxClosed(m);
                });
        }

        /// <summary>
        /// Decides by the clicked button's caption: the BUY_NOW text opens the store and any other
        /// caption sends the SMS. When no button was clicked, the page content is restored.
        /// </summary>
        private void OnMsgBoxClosed(MessageBoxClosedEventArgs e)
        {
            app.AdPopupOpen = false;

            Button actionButton = e.ClickedButton;
            if (actionButton != null && actionButton.Content != null)
            {
                // Matching is by displayed text, so it relies on the same resource string that
                // ShowPopup used to build the buttons.
                if ((string)actionButton.Content == app.RM.GetString("BUY_NOW"))
                {
                    BuyNow();
                }
                else
                {
                    SendSms();
                }
            }
            else { FlipVisibility(true); }
        }

        private void pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The app bar belongs to the first pivot item only; FlipVisibility(true) applies the
            // same rule.
            this.ApplicationBar.IsVisible = this.pivot.SelectedIndex == 0;
        }

        private void SendButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.sendingSms = true;
        }

        private void MessagesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex to -1 at the end raises this handler again; this exit
            // ignores that second call.
            if (messagesListBox.SelectedIndex == -1)
            {
                return;
            }

            viewModel.CurrentMessage = (MessageItem)this.messagesListBox.SelectedItem;
            viewModel.CurrentMessage.AddOrEdit = app.RM.GetString("EDIT");

            if (sendingSms)
            {
                sendingSms = false;

                // Same ad gate as OnNavigatedTo, but here the popup is shown at once instead of
                // being deferred.
                if (app.IsAdVisible)
                {
                    this.ShowPopup();
                }
                else
                {
                    this.SendSms();
                }
            }
            else
            {
                NavigationService.Navigate(new Uri("/Views/MessagePage.xaml", UriKind.Relative));
            }

            // Clearing the selection lets the same item raise SelectionChanged when tapped again.
            messagesListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Starts a new message; without a recorded grant, the editor opens only after
        /// OnPermissionsMsgBoxClosed receives OK.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            viewModel.CurrentMessage = new MessageItem();
            viewModel.CurrentMessage.AddOrEdit = app.RM.GetString("ADD");

            if (!app.HasUserGrantedAccess)
            {
                Action<MessageBoxClosedEventArgs> callback = OnPermissionsMsgBoxClosed;

                RadMessageBox.Show(
                    app.RM.GetString("PERMISSIONS_POPUP_TITLE"),
                    MessageBoxButtons.YesNoCancel,
                    app.RM.GetString("PERMISSIONS_POPUP_MSG"),
                    null,
                    false,
                    true,
                    HorizontalAlignment.Stretch,
                    VerticalAlignment.Top,
                    callback);

                return;
            }

            NavigationService.Navigate(new Uri("/Views/MessagePage.xaml", UriKind.Relative));
        }

        private void RateButton_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.Subject = app.AppTitleCamelCase + " Feedback";
            emailComposeTask.To = "feedback@contact.example";
            emailComposeTask.Show();
        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            this.BuyNow();
        }

        /// <summary>
        /// The content identifier is set only for the lite build; otherwise it is left at the
        /// task's default.
        /// </summary>
        private void BuyNow()
        {
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            if (app.IsLiteVersion)
            {
                marketplaceDetailTask.ContentIdentifier = app.ContentIdentifier;
            }
            marketplaceDetailTask.Show();
        }

        /// <summary>
        /// Shows or hides the title, the pivot headers and items named here, and the list together;
        /// hiding also hides the app bar.
        /// </summary>
        private void FlipVisibility(bool isVisible)
        {
            if (isVisible)
            {
                this.appTitle.Visibility = System.Windows.Visibility.Visible;
                this.imgTitle.Visibility = System.Windows.Visibility.Visible;
                this.piHeaderMessages.Visibility = System.Windows.Visibility.Visible;
                this.piMessages.Visibility = System.Windows.Visibility.Visible;
                this.piHeaderHelp.Visibility = System.Windows.Visibility.Visible;
                this.piHelp.Visibility = System.Windows.Visibility.Visible;
                this.piHeaderAbout.Visibility = System.Windows.Visibility.Visible;
                this.piAbout.Visibility = System.Windows.Visibility.Visible;
                this.messagesListBox.Visibility = System.Windows.Visibility.Visible;
                this.ApplicationBar.IsVisible = this.pivot.SelectedIndex == 0;
            }
            else
            {
                this.appTitle.Visibility = System.Windows.Visibility.Collapsed;
                this.imgTitle.Visibility = System.Windows.Visibility.Collapsed;
                this.piHeaderMessages.Visibility = System.Windows.Visibility.Collapsed;
                this.piMessages.Visibility = System.Windows.Visibility.Collapsed;
                this.piHeaderHelp.Visibility = System.Windows.Visibility.Collapsed;
                this.piHelp.Visibility = System.Windows.Visibility.Collapsed;
                this.piHeaderAbout.Visibility = System.Windows.Visibility.Collapsed;
                this.piAbout.Visibility = System.Windows.Visibility.Collapsed;
                this.messagesListBox.Visibility = System.Windows.Visibility.Collapsed;
                this.ApplicationBar.IsVisible = false;
            }
        }

        /// <summary>
        /// Appends each contact's number followed by ";", so numbers 111 and 222 give "111;222;".
        /// Then opens the composer with the message text. Does nothing when no message is current.
        /// </summary>
        public void SendSms()
        {
            MessageItem message = viewModel.CurrentMessage;

            if (message == null)
            {
                return;
            }

            SmsComposeTask smsComposeTask = new SmsComposeTask();

            StringBuilder recipients = new StringBuilder();
            foreach (ContactItem contact in message.ContactItems)
            {
                recipients.Append(contact.TelephoneNumber);
                recipients.Append(";");
            }

            smsComposeTask.To = recipients.ToString();
            smsComposeTask.Body = message.Text;
            smsComposeTask.Show();
        }
    }
}
