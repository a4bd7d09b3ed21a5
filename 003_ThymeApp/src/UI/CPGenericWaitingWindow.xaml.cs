using System;
using System.Threading.Tasks;
using System.Windows;

namespace ThymeApp.UI
{
    /// <summary>
    /// Runs a long operation on a background thread once shown, and closes itself when it ends.
    /// Shown with ShowDialog, it keeps the caller waiting while the UI thread stays responsive.
    /// </summary>
    public partial class CPGenericWaitingWindow : Window
    {
        private Action work;

        public CPGenericWaitingWindow(Action work)
        {
            InitializeComponent();
            this.work = work;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Task.Run(work).ContinueWith((task) =>
            {
                // An exception in the work is logged; the window closes either way.
                if (task.Exception != null)
                {
                    Log.Exception(task.Exception.InnerException);
                }
                Dispatcher.Invoke(Close);
            });
        }
    }
}
