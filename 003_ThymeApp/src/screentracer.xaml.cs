using System.Windows;


namespace ThymeApp
{
    /// <summary>
    /// Interaction logic for ScreenTracer.xaml
    /// </summary>
    public partial class ScreenTracer : Window
    {
        /// <summary>
        /// A single shared window, created the first time Trace or Clear is called.
        /// </summary>
        public static ScreenTracer Instance = null;

        public ScreenTracer()
        {
            InitializeComponent();
        }

        void SetMessage(string message, bool append)
        {
            // if we are calling this from another thread, like the work of saving, we need to invoke this action in the main thread instead
            this.Dispatcher.Invoke(new System.Action(() =>
           {
               // New text goes in front of the old content and a line break is added at the end.
               // "a" then "b" gives "ba\n\n".
               string finalstring = append ? message + Instance.LogLabel.Content : message;
               Instance.LogLabel.Content = finalstring + "\n";
           }));
        }

        public static void Trace(string message)
        {
            CheckInitialization();
            Instance.SetMessage(message, true);
        }

        public static void Clear()
        {
            CheckInitialization();
            Instance.SetMessage("", false);
        }

        public static void CheckInitialization()
        {
            // if it's not initialized, create it now
            if (Instance == null)
            {
                // Created on the calling thread, so the first call must come from a thread that
                // can host a WPF window. The window is shown first, then placed at the top-left,
                // 500 wide and 100 short of the primary screen height.
                Instance = new ScreenTracer();
                Instance.Show();
                Instance.Top = 0;
                Instance.Left = 0;
                Instance.Width = 500;
                Instance.Height = SystemParameters.PrimaryScreenHeight - 100;
            }
        }
    }
}
