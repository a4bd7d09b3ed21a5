/*
 * Serves as the control panel for a ReactionCalculator: its XAML binds to the calculator's Prefs,
 * and Save hands those Prefs to Thyme.Saves.
 */
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json;

namespace ThymeApp
{
	/// <summary>
	/// Interaction logic for ReactionCalculatorCP.xaml
	/// </summary>
	public partial class ReactionCalculatorCP : UserControl, IRControlPanel
	{
		private ReactionCalculator reaction;

		public ReactionCalculatorCP(ReactionCalculator reaction)
		{
			// Controls are built first, and their bindings pick up Prefs once DataContext is
			// assigned.
			InitializeComponent();
			this.reaction = reaction;
			DataContext = reaction.Prefs;
		}

		public UserControl GetCPInterface()
		{
			return this;
		}

		public void Save()
		{
			Thyme.Saves.SavePref(reaction.Prefs);
		}
	}
}
