// Stand-in for Telerik RadControls for Windows Phone's RadMessageBox (Telerik.Windows.Controls): one message box
// open at a time, shown by the stand-in phone; tapping a button or Back closes it and calls the handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Show only records the box in Open and draws nothing, unlike Telerik's RadMessageBox, which
    /// displays a popup; the template, check box, vibrate and alignment arguments are ignored here,
    /// though Telerik's control uses them.
    /// </summary>
    public enum DialogResult { OK, Cancel }

    public enum MessageBoxButtons { OK, YesNoCancel }

    public class MessageBoxClosedEventArgs : EventArgs
    {
        public DialogResult Result { get; internal set; }
        public Button ClickedButton { get; internal set; }
    }

    public static class RadMessageBox
    {
        internal class Box
        {
            internal string Title;
            internal string Message;
            internal List<string> Buttons;
            internal Action<MessageBoxClosedEventArgs> ClosedHandler;
        }

        internal static Box Open;

        public static void Show(string title, MessageBoxButtons buttons, string message, string checkBoxContent, bool isCheckBoxChecked,
            bool vibrate, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, Action<MessageBoxClosedEventArgs> closedHandler)
        {
            object[] texts = buttons == MessageBoxButtons.OK ? new[] { "ok" } : new[] { "yes", "no", "cancel" };
            Show(null, title, texts, message, checkBoxContent, isCheckBoxChecked, vibrate, horizontalAlignment, verticalAlignment, closedHandler);
        }

        public static void Show(ControlTemplate messageBoxTemplate, object title, IEnumerable<object> buttonsContent, object message, string checkBoxContent,
            bool isCheckBoxChecked, bool vibrate, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, Action<MessageBoxClosedEventArgs> closedHandler)
        {
            Open = new Box { Title = (string)title, Message = (string)message, Buttons = buttonsContent.Select(b => b.ToString()).ToList(), ClosedHandler = closedHandler };
        }

        // A button's text, or null for Back
        internal static void Close(string button)
        {
            Box box = Open;
            Open = null;
            box.ClosedHandler?.Invoke(new MessageBoxClosedEventArgs
            {
                Result = button == null || button == "no" || button == "cancel" ? DialogResult.Cancel : DialogResult.OK,
                ClickedButton = button == null ? null : new Button { Content = button }
            });
        }
    }
}
