/*
 * Draws a supplied Border as a highlight frame around an adorned element, registered as the
 * adorner's single visual child. Layout gives the border the element's size plus the expansion and
 * shifts it back by the offset, so it overflows equally on every side.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ThymeApp.UI
{
    public class HighlightAdorner : Adorner
    {
        private readonly System.Windows.Controls.Border _highlightBorder;
        private const double BorderExpansion = 8; // 4px on each side
        private const double PositionOffset = 4;

        public HighlightAdorner(UIElement adornedElement, System.Windows.Controls.Border highlightBorder)
            : base(adornedElement)
        {
            _highlightBorder = highlightBorder;
            AddVisualChild(_highlightBorder);
        }

        protected override int VisualChildrenCount => 1;

        protected override System.Windows.Media.Visual? GetVisualChild(int index)
        {
            if (index == 0) return _highlightBorder;
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var desiredSize = new Size(
                Math.Max(0, constraint.Width + BorderExpansion),
                Math.Max(0, constraint.Height + BorderExpansion));
            
            _highlightBorder.Measure(desiredSize);
            // Reporting only the element's size keeps the larger border from changing the
            // adorner's own layout footprint.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // For a 100x30 element, the border spans (-4,-4) to (104,34), a 108x38 frame.
            var rect = new Rect(
                new Point(-PositionOffset, -PositionOffset),
                new Size(finalSize.Width + BorderExpansion, finalSize.Height + BorderExpansion));
            
            _highlightBorder.Arrange(rect);
            return finalSize;
        }
    }
}
