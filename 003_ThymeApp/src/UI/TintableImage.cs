using System.Windows;
using System.Windows.Media;

namespace ThymeApp.UI
{
	/// <summary>
	/// Draws an image's shape filled with a vertical gradient from Tint to GradientTint: the image
	/// is the opacity mask of the gradient. While both tints are fully transparent (the default)
	/// the image is drawn with its own colours.
	/// </summary>
	public class TintableImage : FrameworkElement
	{
		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(TintableImage),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty TintProperty = DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(TintableImage),
			new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty GradientTintProperty = DependencyProperty.Register(nameof(GradientTint), typeof(Color), typeof(TintableImage),
			new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

		public ImageSource Source
		{
			get { return (ImageSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}
		public ImageSource Image
		{
			get { return Source; }
			set { Source = value; }
		}
		public Color Tint
		{
			get { return (Color)GetValue(TintProperty); }
			set { SetValue(TintProperty, value); }
		}
		public Color GradientTint
		{
			get { return (Color)GetValue(GradientTintProperty); }
			set { SetValue(GradientTintProperty, value); }
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			if (Source == null)
				return;

			Rect area = new Rect(RenderSize);
			if (Tint.A == 0 && GradientTint.A == 0)
			{
				drawingContext.DrawImage(Source, area);
				return;
			}

			drawingContext.PushOpacityMask(new ImageBrush(Source));
			drawingContext.DrawRectangle(new LinearGradientBrush(Tint, GradientTint, 90.0), null, area);
			drawingContext.Pop();
		}
	}
}
