/*
 * Shows one account name in a list row and forwards its remove and refresh events to the owner by
 * invoking the matching callback with that account string.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ThymeApp
{
	/// <summary>
	/// Interaction logic for ReactionContactsListItem.xaml
	/// </summary>
	public partial class ReactionContactsListItem : UserControl
	{
		public Action<string> RemoveAccount;
		public Action<string> RefreshAccount;

		private string account;

		public ReactionContactsListItem(string account)
		{
			InitializeComponent();

			this.account = account;
			accountName.Content = account;
		}

		/// <summary>
		/// Passes the stored account string rather than the label's content, and does nothing while
		/// RemoveAccount is unassigned.
		/// </summary>
		private void OnRemoveAccount(object sender, EventArgs e)
		{
			RemoveAccount?.Invoke(account);
		}

		private void OnRefreshAccount(object sender, EventArgs e)
		{
			RefreshAccount?.Invoke(account);
		}
	}
}
