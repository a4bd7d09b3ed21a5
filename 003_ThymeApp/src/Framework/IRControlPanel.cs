using System.Windows.Controls;

namespace ThymeApp
{
    /// <summary>
    /// A reaction's page in the control panel.
    /// </summary>
    public interface IRControlPanel
    {
        UserControl GetCPInterface();
        void Save();
    }
}
