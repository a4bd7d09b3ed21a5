using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ThymeApp.UI
{
	/// <summary>
	/// One result row of ThymeUI. Hovering focuses the row, a click selects its reply and
	/// dragging it past the system drag distance requests a drag; its menu requests a copy.
	/// </summary>
	public partial class ReactionListItem : UserControl
	{
		private const double ROW_HEIGHT = 48;
		private const double MINI_MODE_ROW_HEIGHT = 32;

		public Action<ReactionListItem> ItemFocused;
		public Action<ReactionListItem, RAction> ItemRequestedAction;

		public RReply CurrentReply { get; private set; }
		public bool IsActive { get; private set; }

		private bool isFocusedItem;
		private bool isMiniMode;
		private Point? pressPosition;	// Set while the left button is down on this row and no drag has started.

		public ReactionListItem()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Inactive rows are collapsed, so they take no room in the list.
		/// </summary>
		public void SetActive(bool active)
		{
			IsActive = active;
			Visibility = active ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Only focusing raises ItemFocused; ThymeUI then unfocuses the other rows.
		/// </summary>
		public void SetFocused(bool focused)
		{
			isFocusedItem = focused;
			Refresh();
			if (focused)
			{
				ItemFocused?.Invoke(this);
			}
		}

		/// <summary>
		/// An icon set after the reply is shown (file icons come from a background thread) reaches
		/// the row through RReply.IconChanged.
		/// </summary>
		public void SetReply(RReply reply)
		{
			if (CurrentReply != null)
			{
				CurrentReply.IconChanged -= OnReplyIconChanged;
			}
			CurrentReply = reply;
			reply.IconChanged += OnReplyIconChanged;
			titleText.Text = reply.title;
			subtextText.Text = reply.subText;
			iconImage.Source = reply.icon;
			Refresh();
		}

		private void OnReplyIconChanged(RReply reply)
		{
			Dispatcher.BeginInvoke((Action)(() =>
			{
				if (CurrentReply == reply)
				{
					iconImage.Source = reply.icon;
				}
			}));
		}

		/// <summary>
		/// Mini mode rows are lower and show no subtext.
		/// </summary>
		public void SetMiniMode(bool miniMode)
		{
			isMiniMode = miniMode;
			Height = miniMode ? MINI_MODE_ROW_HEIGHT : ROW_HEIGHT;
			iconImage.Width = iconImage.Height = miniMode ? 20 : 32;
			Refresh();
		}

		public double GetUIHeight()
		{
			return Height;
		}

		/// <summary>
		/// Shows a text in place of the reply's subtext, or after it when append is true, until the
		/// next SetReply.
		/// </summary>
		public void ForceSubtext(string text, bool append)
		{
			subtextText.Text = append ? CurrentReply?.subText + " " + text : text;
			Refresh();
		}

		/// <summary>
		/// Colours come from the current theme: FocusListItem for focus-function replies, ListItem
		/// for the others.
		/// </summary>
		private void Refresh()
		{
			Theme theme = Thyme.Themes.Current;
			if (CurrentReply is RFocusReply)
			{
				Background = (isFocusedItem ? theme.FocusListItem.focusColor : theme.FocusListItem.idleColor).Brush();
				titleLabel.Foreground = subtextLabel.Foreground = theme.FocusListItem.textColor.Brush();
			}
			else
			{
				Background = (isFocusedItem ? theme.ListItem.focusColor : theme.ListItem.idleColor).Brush();
				titleLabel.Foreground = (isFocusedItem ? theme.ListItem.titleColorSelected : theme.ListItem.titleColorIdle).Brush();
				subtextLabel.Foreground = (isFocusedItem ? theme.ListItem.subtextColorSelected : theme.ListItem.subtextColorIdle).Brush();
			}
			subtextLabel.Visibility = isMiniMode || string.IsNullOrEmpty(subtextText.Text) ? Visibility.Collapsed : Visibility.Visible;
		}

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (!IsActive)
				return;

			// After a key press ThymeUI ignores the mouse until it has really moved, so a row left
			// under a still pointer does not take the focus back.
			if (!isFocusedItem && !Thyme.UI.IsIgnoringMouse)
			{
				SetFocused(true);
			}

			if (pressPosition != null && e.LeftButton == MouseButtonState.Pressed)
			{
				Vector moved = e.GetPosition(this) - pressPosition.Value;
				if (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					pressPosition = null;
					ItemRequestedAction?.Invoke(this, RAction.Drag);
				}
			}
		}

		private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!IsActive)
				return;

			SetFocused(true);
			pressPosition = e.GetPosition(this);
			// Handled, so the window does not start moving: its move loop would swallow the button
			// release.
			e.Handled = true;
		}

		private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// A release that ends a drag selects nothing.
			if (pressPosition != null)
			{
				pressPosition = null;
				ItemRequestedAction?.Invoke(this, RAction.Select);
			}
		}

		/// <summary>
		/// The row's menu only opens for a reply that can be copied.
		/// </summary>
		private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (!IsActive || CurrentReply == null || !CurrentReply.IsValidAction(RAction.Copy))
				e.Handled = true;
		}

		private void OnCopyClicked(object sender, RoutedEventArgs e)
		{
			ItemRequestedAction?.Invoke(this, RAction.Copy);
		}
	}
}
