using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Interaction logic for ReactionOpenURLCP.xaml: the keyword and URL list, edited in place.
	/// </summary>
	public partial class ReactionOpenURLCP : UserControl, IRControlPanel
	{
		private ReactionOpenURL reaction;

		public ReactionOpenURLCP(ReactionOpenURL reaction)
		{
			InitializeComponent();
			this.reaction = reaction;
			// The grid edits the reaction's own list; Save writes it out.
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
