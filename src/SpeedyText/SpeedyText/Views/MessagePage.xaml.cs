/*
 * Edits the shared view model's current message: title and text with live character counts,
 * recipients picked with the phone number chooser, and save, pin, unpin and delete actions. Saving
 * requires a title, text and at least one contact. A save stores the trimmed title and text,
 * navigates back, saves the message through the view model and then changes its secondary tile.
 * Deleting asks for confirmation first. viewModel.CurrentMessage must be set before this page
 * loads, because the Loaded handler reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using Microsoft.Phone.Shell;

namespace SpeedyText
{
    public partial class MessagePage : PhoneApplicationPage
    {
        private App app = (App)Application.Current;
        private MainViewModel viewModel = ((App)Application.Current).MainViewModel;

        public MessagePage()
        {
            InitializeComponent();

            // Gives the view model this page's tile title, back title and back border elements.
            viewModel.TileTitleTextBlock = this.TileTitleTextBlock;
            viewModel.BackTileTitleTextBlock = this.BackTileTitleTextBlock;
            viewModel.BackTileBorder = this.BackTileBorder;

            DataContext = viewModel;
        }

        /// <summary>
        /// Localizes the app bar and enables Delete only when the current message Id is not 0. Also
        /// fills the counters once before any typing.
        /// </summary>
        private void MessagePage_Loaded(object sender, RoutedEventArgs e)
        {
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).Text = app.RM.GetString("SAVE_AND_PIN");
            ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).Text = app.RM.GetString("DELETE");

            ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled =
                viewModel.CurrentMessage.Id != 0;

            // The menu item offers unpinning when a secondary tile for this message already
            // exists; otherwise it offers saving without a pin.
            if (viewModel.DoesSecondaryTileExist(viewModel.CurrentMessage))
            {
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).Text = app.RM.GetString("SAVE_AND_UNPIN");
            }
            else
            {
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).Text = app.RM.GetString("SAVE_WITHOUT_PINNING");
            }

            UpdateCharacterCounts();
        }

        /// <summary>
        /// Each counter reads "(length / MaxLength label)"; for example, 5 typed characters with
        /// MaxLength 20 give "(5 / 20 " plus the CHARACTERS text and ")".
        /// </summary>
        private void UpdateCharacterCounts()
        {
            titleCharactersTextBlock.Text = string.Format("({0} / {1} {2})",
                titleTextBox.Text.Length,
                titleTextBox.MaxLength,
                app.RM.GetString("CHARACTERS"));

            textCharactersTextBlock.Text = string.Format("({0} / {1} {2})",
                textTextBox.Text.Length,
                textTextBox.MaxLength,
                app.RM.GetString("CHARACTERS"));
        }

        private void TextTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCharacterCounts();
        }

        private void PhoneNumberChooserTask_Completed(object sender, PhoneNumberResult e)
        {
            // Only an OK result can add a contact.
            if (e.TaskResult == TaskResult.OK)
            {
                //check if this contact is already added.
                for (int i = 0; i < viewModel.CurrentMessage.ContactItems.Count; i++)
                {
                    // A contact is a duplicate only when both name and number match, so the same
                    // name with a different number is still added.
                    if (viewModel.CurrentMessage.ContactItems[i].Name == e.DisplayName &&
                        viewModel.CurrentMessage.ContactItems[i].TelephoneNumber == e.PhoneNumber)
                    {
                        return;
                    }
                }

                //if not, add it.
                ContactItem contactItem = new ContactItem();
                contactItem.Name = e.DisplayName;
                contactItem.TelephoneNumber = e.PhoneNumber;
                viewModel.CurrentMessage.ContactItems.Add(contactItem);
            }
        }

        private void DeleteContactMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Maps the context menu's data item back to its list container and removes that
            // container's content from the contacts; with no container, nothing is removed.
            ListBoxItem listBoxItem = contactsListBox.ItemContainerGenerator.ContainerFromItem(
                (sender as MenuItem).DataContext) as ListBoxItem;

            if (listBoxItem == null)
            {
                return;
            }

            viewModel.CurrentMessage.ContactItems.Remove((ContactItem)listBoxItem.Content);
        }

        private void SaveAndPinButton_Click(object sender, EventArgs e)
        {
            Focus();

            viewModel.CurrentMessage.Title = titleTextBox.Text.Trim();
            viewModel.CurrentMessage.Text = textTextBox.Text.Trim();

            // When the check fails, the validation popup is shown and the page stays open with
            // nothing saved.
            if (ValidateForPinOrSave())
            {
                // Back navigation is requested before saving; both save handlers use this order
                // and differ only in the tile call.
                NavigationService.GoBack();
                viewModel.AddOrUpdateMessage(viewModel.CurrentMessage);
                viewModel.AddOrUpdateSecondaryTile(viewModel.CurrentMessage);
            }
        }

        private void SaveWithoutPinningMenuItem_Click(object sender, EventArgs e)
        {
            Focus();

            viewModel.CurrentMessage.Title = titleTextBox.Text.Trim();
            viewModel.CurrentMessage.Text = textTextBox.Text.Trim();

            if (ValidateForPinOrSave())
            {
                NavigationService.GoBack();
                viewModel.AddOrUpdateMessage(viewModel.CurrentMessage);
                viewModel.RemoveSecondaryTile(viewModel.CurrentMessage);
            }
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            Focus();

            string popupMsg = app.RM.GetString("DELETE_POPUP_MSG");
            string popupTitle = app.RM.GetString("DELETE_POPUP_TITLE");

            Action<MessageBoxClosedEventArgs> popupClosed = OnDeletePopupClosed;

            RadMessageBox.Show(
                popupTitle,
                MessageBoxButtons.YesNoCancel,
                popupMsg,
                null,
                false,
                true,
                HorizontalAlignment.Stretch,
                VerticalAlignment.Top,
                popupClosed);
        }

        private void OnDeletePopupClosed(MessageBoxClosedEventArgs e)
        {
            // Only OK removes the message and its tile and returns to the list; any other result
            // keeps the page open.
            if (e.Result == DialogResult.OK)
            {
                viewModel.RemoveMessage(viewModel.CurrentMessage);
                viewModel.RemoveSecondaryTile(viewModel.CurrentMessage);
                NavigationService.GoBack();
            }
        }

        private void TitleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCharacterCounts();
        }

        private void PhoneNumberTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PhoneNumberChooserTask phoneNumberChooser = new PhoneNumberChooserTask();
            // A new chooser is created on each tap, each with its own Completed handler.
            phoneNumberChooser.Completed += PhoneNumberChooserTask_Completed;
            phoneNumberChooser.Show();
        }

        private void ContactsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears the selection at once; the event raised again by this assignment just sets -1
            // again.
            contactsListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Passes only with a non-empty title, non-empty text and at least one listed contact.
        /// Otherwise it shows an OK-only popup with no callback and returns false.
        /// </summary>
        private bool ValidateForPinOrSave()
        {
            bool isValid = true;

            if (titleTextBox.Text.Length < 1 ||
                textTextBox.Text.Length < 1 ||
                contactsListBox.Items == null ||
                contactsListBox.Items.Count < 1)
            {
                isValid = false;
                //show popup message 
                string popupMsg = app.RM.GetString("VALIDATION_POPUP_MSG");
                string popupTitle = app.RM.GetString("VALIDATION_POPUP_TITLE");

                RadMessageBox.Show(
                    popupTitle,
                    MessageBoxButtons.OK,
                    popupMsg,
                    null,
                    false,
                    true,
                    HorizontalAlignment.Stretch,
                    VerticalAlignment.Top,
                    null);
            }

            return isValid;
        }
    }
}
