using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ThymeApp.UI
{
    public enum MessageDialogButtons { OK, YesNo, YesNoCancel }
    public enum MessageDialogImage { Information, Question, Warning, Error }
    public enum MessageDialogResult { None, OK, Cancel, Yes, No }

    /// <summary>
    /// Modal message box of the app, used like System.Windows.MessageBox.
    /// </summary>
    public partial class MessageDialog : Window
    {
        private MessageDialogResult result;

        private MessageDialog(string text, string caption, MessageDialogButtons buttons, MessageDialogImage image)
        {
            InitializeComponent();
            Title = caption;
            messageText.Text = text;

            System.Drawing.Icon icon = image == MessageDialogImage.Question ? System.Drawing.SystemIcons.Question
                : image == MessageDialogImage.Warning ? System.Drawing.SystemIcons.Warning
                : image == MessageDialogImage.Error ? System.Drawing.SystemIcons.Error
                : System.Drawing.SystemIcons.Information;
            iconImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            // Closing the window without a button gives the answer of the last button: OK, No or
            // Cancel.
            switch (buttons)
            {
                case MessageDialogButtons.OK:
                    AddButton("OK", MessageDialogResult.OK);
                    break;
                case MessageDialogButtons.YesNo:
                    AddButton("Yes", MessageDialogResult.Yes);
                    AddButton("No", MessageDialogResult.No);
                    break;
                case MessageDialogButtons.YesNoCancel:
                    AddButton("Yes", MessageDialogResult.Yes);
                    AddButton("No", MessageDialogResult.No);
                    AddButton("Cancel", MessageDialogResult.Cancel);
                    break;
            }
        }

        /// <summary>
        /// The first button added is the default one, pressed by Enter.
        /// </summary>
        private void AddButton(string text, MessageDialogResult buttonResult)
        {
            Button button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsDefault = buttonsPanel.Children.Count == 0 };
            button.Click += (sender, e) =>
            {
                result = buttonResult;
                Close();
            };
            buttonsPanel.Children.Add(button);
            result = buttonResult;
        }

        /// <summary>
        /// Runs on the UI thread whatever thread calls it, and returns when the dialog is closed.
        /// </summary>
        public static MessageDialogResult Show(string text, string caption = "", MessageDialogButtons buttons = MessageDialogButtons.OK, MessageDialogImage image = MessageDialogImage.Information)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                MessageDialog dialog = new MessageDialog(text, caption, buttons, image);
                DialogOwner.Attach(dialog);
                dialog.WindowStartupLocation = dialog.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
                // A dialog shown before any other window exists would be the app's last window:
                // closing it must not shut the app down.
                ShutdownMode shutdownMode = Application.Current.ShutdownMode;
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                dialog.ShowDialog();
                Application.Current.ShutdownMode = shutdownMode;
                return dialog.result;
            });
        }
    }
}
