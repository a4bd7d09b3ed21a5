/*
 * Exposes the calculator panel's twelve theme brushes as change-notifying properties on an
 * ObservableObject. Each setter delegates to SetBrush, so the notification logic lives in one
 * place and fires only when a different Brush instance is assigned.
 */
using System.Windows.Media;

namespace ThymeApp.UI
{
    public class CalculatorPanelModel : ObservableObject
    {
        /// <summary>
        /// Backing fields start as null, so readers get null for a brush until a setter assigns
        /// one.
        /// </summary>
        private Brush _panelBackgroundBrush;
        private Brush _panelBorderBrush;
        private Brush _buttonBackgroundBrush;
        private Brush _buttonBorderBrush;
        private Brush _buttonForegroundBrush;
        private Brush _buttonHighlightBrush;
        private Brush _buttonHoverBrush;
        private Brush _resultBrush;
        private Brush _headerBrush;
        private Brush _emptyTextBrush;
        private Brush _historyExpressionBrush;
        private Brush _historyResultBrush;

        public Brush PanelBackgroundBrush
        {
            get { return _panelBackgroundBrush; }
            set { SetBrush(ref _panelBackgroundBrush, value, nameof(PanelBackgroundBrush)); }
        }

        public Brush PanelBorderBrush
        {
            get { return _panelBorderBrush; }
            set { SetBrush(ref _panelBorderBrush, value, nameof(PanelBorderBrush)); }
        }

        public Brush ButtonBackgroundBrush
        {
            get { return _buttonBackgroundBrush; }
            set { SetBrush(ref _buttonBackgroundBrush, value, nameof(ButtonBackgroundBrush)); }
        }

        public Brush ButtonBorderBrush
        {
            get { return _buttonBorderBrush; }
            set { SetBrush(ref _buttonBorderBrush, value, nameof(ButtonBorderBrush)); }
        }

        public Brush ButtonForegroundBrush
        {
            get { return _buttonForegroundBrush; }
            set { SetBrush(ref _buttonForegroundBrush, value, nameof(ButtonForegroundBrush)); }
        }

        public Brush ButtonHighlightBrush
        {
            get { return _buttonHighlightBrush; }
            set { SetBrush(ref _buttonHighlightBrush, value, nameof(ButtonHighlightBrush)); }
        }

        public Brush ButtonHoverBrush
        {
            get { return _buttonHoverBrush; }
            set { SetBrush(ref _buttonHoverBrush, value, nameof(ButtonHoverBrush)); }
        }

        public Brush ResultBrush
        {
            get { return _resultBrush; }
            set { SetBrush(ref _resultBrush, value, nameof(ResultBrush)); }
        }

        public Brush HeaderBrush
        {
            get { return _headerBrush; }
            set { SetBrush(ref _headerBrush, value, nameof(HeaderBrush)); }
        }

        public Brush EmptyTextBrush
        {
            get { return _emptyTextBrush; }
            set { SetBrush(ref _emptyTextBrush, value, nameof(EmptyTextBrush)); }
        }

        public Brush HistoryExpressionBrush
        {
            get { return _historyExpressionBrush; }
            set { SetBrush(ref _historyExpressionBrush, value, nameof(HistoryExpressionBrush)); }
        }

        public Brush HistoryResultBrush
        {
            get { return _historyResultBrush; }
            set { SetBrush(ref _historyResultBrush, value, nameof(HistoryResultBrush)); }
        }

        /// <summary>
        /// Compares by reference, not by color. Assigning the same instance does nothing, while a
        /// new brush with an identical color still updates the field and calls OnPropertyChanged.
        /// The field is written before the call, so anything that reacts and reads the property
        /// sees the new brush. Replacing a brush with null also counts as a change.
        /// </summary>
        private void SetBrush(ref Brush field, Brush value, string propertyName)
        {
            if (!ReferenceEquals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }
    }
}
