/*
 * Thesaurus control panel that only loads its markup. GetCPInterface returns the control itself
 * and Save does nothing, so it keeps no settings logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace ThymeApp
{
    // ---------------------------------------------------------
    // THESAURUS CONTROL PANEL
    // ---------------------------------------------------------
    public partial class ReactionThesaurusCP : UserControl, IRControlPanel
    {
        public ReactionThesaurusCP()
        {
            InitializeComponent();
        }


        #region Interface
        public UserControl GetCPInterface() => this;

        public void Save()
        {
        }
        #endregion
    }
}
