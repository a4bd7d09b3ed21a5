using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Panel of the password generator; its controls edit the reaction's prefs until Save.
	/// </summary>
	public partial class ReactionPasswordGeneratorCP : UserControl, IRControlPanel
	{
		private ReactionPasswordGenerator reaction;

		public ReactionPasswordGeneratorCP(ReactionPasswordGenerator reaction)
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
