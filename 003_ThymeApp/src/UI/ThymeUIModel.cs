/*
 * Keeps the values the launcher window binds to (five texts, two images, three flags, the window
 * height, the blur strength and eight brushes), each in a private backing field. The getters only
 * return the field, and every setter hands its field and the new value to Set, which decides
 * whether to store it and notify.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ThymeApp.UI
{
	/// <summary>
	/// Binding source of ThymeUI.xaml. Each setter raises PropertyChanged only when the value
	/// changes.
	/// </summary>
	public class ThymeUIModel : ObservableObject
	{
		/// <summary>
		/// Until first assigned, the texts, images and brushes are null, the flags are false and
		/// both doubles are 0.
		/// </summary>
		private string _inputText, _hintSuffix, _miniModeTitle, _miniModeDescription, _renameText;
		private ImageSource _thymeIcon, _loadingImage;
		private bool _showThymeIcon, _showLoadingImage, _isInMiniMode;
		private double _windowHeight, _blurStrength;
		private Brush _backColor, _inputBoxBackColor, _inputBoxForeColor, _inputBoxSelectionColor, _reactionsBoxBackColor,
			_scrollbarBackColor, _scrollbarForeColor, _renameBoxForeColor;

		public string InputText { get { return _inputText; } set { Set(ref _inputText, value); } }
		public string HintSuffix { get { return _hintSuffix; } set { Set(ref _hintSuffix, value); } }
		public string MiniModeTitle { get { return _miniModeTitle; } set { Set(ref _miniModeTitle, value); } }
		public string MiniModeDescription { get { return _miniModeDescription; } set { Set(ref _miniModeDescription, value); } }
		public string RenameText { get { return _renameText; } set { Set(ref _renameText, value); } }

		public ImageSource ThymeIcon { get { return _thymeIcon; } set { Set(ref _thymeIcon, value); } }
		public ImageSource LoadingImage { get { return _loadingImage; } set { Set(ref _loadingImage, value); } }

		public bool ShowThymeIcon { get { return _showThymeIcon; } set { Set(ref _showThymeIcon, value); } }
		public bool ShowLoadingImage { get { return _showLoadingImage; } set { Set(ref _showLoadingImage, value); } }
		public bool IsInMiniMode { get { return _isInMiniMode; } set { Set(ref _isInMiniMode, value); } }

		public double WindowHeight { get { return _windowHeight; } set { Set(ref _windowHeight, value); } }
		/// <summary>
		/// The theme stores a float; the window's Strength is a double.
		/// </summary>
		public double BlurStrength { get { return _blurStrength; } set { Set(ref _blurStrength, value); } }

		public Brush BackColor { get { return _backColor; } set { Set(ref _backColor, value); } }
		public Brush InputBoxBackColor { get { return _inputBoxBackColor; } set { Set(ref _inputBoxBackColor, value); } }
		public Brush InputBoxForeColor { get { return _inputBoxForeColor; } set { Set(ref _inputBoxForeColor, value); } }
		public Brush InputBoxSelectionColor { get { return _inputBoxSelectionColor; } set { Set(ref _inputBoxSelectionColor, value); } }
		public Brush ReactionsBoxBackColor { get { return _reactionsBoxBackColor; } set { Set(ref _reactionsBoxBackColor, value); } }
		public Brush ScrollbarBackColor { get { return _scrollbarBackColor; } set { Set(ref _scrollbarBackColor, value); } }
		public Brush ScrollbarForeColor { get { return _scrollbarForeColor; } set { Set(ref _scrollbarForeColor, value); } }
		public Brush RenameBoxForeColor { get { return _renameBoxForeColor; } set { Set(ref _renameBoxForeColor, value); } }

		/// <summary>
		/// CallerMemberName fills propertyName with the name of the calling setter, e.g.
		/// "InputText", so the setters pass no name of their own.
		/// </summary>
		private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			// The default comparer uses the type's own Equals, so equal strings or doubles count
			// as unchanged and null over null raises nothing. Brushes and images are
			// DependencyObjects, which compare by reference, so a new brush of the same colour
			// still counts as a change.
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				// The field is written before OnPropertyChanged, so handlers that read the
				// property back see the new value.
				field = value;
				OnPropertyChanged(propertyName);
			}
		}
	}
}
