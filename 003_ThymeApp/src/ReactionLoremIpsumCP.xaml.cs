using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Panel of the placeholder text reaction; its fields edit the reaction's prefs until Save.
	/// </summary>
	public partial class ReactionLoremIpsumCP : UserControl, IRControlPanel
	{
		private ReactionLoremIpsum reaction;

		public ReactionLoremIpsumCP(ReactionLoremIpsum reaction)
		{
			this.reaction = reaction;
			DataContext = reaction.Prefs;
			InitializeComponent();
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
