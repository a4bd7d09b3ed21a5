using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Panel of the numeric base converter: the reaction has no prefs, so it only tells how to use
	/// it.
	/// </summary>
	public partial class ReactionNumericConverterCP : UserControl, IRControlPanel
	{
		public ReactionNumericConverterCP(ReactionNumericConverter reaction)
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
