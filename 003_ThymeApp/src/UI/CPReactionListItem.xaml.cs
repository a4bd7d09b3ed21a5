/*
 * List entry for one reaction in the control panel. SetReaction copies the reaction's name,
 * description and icon into a ThymeCPReactionListItemModel that is bound as DataContext. A mouse
 * press reports the item through CPItemSelected, and SetFocusedStyle recolours it when it gains or
 * loses focus. GetCP and GetCPInterface hand out the reaction's control panel for display
 * elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ThymeApp.UI
{
    public partial class CPReactionListItem : UserControl
    {
        ReactionBase _reaction;
        ThymeCPReactionListItemModel model;

        /// <summary>
        /// Receives the item itself so the listener can tell which entry was pressed.
        /// </summary>
        public Action<CPReactionListItem> CPItemSelected;
        public ReactionBase CurrentReaction
        {
            get { return _reaction; }
            protected set { _reaction = value; }
        }

        public CPReactionListItem()
        {
            InitializeComponent();
            model = new ThymeCPReactionListItemModel();
            DataContext = model;
        }

        public void SetReaction(ReactionBase reaction)
        {
            CurrentReaction = reaction;
            model.ReactionName = reaction.DisplayName;
            model.ReactionDescription = reaction.DisplayDescription;
            model.ReactionIcon = reaction.ReactionIcon;
        }

        public void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            CPItemSelected?.Invoke(this);
        }

        public IRControlPanel GetCP()
        {
            return CurrentReaction.ControlPanel;
        }

        public void SetFocusedStyle(bool isFocused, bool isPremium = false)
        {
            // Runs on the control's dispatcher so callers on other threads can change the style.
            this.Dispatcher.Invoke(() =>
            {
                // The premium flag only picks the idle icon colour; a focused item uses the active
                // colours either way.
                var idlePremColor = isPremium ? Application.Current.Resources["IdlePremiumIconColor"] as SolidColorBrush : Application.Current.Resources["IdleIconColor"] as SolidColorBrush;
                var activeColor = Application.Current.Resources["ActiveIconColor"] as SolidColorBrush;
                var activeColor2 = Application.Current.Resources["ActiveIconColorGradient"] as SolidColorBrush;
                var idleTextColor = Application.Current.Resources["CommonTextColor"] as SolidColorBrush;
                var activeTextColor = Application.Current.Resources["HighlightedTextColor"] as SolidColorBrush;


                iconBox.Tint = isFocused ? activeColor.Color : idlePremColor.Color;
                // When the item is not focused, the tint and the gradient get the same colour, so
                // the icon is drawn in one flat colour.
                iconBox.GradientTint = isFocused ? activeColor2.Color : idlePremColor.Color;
                reactionNameLabel.Foreground = isFocused ? activeTextColor : idleTextColor;

            });
        }

        public UserControl GetCPInterface()
        {
            // Returns null when no reaction was set or it has no control panel, so callers must
            // handle an empty result.
            if (CurrentReaction != null && CurrentReaction.ControlPanel != null)
            {
                return CurrentReaction.ControlPanel.GetCPInterface();
            }
            return null;
        }
    }


    /// <summary>
    /// View model for the item's bindings; each setter raises a change only when the new value
    /// differs from the stored one.
    /// </summary>
    public class ThymeCPReactionListItemModel : ObservableObject
    {
        private string _reactionName;
        private string _reactionDescription;
        private ImageSource _reactionIcon;

        public string ReactionName
        {
            get { return _reactionName; }
            set
            {
                if (_reactionName != value)
                {
                    _reactionName = value;
                    OnPropertyChanged(nameof(ReactionName));
                }
            }
        }

        public string ReactionDescription
        {
            get { return _reactionDescription; }
            set
            {
                if (value != _reactionDescription)
                {
                    _reactionDescription = value;
                    OnPropertyChanged(nameof(ReactionDescription));
                }
            }
        }

        public ImageSource ReactionIcon
        {
            get { return _reactionIcon; }
            set
            {
                if (value != _reactionIcon)
                {
                    _reactionIcon = value;
                    OnPropertyChanged(nameof(ReactionIcon));
                }
            }
        }
    }
}
