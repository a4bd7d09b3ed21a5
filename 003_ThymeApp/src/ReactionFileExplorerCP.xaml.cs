using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ThymeApp
{
    /// <summary>
    /// The file search page: index status and rebuild, the helper service, ignored and custom
    /// paths (edited in place in the prefs' lists), and the Google Drive account.
    /// </summary>
    public partial class ReactionFileExplorerCP : UserControl, IRControlPanel
    {
        /// <summary>
        /// GoogleDriveUIController reads this field by name.
        /// </summary>
        private ReactionFileExplorer reaction;
        private readonly PrivilegedFileSearchServiceManager serviceManager = new PrivilegedFileSearchServiceManager();
        private readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private GoogleDriveUIController googleDriveController;

        public ReactionFileExplorerCP(ReactionFileExplorer reaction)
        {
            this.reaction = reaction;
            DataContext = reaction.Prefs;
            InitializeComponent();
            statusTimer.Tick += (sender, e) => UpdateIndexStatus();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// The page is cached and shown again later, so the Drive controller, which subscribes to
        /// static events, lives only while the page is on screen.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            googleDriveController = new GoogleDriveUIController(this);
            googleDriveController.InitializeUI();
            UpdateIndexStatus();
            HelperServiceStatusText.Text = serviceManager.GetDisplayStatus();
            statusTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            statusTimer.Stop();
            googleDriveController?.Dispose();
            googleDriveController = null;
        }

        private void UpdateIndexStatus()
        {
            FileSearchStatus status = FileSearchService.Instance.GetStatus();
            IndexStatusText.Text = string.Format("{0} ({1:N0} items{2})", status.Message, status.IndexedItems, status.IsIndexing ? ", indexing" : "");
        }

        private void OnRebuildClicked(object sender, RoutedEventArgs e)
        {
            FileSearchService.Instance.RequestRebuild(false, true, reaction.FileExplorerPrefs.IgnoredPathList.Where(path => !string.IsNullOrWhiteSpace(path?.Value)).Select(path => path.Value).ToList());
            UpdateIndexStatus();
        }

        private void OnInstallServiceClicked(object sender, RoutedEventArgs e)
        {
            RunServiceOperation(serviceManager.InstallServiceElevatedAndWait);
        }

        private void OnUninstallServiceClicked(object sender, RoutedEventArgs e)
        {
            RunServiceOperation(serviceManager.UninstallServiceElevatedAndWait);
        }

        /// <summary>
        /// The elevated script may wait up to 90 seconds for the user, so it runs off the UI
        /// thread with both buttons disabled.
        /// </summary>
        private async void RunServiceOperation(Func<string> operation)
        {
            InstallServiceButton.IsEnabled = false;
            UninstallServiceButton.IsEnabled = false;
            try
            {
                HelperServiceStatusText.Text = await Task.Run(operation);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[FileSearch] Helper service operation failed");
                HelperServiceStatusText.Text = serviceManager.GetDisplayStatus() + " (" + ex.Message + ")";
            }
            finally
            {
                InstallServiceButton.IsEnabled = true;
                UninstallServiceButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The controller shows the outcome through the service's events.
        /// </summary>
        private async void OnGoogleDriveConnectClicked(object sender, RoutedEventArgs e)
        {
            GoogleDriveConnectButton.IsEnabled = false;
            try
            {
                await GoogleDriveAuthenticationService.AuthenticateAsync(reaction.FileExplorerPrefs.GoogleDriveAccountName);
            }
            finally
            {
                GoogleDriveConnectButton.IsEnabled = true;
            }
        }

        private async void OnGoogleDriveSignOutClicked(object sender, RoutedEventArgs e)
        {
            GoogleDriveSignOutButton.IsEnabled = false;
            try
            {
                await GoogleDriveAuthenticationService.RevokeAuthenticationAsync(GoogleDriveAuthenticationService.GetPrimaryAccountKey());
            }
            finally
            {
                GoogleDriveSignOutButton.IsEnabled = true;
            }
        }

        #region Interface
        public UserControl GetCPInterface() => this;

        public void Save()
        {
            Thyme.Saves.SavePref(reaction.Prefs);
        }
        #endregion
    }
}
