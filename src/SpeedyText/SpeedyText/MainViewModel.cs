/*
 * Gives pages one place to read the app title and the messages and to change them. Every change
 * goes through App.MessageStorage and is saved to the XML file straight away. It also manages
 * Start screen secondary tiles, one per message, each found by a navigation URI that ends in
 * "?id=" plus the message id. Creating or updating a tile first trims the back text and the front
 * title to fit their TextBlocks, then renders a 173 by 173 back image into the shared shell
 * content folder and points the tile at it. Removing a tile also deletes that image.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;

using Microsoft.Phone.Shell;

namespace SpeedyText
{
    public class MainViewModel
    {
        /// <summary>
        /// Taken from Application.Current when the view model is built, so it must be created after
        /// App has set up MessageStorage.
        /// </summary>
        private App app = (App)Application.Current;
        private MessageItem currentMessageItem;

        private TextBlock tileTitleTextBlock = new TextBlock();             // Used to calculate visual length of strings for truncation
        private TextBlock backTileTitleTextBlock = new TextBlock();         // Used to calculate visual length of strings for truncation
        private Border backTileBorder = new Border();                       // Rendered onto the back tile image

        public MainViewModel()
        {

        }

        public string AppTitle
        {
            get { return app.AppTitle; }
        }

        public string AppTitleCamelCase
        {
            get { return app.AppTitleCamelCase; }
        }

        public ObservableCollection<MessageItem> Messages
        {
            get
            {
                return app.MessageStorage.MessageItems;
            }
        }

        /// <summary>
        /// The message currently being viewed or edited; App saves it into the phone state on
        /// deactivation and restores it after tombstoning.
        /// </summary>
        public MessageItem CurrentMessage
        {
            get { return currentMessageItem; }
            set { currentMessageItem = value; }
        }

        public TextBlock TileTitleTextBlock
        {
            get { return tileTitleTextBlock; }
            set { tileTitleTextBlock = value; }
        }

        public TextBlock BackTileTitleTextBlock
        {
            get { return backTileTitleTextBlock; }
            set { backTileTitleTextBlock = value; }
        }

        public Border BackTileBorder
        {
            get { return backTileBorder; }
            set { backTileBorder = value; }
        }

        #region Message Item code

        /// <summary>
        /// Linear search by Id that returns null both when no item matches and when the enumeration
        /// throws.
        /// </summary>
        public MessageItem GetMessageById(int id)
        {
            try
            {
                foreach (MessageItem item in app.MessageStorage.MessageItems)
                {
                    if (item.Id == id)
                    {
                        return item;
                    }
                }
            }
            catch (Exception) { }

            return null;
        }

        public void AddOrUpdateMessage(MessageItem messageItem)
        {
            // Replaces by id: at most one item with the same Id is removed and the new item is
            // appended. Each change fires the CollectionChanged handler of MessageStorage, which
            // gives an Id to any item whose Id is 0 and re-sorts by title, so the item's final
            // position follows its title rather than the end of the list. The whole collection is
            // then written to the file.
            for (int i = 0; i < app.MessageStorage.MessageItems.Count; ++i)
            {
                if (app.MessageStorage.MessageItems[i].Id == messageItem.Id)
                {
                    app.MessageStorage.MessageItems.RemoveAt(i);
                    break;
                }
            }

            app.MessageStorage.MessageItems.Add(messageItem);
            app.MessageStorage.SaveData();
        }

        public void RemoveMessage(MessageItem messageItem)
        {
            // Removal uses the collection's equality check; if nothing matches, the file is still
            // saved, unchanged.
            app.MessageStorage.MessageItems.Remove(messageItem);
            app.MessageStorage.SaveData();
        }

        #endregion Message Item code

        #region Secondary tile code

        public void AddOrUpdateSecondaryTile(MessageItem messageItem)
        {
            // The back text is trimmed first, so the image built by MakeBackTileImage already
            // holds the final text.
            string backImageFilePath = MakeBackTileImage(messageItem.Id.ToString(), TruncateBackTileText(messageItem.Text, this.BackTileTitleTextBlock));

            StandardTileData tileData = new StandardTileData
            {
                BackgroundImage = new Uri("/Images/TileBackground.png", UriKind.Relative),
                Title = TruncateFrontTileText(messageItem.Title, TileTitleTextBlock),
                BackBackgroundImage = new Uri(backImageFilePath, UriKind.Absolute)
            };

            // The "?id=" prefix keeps ids apart: a tile for id 11 ends with "?id=11", which does
            // not end with "?id=1".
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("?id=" + messageItem.Id.ToString()));

            if (tile == null)
            {
                // Secondary tile not on start screen
                ShellTile.Create(new Uri("/Views/MainPage.xaml?id=" + messageItem.Id.ToString(), UriKind.Relative), tileData);
            }
            else
            {
                // Secondary tile exists on start screen so update it instead
                tile.Update(tileData);
            }
        }

        public void RemoveSecondaryTile(MessageItem messageItem)
        {
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("?id=" + messageItem.Id.ToString()));

            if (tile != null)
            {
                tile.Delete();
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                try
                {
                    // Uses the same name pattern as MakeBackTileImage, so the back image of the
                    // deleted tile is removed along with it.
                    string fileName = "/Shared/ShellContent/SpeedyText" + messageItem.Id.ToString() + ".jpg";
                    if (store.FileExists(fileName))
                    {
                        store.DeleteFile(fileName);
                    }
                }
                finally
                {
                    if (store != null)
                    {
                        store.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same URI suffix test as the add and remove methods.
        /// </summary>
        public bool DoesSecondaryTileExist(MessageItem messageItem)
        {
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("?id=" + messageItem.Id.ToString()));

            return (tile == null ? false : true);
        }

        #endregion

        // Utility function called when creating secondary tile to make sure nothing overflows in the tile's title
        // if title doesn't fit it will be shortened at end and postfixed with "..."
        private string TruncateFrontTileText(string text, TextBlock block)
        {
            block.Text = text;
            // If Width was never given a number it is NaN, the comparison is false and the text is
            // kept. Otherwise characters are dropped from the end one at a time, trying
            // text.Substring(0, i) plus "..." from the full length down: "Shopping list" tries
            // "Shopping list...", then "Shopping lis...", and so on. The first version that fits
            // is returned; if even one letter plus "..." does not fit, the untrimmed text is
            // returned.
            if (block.ActualWidth > block.Width)
            {
                for (int i = text.Length; i > 0; --i)
                {
                    string newText = text.Substring(0, i) + "...";
                    block.Text = newText;
                    if (block.ActualWidth <= TileTitleTextBlock.Width)
                    {
                        return newText;
                    }
                }
            }

            return text;
        }

        // Utility function called when creating secondary tile to make sure nothing overflows in the tile's back title
        // if back title doesn't fit it will be shortened at end and postfixed with "..."
        private string TruncateBackTileText(string text, TextBlock block)
        {
            block.Text = text;
            // Trims the same way as the front title, but the text has to fit both Width and
            // Height, so text that is too tall for the block is cut as well as text that is too
            // wide.
            if (block.ActualWidth > block.Width || block.ActualHeight > block.Height)
            {
                for (int i = text.Length; i > 0; --i)
                {
                    string newText = text.Substring(0, i) + "...";
                    block.Text = newText;
                    if (block.ActualWidth <= block.Width && block.ActualHeight <= block.Height)
                    {
                        return newText;
                    }
                }
            }

            return text;
        }

        // Utility function that creates a background image, stores it in isostore and returns a uri to its path
        private string MakeBackTileImage(string id, string backText)
        {
            // 173 by 173 pixels is the size of a standard Windows Phone tile.
            Size windowSize = new Size(173, 173);
            // Must be set before the Render calls below so that the rendered border shows this
            // text.
            BackTileTitleTextBlock.Text = backText;

            // Make Backtile image background dark grey
            Rectangle bgRect = new Rectangle();
            bgRect.Width = windowSize.Width;
            bgRect.Height = windowSize.Height;
            bgRect.Fill = new SolidColorBrush(Color.FromArgb(255, 50, 50, 50));
            
            // BackTileBorder contains backTileTitleTextBlock
            // Save it to image file and return uri of file
            string fileName = @"/Shared/ShellContent/SpeedyText" + id + ".jpg";
            // Tile images in isolated storage must sit under /Shared/ShellContent and be
            // referenced with the isostore: scheme, which is why the caller wraps this string in
            // an absolute Uri.
            string fileUriPath = @"isostore:" + fileName;

            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                WriteableBitmap wbitmap = new WriteableBitmap((int)windowSize.Width, (int)windowSize.Height);
                wbitmap.Render(bgRect, new TranslateTransform());            // Render background first
                wbitmap.Render(BackTileBorder, new TranslateTransform());    // Then render to border on top of background
                IsolatedStorageFileStream stream = store.CreateFile(fileName);
                // Render only queues the drawing; Invalidate puts it into the pixels before they
                // are encoded.
                wbitmap.Invalidate();
                // Encodes the full 173 by 173 image with orientation 0 and quality 100; CreateFile
                // overwrites any earlier image for this id.
                wbitmap.SaveJpeg(stream, (int)windowSize.Width, (int)windowSize.Height, 0, 100);
                stream.Close();
            }

            return fileUriPath;
        }
    }
}
