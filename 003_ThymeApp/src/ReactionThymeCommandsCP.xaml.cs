using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Panel of the Thyme commands: the reaction has no prefs, so it only tells how to use it.
	/// </summary>
	public partial class ReactionThymeCommandsCP : UserControl, IRControlPanel
	{
		public ReactionThymeCommandsCP()
		{
			InitializeComponent();
		}

		public UserControl GetCPInterface()
		{
			return this;
		}

		public void Save()
		{
		}
	}
}
