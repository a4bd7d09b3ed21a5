using System.Windows;

namespace ThymeApp.UI
{
	/// <summary>
	/// Shows a text in large type in the middle of the screen, in the current theme's colours. It
	/// does not take the focus, so the launcher stays active behind it.
	/// </summary>
	public partial class MagnifyUI : Window
	{
		public bool IsMagnificationActive { get; private set; }

		public MagnifyUI()
		{
			InitializeComponent();
		}

		/// <summary>
		/// An empty text shows nothing.
		/// </summary>
		public void ShowMagnifiedText(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;

			Dispatcher.Invoke(() =>
			{
				Background = Thyme.Themes.Current.UI.backColor.Brush();
				magnifiedText.Foreground = Thyme.Themes.Current.UI.inputBoxForeColor.Brush();
				magnifiedText.Text = text;

				Rect area = SystemParameters.WorkArea;
				magnifiedText.MaxWidth = area.Width * 0.9;
				Show();
				// The size is known only after layout, so the window is centred once it is shown.
				UpdateLayout();
				Left = area.Left + (area.Width - ActualWidth) / 2;
				Top = area.Top + (area.Height - ActualHeight) / 2;
			});
			IsMagnificationActive = true;
		}

		public void CheckAndHideMagnifiedText()
		{
			if (IsMagnificationActive)
			{
				Dispatcher.Invoke(Hide);
				IsMagnificationActive = false;
			}
		}
	}
}
