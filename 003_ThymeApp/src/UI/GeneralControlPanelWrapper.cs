/*
 * Adapts a CPGeneral instance to the IRControlPanel interface by passing GetCPInterface and Save
 * straight through to the wrapped panel.
 */
using System;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    /// <summary>
    /// Simple wrapper to expose CPGeneral as an IRControlPanel.
    /// </summary>
    internal class GeneralControlPanelWrapper : IRControlPanel
    {
        private readonly CPGeneral _generalControlPanel;

        public GeneralControlPanelWrapper(CPGeneral generalControlPanel)
        {
            // A null panel is rejected here, so the forwarding methods need no null checks of
            // their own.
            _generalControlPanel = generalControlPanel ?? throw new ArgumentNullException(nameof(generalControlPanel));
        }

        public UserControl GetCPInterface()
        {
            return _generalControlPanel.GetCPInterface();
        }

        public void Save()
        {
            _generalControlPanel.Save();
        }
    }
}
