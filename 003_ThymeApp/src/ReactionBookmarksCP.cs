/*
 * Hosts a control panel bound to a ReactionBookmarks' Prefs and passes those same Prefs to
 * Thyme.Saves when Save is called.
 */
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json;

namespace ThymeApp
{
	/// <summary>
	/// Interaction logic for ReactionBookmarksCP.xaml
	/// </summary>
	public partial class ReactionBookmarksCP : UserControl, IRControlPanel
	{
		private ReactionBookmarks reaction;

		public ReactionBookmarksCP(ReactionBookmarks reaction)
		{
			this.reaction = reaction;
			// Assigned before InitializeComponent, so XAML bindings resolve against Prefs as soon
			// as they are created.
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
