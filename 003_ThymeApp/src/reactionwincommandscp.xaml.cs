using System.Windows.Controls;

namespace ThymeApp
{
    /// <summary>
    /// Lógica de interacción para ReactionWinCommandsCP.xaml
    /// </summary>
    public partial class ReactionWinCommandsCP : UserControl, IRControlPanel
    {
        public ReactionWinCommandsCP()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The reaction's one setting, ConfirmPowerCommands, has no control here, so the panel is an
        /// empty grid and Save does nothing.
        /// </summary>
        public UserControl GetCPInterface()
        {
            return this;
        }

        public void Save()
        {

        }
    }
}
