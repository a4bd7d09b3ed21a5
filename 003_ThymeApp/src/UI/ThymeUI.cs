/*
 * Drives the search window: it holds a fixed pool of list items, fills them with replies, tracks
 * which one has focus, suggests completions for the typed text and turns keystrokes into actions,
 * renames or history moves. Replies come in through UpdateInterface and hint strings through
 * UpdateHints; both post their work to the window's dispatcher. Focus is kept in one place,
 * currentItem, which OnItemFocused updates whenever an item reports focus. SetActive shows or
 * hides the window, and SetUIState switches between the normal list, the compact mode used for
 * focus queries and the inline rename popup. Bindable values go through a ThymeUIModel that is set
 * as the DataContext.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Windows.Media.Animation;

namespace ThymeApp.UI
{
	/// <summary>
	/// Interaction logic for ThymeUI.xaml
	/// </summary>
	public partial class ThymeUI : BlurryControls.Controls.BlurryWindow
	{
		/// <summary>
		/// One completion candidate for the search box, tied to the reaction that offered it;
		/// sorting compares only the text, while priority is used when choosing among matches in
		/// InputTB_TextChanged.
		/// </summary>
		public class Hint : IComparable<Hint>
		{
			public ReactionBase reaction;
			public int priority;
			public string text;

			/// <summary>
			/// Hint used for autocompletion of the search box. Higher priority hints will overwrite lower hints.
			/// </summary>
			public Hint(ReactionBase reaction, string text, int priority = 0)
			{
				this.reaction = reaction;
				this.text = text;
				this.priority = priority;
			}

			public int CompareTo(Hint other)
			{
				// Lets List.Sort order hints alphabetically by text; priority takes no part in
				// this ordering.
				return this.text.CompareTo(other.text);
			}

			public override string ToString()
			{
				return text;
			}
		}

		/// <summary>
		/// Normal shows the reply list, MiniMode is entered while a focus query is scheduled, and
		/// Rename opens the inline rename popup over the focused item.
		/// </summary>
		public enum UIState
		{
			Normal,
			MiniMode,
			Rename
		}

		private Hint _currentHint = null;
		private bool _canGoBackToHistory = false;

		public bool IsActive { get; protected set; }
		public bool IsIgnoringMouse { get; protected set; }
		/// <summary>
		/// True while an Up press should recall an earlier query instead of moving through the
		/// list. OnKeyDown clears it after any key other than Up once the input holds text.
		/// </summary>
		public bool CanGoBackToHistory
		{
			get { return _canGoBackToHistory; }
			protected set
			{
				if (_canGoBackToHistory != value)
				{
					// A request to enable is refused while the input has text and an item other
					// than the first has focus, so Up keeps moving through the list in that case.
					if (value && (this.CurrentItemIndex != 0 && this.CurrentInputString.Length > 0))
					{
						_canGoBackToHistory = false;
						return;
					}
					else if (value)
					{
						_canGoBackToHistory = true;
						// Enabling history also rewinds the query history to its start, so the
						// next Up recalls the most recent query.
						Thyme.Queries.ResetQueriesHistoryPosition();
						return;
					}

					_canGoBackToHistory = value;
				}
			}
		}
		public UIState State { get; protected set; }
		private ThymeUIModel model = new ThymeUIModel();

		public MagnifyUI MagnificationUI { get; protected set; }

		public Action<string> InputStringChanged;
		/// <summary>
		/// Called with the item's reply and the requested action; every user action on an item
		/// (select, navigate, focus) goes out through this delegate.
		/// </summary>
		public Action<RReply, RAction> ReactionActionRequested;		//< Used if a reply's action display is displayed under the reaction. Not to be used for Thyme internal operations.
		public Action<RFocusFunction> FocusFunctionSelected;

		public string CurrentInputString
		{
			get { return this.model.InputText; }
			set { this.model.InputText = value; }
		}
		/// <summary>
		/// Setting a hint also stores the part of its text beyond what is typed, shown as the
		/// completion suffix. With input "note" and hint "notepad" the suffix is "pad". The hint
		/// must be longer than the input, which the filter in InputTB_TextChanged guarantees.
		/// </summary>
		public Hint CurrentHint
		{
			get { return _currentHint; }
			protected set
			{
				_currentHint = value;
				if (_currentHint != null)
				{
					this.model.HintSuffix = _currentHint.text.Substring(this.CurrentInputString.Length);
				}
				else
				{
					this.model.HintSuffix = null;
				}
			}
		}
		protected List<Hint> hints;

		/// <summary>
		/// Reads as the position of the focused item, or 0 when nothing has focus. Writing focuses
		/// that item only if it is in range and active; any other value is ignored.
		/// </summary>
		public int CurrentItemIndex
		{
			get
			{
				if (this.currentItem != null) { return Array.IndexOf(this.items, this.currentItem); }
				return 0;
			}
			set
			{
				if (value >= 0 && this.items.Length > value)
				{
					if (this.items[value].IsActive)
					{
						this.items[value].SetFocused(true);
					}
				}
			}
		}
		public RReply CurrentItemReply
		{
			get { return this.currentItem?.CurrentReply; }
		}

		/// <summary>
		/// When set, text changes still refresh the hint but are not reported through
		/// InputStringChanged.
		/// </summary>
		public bool IgnoreInputChange;

		private double verticalMargins = 25;
		private bool fadeOutOnSelectRequested = false;

		private ReactionListItem[] items;
		private ReactionListItem currentItem;

		private Point lastMousePosition;

		/// <summary>
		/// Compared with the squared distance, so the mouse has to move about 6.3 units (the square
		/// root of 40) before mouse input counts again.
		/// </summary>
		private const double MOUSE_WAKEUP_DISTANCE_SQUARED = 40; // Squared distance the mouse has to move before IsIgnoringMouse goes back to False.
		private const float FADEOUT_ANIMATION_TIME = 200.0f;
		private const float TEXT_EXPANSION_ANIMATION_TIME = 500.0f;
		private const float THROBBER_ANIMATION_TIME = 1000.0f;
		private const long TIMER_INTERVAL = 33; // 33ms means we refresh 30 times per second
		private float remainingAnimationTime;
		private DispatcherTimer fadeTimer;

		/// <summary>
		/// Hash code of the reply that should get focus after the next UpdateInterface; 0 means
		/// none is requested, and the first item is focused instead.
		/// </summary>
		private int requestedItemHash;

		/// <summary>
		/// Win32 message for a left button press in the non-client area, and the hit-test code for
		/// the title bar, used to start a native window drag.
		/// </summary>
		public const int WM_NCLBUTTONDOWN = 0xA1;
		public const int HT_CAPTION = 0x2;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool GetCursorPos(ref System.Drawing.Point lpPoint);
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd,	// handle to destination window 
			int Msg, // message
			int wParam,		// first message parameter
			int lParam);
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool ReleaseCapture();

		/// <summary>
		/// Initialize runs before the paste handler is attached, so inputTB and the item pool
		/// already exist. The fade timer is created disabled and only FadeOut starts it.
		/// </summary>
		public ThymeUI()
		{
			InitializeComponent();

			Initialize();
			Mouse.Capture(this);
			DataObject.AddPastingHandler(this.inputTB, new DataObjectPastingEventHandler(InputTB_Paste));
			IsIgnoringMouse = false;

			fadeTimer = new DispatcherTimer();
			fadeTimer.Interval = TimeSpan.FromMilliseconds(TIMER_INTERVAL);
			fadeTimer.IsEnabled = false;
			fadeTimer.Tick += OnFadeTimerTick;
		}

		public void Initialize()
		{
			this.MagnificationUI = new MagnifyUI();
			GenerateReactionList();
			SetupRenameUI();

			// OnKeyDown is also called straight from InputTB_PreviewKeyDown for arrow and page
			// keys.
			Thyme.Input.KeyDown += OnKeyDown;

			CurrentInputString = "";
			SetWindowHeightFromItemCount(0);
			Thyme.Themes.ThemeChanged += OnThemeChanged;
			ApplyTheme(Thyme.Themes.Current);
			DataContext = this.model;

			this.model.ThymeIcon = Thyme.Resources.Images.GetLocalImage("default");
			this.model.LoadingImage = Thyme.Resources.Images.GetLocalImage("throbber");
			UpdateThymeIconVisibility();

			// Once loaded, the throbber spins about its centre, one full turn per second, for as
			// long as the window lives.
			this.Loaded += (object sender, RoutedEventArgs ea) =>
			{
				DoubleAnimation animation = new DoubleAnimation(0.0, 359.9, new Duration(TimeSpan.FromMilliseconds(THROBBER_ANIMATION_TIME)));
				animation.RepeatBehavior = RepeatBehavior.Forever;
				RotateTransform transform = new RotateTransform();
				this.loadingIcon.RenderTransform = transform;
				this.loadingIcon.RenderTransformOrigin = new Point(0.5, 0.5);
				transform.BeginAnimation(RotateTransform.AngleProperty, animation);
			};
		}

		public void LoadInterface(bool activate)
		{
			// Shown far off-screen first; SetActive then moves the window onto the screen under
			// the cursor.
			Left = -10000; //	Avoid flickering when window loads
			Show();
			SetActive(activate);
		}

		/// <summary>
		/// Makes a fixed pool of 50 list items, all inactive at first. Replies beyond the fiftieth
		/// are never shown, and UpdateInterface reuses these items instead of creating new ones.
		/// </summary>
		private void GenerateReactionList()
		{
			this.items = new ReactionListItem[50];
			for (int i = 0; i < 50; i++)
			{
				ReactionListItem item = new ReactionListItem();
				this.items[i] = item;
				item.ItemFocused += OnItemFocused;
				item.ItemRequestedAction += OnItemRequestedAction;
				this.reactionList.Children.Add(item);
				item.Margin = new Thickness(0);
				item.Width = Double.NaN;
				item.SetActive(false);
			}
		}

		private void SetupRenameUI()
		{
			this.Dispatcher.Invoke(() =>
			{
				// The rename box uses the same font size as the item titles, so the text keeps its
				// size when the popup covers a title.
				this.renameTB.FontSize = this.items[0].titleLabel.FontSize;
				this.renamePopup.IsOpen = false;
			});
		}

		public void FadeOut()
		{
			// Posted at ApplicationIdle priority, so the fade starts only after pending
			// higher-priority dispatcher work; the 20 ms sleep blocks the UI thread.
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
			{
				System.Threading.Thread.Sleep(20);	// Wait a bit so mouse don't get too close to the ThymeUI after the click
				remainingAnimationTime = FADEOUT_ANIMATION_TIME; fadeTimer.IsEnabled = true;
			}));
		}
		/// <summary>
		/// Each tick removes 33 ms from the 200 ms budget. Opacity goes 0.835, 0.67, 0.505, 0.34,
		/// 0.175, 0.01, and on the seventh tick the budget reaches -31, so the window is hidden and
		/// opacity is set back to 1 for the next time it is shown.
		/// </summary>
		private void OnFadeTimerTick(object sender, EventArgs e)
		{
			remainingAnimationTime -= TIMER_INTERVAL;
			if (remainingAnimationTime <= 0.0f)
			{
				SetActive(false); Opacity = 1; fadeTimer.IsEnabled = false;
			}
			else
			{
				Opacity = (remainingAnimationTime / FADEOUT_ANIMATION_TIME);
			}
		}
		public void SetActive(bool active)
		{
			//In any case, we hide magnification to avoid collecting a blurry input box.
			MagnificationUI.CheckAndHideMagnifiedText();

			if (!active)
			{
				// A pending fade-out request is used once: it is cleared here, and the fade ends
				// by calling SetActive(false) again, which then takes the hide branch.
				if (fadeOutOnSelectRequested)
				{
					fadeOutOnSelectRequested = false;
					FadeOut();
				}
				else
				{
					Dispatcher.Invoke(() =>
					{
						Visibility = Visibility.Hidden;
					});
				}
			}
			else
			{
				// Centres the window horizontally on the screen under the cursor and puts its top
				// a third of the way down. For a screen starting at 0 that is 1920 wide, with a
				// 600-wide window, Left becomes 960 - 300 = 660.
				System.Windows.Forms.Screen currentScreen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
				float startX = Utils.PixelsToWPFUnitsX(currentScreen.Bounds.Left);
				float screenWidth = Utils.PixelsToWPFUnitsX(currentScreen.Bounds.Width);

				float startY = Utils.PixelsToWPFUnitsY(currentScreen.Bounds.Top);
				float screenHeight = Utils.PixelsToWPFUnitsY(currentScreen.Bounds.Height);

				this.Left = startX + (screenWidth / 2) - (this.Width / 2);
				this.Top = startY + (screenHeight * 0.33333f);

				//Trick to make the keyboard not react that fast.
				this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(delegate ()
				{
					Visibility = Visibility.Visible;
					Activate();
					Focus();
					inputTB.Focus();
					inputTB.SelectAll();
				}));

				// Each time the window is shown, Up recalls history again, unless the setter's
				// rule refuses it.
				CanGoBackToHistory = true;
			}

			IsActive = active;

			// Remembers the focused reply by its hash, so the next UpdateInterface can focus the
			// same reply again even if it has moved in the list.
			if (this.currentItem != null && this.State == UIState.Normal)
			{
				RequestItemCursorPositionOnNextUpdate(this.CurrentItemReply.GetHashCode());
			}

			if (!active && this.State == UIState.Rename)
			{
				ExitRenameMode(this.currentItem.CurrentReply);
			}
		}

		public void UpdateInterface(List<RReply> replies)
		{
			// The list is filled on the dispatcher thread. Entering or leaving mini mode depends
			// on the scheduled query, and only Normal and MiniMode switch here, so a rename in
			// progress is not interrupted.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
			{
				if (this.State == UIState.Normal && Thyme.Queries.ScheduledQuery.IsAFocusQuery)
				{
					this.model.MiniModeTitle = Thyme.Queries.ScheduledQuery.ReplyToFocus.title?.Trim();
					this.model.MiniModeDescription = Thyme.Queries.ScheduledQuery.ReplyToFocus.subText?.Trim();
					this.SetUIState(UIState.MiniMode);
				}
				else if (this.State == UIState.MiniMode && !Thyme.Queries.ScheduledQuery.IsAFocusQuery)
				{
					this.SetUIState(UIState.Normal);
				}

				string replyString = "";

				// Replies fill items from index 0 in order and every later item is turned off, so
				// the active items always form an unbroken run at the start of the pool.
				// NavigateOnReactionList and PageDown depend on this.
				for (int i = 0; i < items.Length; i++)
				{
					if (replies != null && replies.Count > i)
					{
						RReply reply = replies[i];

						items[i].SetReply(reply);
						items[i].SetActive(true);
						items[i].SetMiniMode(this.State == UIState.MiniMode);
						replyString = replyString + reply.title + "\n";
					}
					else
					{
						items[i].SetActive(false);
					}
				}

				if (replies != null && replies.Count > 0)
				{
					// If the requested hash matches no reply, no item gets focus this time. The
					// request is cleared either way.
					if (this.requestedItemHash != 0)
					{
						for (int i = 0; i < items.Length; i++)
						{
							if (items[i].CurrentReply?.GetHashCode() == this.requestedItemHash)
							{
								items[i].SetFocused(true);
								break;
							}
						}
					}
					else
					{
						items[0].SetFocused(true);
					}

					this.requestedItemHash = 0;
				}
				else
				{
					// An empty result leaves nothing focused and returns to the normal state.
					currentItem = null;
					SetUIState(UIState.Normal);
				}

				if (Thyme.Queries.ScheduledQuery.IsAFocusQuery && Thyme.Queries.ScheduledQuery.ReplyToFocus.icon != null)
				{
					this.model.ThymeIcon = Thyme.Queries.ScheduledQuery.ReplyToFocus.icon;
				}
				else
				{
					this.model.ThymeIcon = Thyme.Resources.Images.GetLocalImage("default");
				}
			}));

			// The height is set in a separate posted operation at the same priority, so it runs
			// after the list has been filled.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
			{
				SetWindowHeightFromItemCount((replies == null) ? 0 : replies.Count);
			}));

			// Runs right away on the calling thread, not through the dispatcher.
			UpdateLoadingImageVisibility();
		}

		/// <summary>
		/// Rebuilds the full list of hints from active reactions; hints from special reactions get
		/// priority 1, all others 0. The new list replaces the old one only once the window is
		/// loaded, and it is sorted by text first.
		/// </summary>
		public void UpdateHints()
		{
			this.Dispatcher.BeginInvoke((Action)(() =>
			{
				if (Thyme.Reactions != null)
				{
					List<Hint> _hints = new List<Hint>();
					foreach (ReactionBase reaction in Thyme.Reactions)
					{
						if (reaction.IsActive)
						{
							List<string> tmpHints = reaction.GetHints();

							foreach (var hint in tmpHints)
							{
								bool isSpecial = ReactionBase.IsSpecialReaction(reaction);
								_hints.Add(new Hint(reaction, hint, isSpecial ? 1 : 0));
							}
						}
					}

					if (this.IsLoaded)
					{
						_hints.Sort();
						hints = _hints;
					}
				}
			}));
		}
		public void SelectAllInInputBox()
		{
			inputTB.SelectAll();
		}
		/// <summary>
		/// Posted at DataBind priority so it runs after pending text updates. With autocompleteHint
		/// the whole hint text replaces the input before the caret is moved to the end.
		/// </summary>
		public void MoveCaretToEnd(bool autocompleteHint = true, bool putSpaceAtEnd = true)
		{
			this.Dispatcher.BeginInvoke((Action)(() =>
			{
				if (inputTB.Text.Length > 0)
				{
					if (autocompleteHint && this.CurrentHint != null)
					{
						string hintText = this.CurrentHint.text;
						this.CurrentHint = null;
						this.CurrentInputString = hintText;
					}

					// A trailing space is added unless the text already ends with one, so the user
					// can type the next word at once.
					if (putSpaceAtEnd && inputTB.Text.ElementAt(inputTB.Text.Length - 1) != ' ')
					{
						inputTB.Text += " ";
					}

					inputTB.SelectionStart = inputTB.Text.Length;
					inputTB.SelectionLength = 0;

					Rect characterRect = inputTB.GetRectFromCharacterIndex(inputTB.CaretIndex);
					inputTB.ScrollToHorizontalOffset(Math.Max(inputTB.HorizontalOffset + characterRect.Left - (inputTB.ActualWidth - MOUSE_WAKEUP_DISTANCE_SQUARED), 0));
				}
			}), System.Windows.Threading.DispatcherPriority.DataBind);
		}
		public void RequestItemCursorPositionOnNextUpdate(int hash) { this.requestedItemHash = hash; }

		public void RequestFadeOutOnNextSelect() { this.fadeOutOnSelectRequested = true; }

		public void UpdateThymeIconVisibility()
		{
			this.model.ShowThymeIcon = Thyme.Prefs.ShowThymeIconOnSearchBox || Thyme.Queries.ScheduledQuery.IsAFocusQuery;
		}
		/// <summary>
		/// The throbber shows while any reaction is built but not fully loaded, or still has async
		/// reply tasks running.
		/// </summary>
		public void UpdateLoadingImageVisibility()
		{
			bool loading = Thyme.Reactions != null && Thyme.Reactions.Any((reaction) =>
			{
				bool isConstructedAndNotFullyLoaded = reaction.IsConstructed && !reaction.IsFullyLoaded;
				bool isAsyncReplyBeingFetched = reaction.CurrentAsyncReplyTasks.Count > 0;
				return isConstructedAndNotFullyLoaded || isAsyncReplyBeingFetched;
			});

			this.model.ShowLoadingImage = loading;
		}
		/// <summary>
		/// With no items the window is only as tall as the input area. Otherwise the list height is
		/// capped at two thirds of the screen minus 150. For example, an input area of 60, margins
		/// of 25 and 3 items of 40 give 205; on a screen 1080 units tall the cap is 570, so the
		/// result is 205 + 1 = 206.
		/// </summary>
		public void SetWindowHeightFromItemCount(int activeItemsCount)
		{
			if (activeItemsCount == 0)
			{
				this.model.WindowHeight = this.TopUI.Height;
				return;
			}

			ReactionListItem template = this.items[0];
			double contentHeight = this.TopUI.Height + verticalMargins + (activeItemsCount * template.GetUIHeight());
			float screenHeightThird = Utils.PixelsToWPFUnitsY(System.Windows.Forms.Screen.GetBounds(new System.Drawing.Point((int)this.Left, (int)this.Top)).Height) * 0.6666666f - 150.0f;
			screenHeightThird = Math.Max(0.0f, screenHeightThird);
			double finalHeight = Math.Min(contentHeight, screenHeightThird) + 1.0; //	Hack to remove last pixel line
			this.model.WindowHeight = finalHeight + 1.0;
			this.model.WindowHeight = finalHeight;
		}

		public void SetUIState(UIState newState)
		{
			this.State = newState;
			// Entering Rename does its UI work only when the window is active and an item has
			// focus; otherwise only State changes.
			if (this.State == UIState.Rename && this.IsActive && this.currentItem != null)
			{
				this.Dispatcher.Invoke(() =>
				{
					this.renamePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
					// The popup is placed in screen coordinates a few units up and left of the
					// title label, so the rename box sits over the title it edits.
					var r = this.currentItem.titleLabel.PointToScreen(new Point(-3, -2));
					this.renamePopup.HorizontalOffset = r.X;
					this.renamePopup.VerticalOffset = r.Y;

					this.model.RenameText = this.currentItem.CurrentReply.title;
					// For a name that is a valid filename, only the part before the extension is
					// selected: "report.pdf" selects the first 6 characters.
					if (Utils.IsValidFilename(this.model.RenameText))
					{
						this.renameTB.Select(0, Path.GetFileNameWithoutExtension(this.model.RenameText).Length);
					}
					else
					{
						this.renameTB.SelectAll();
					}
					this.renameTB.MaxWidth = this.currentItem.titleLabel.ActualWidth;
					// While renaming, every item ignores the mouse, the title is hidden behind the
					// popup and the main input box is turned off.
					this.SetItemsResponsiveToMouse(false);
					this.currentItem.titleLabel.Visibility = Visibility.Hidden;

					this.currentItem.ForceSubtext("Renaming...", false);

					this.inputTB.IsEnabled = false;
					this.renamePopup.IsOpen = true;
					this.renameTB.Focus();
				});
			}
			else if (this.State == UIState.Normal || this.State == UIState.MiniMode)
			{
				this.Dispatcher.Invoke(() =>
				{
					if (this.currentItem != null)
					{
						this.currentItem.titleLabel.Visibility = Visibility.Visible;
						this.SetItemsResponsiveToMouse(true);
					}

					this.inputTB.IsEnabled = true;
					this.renamePopup.IsOpen = false;
					this.UpdateThymeIconVisibility();
				});
			}

			this.model.IsInMiniMode = this.State == UIState.MiniMode;
		}
		private void SetItemsResponsiveToMouse(bool isResponsive, ReactionListItem exceptThisOne = null)
		{
			foreach (ReactionListItem item in this.items)
			{
				if (item != exceptThisOne)
				{
					item.IsHitTestVisible = isResponsive;
				}
				else { item.IsHitTestVisible = !isResponsive; }
			}
		}
		/// <summary>
		/// Counts the unbroken run of active items from the start of the pool and moves focus
		/// within that range; focus is only set when the target index differs from the current one.
		/// </summary>
		private void NavigateOnReactionList(int mov)
		{
			int activeItems = 0;
			foreach (var item in items)
			{
				if (!item.IsActive) { break; }
				activeItems++;
			}

			if (activeItems > 0)
			{
				int indexOfCurrent = Array.IndexOf(items, currentItem);
				int finalIndex = Utils.PerformNavigation(indexOfCurrent, activeItems, mov, true);
				if (finalIndex != indexOfCurrent)
				{
					items[finalIndex].SetFocused(true);
				}
			}
		}
		private void RequestEnterInRenameMode()
		{
			// Rename is only entered from the normal state, with a focused item whose reply
			// supports the Rename action.
			if (this.State == UIState.Normal && this.currentItem != null && this.currentItem.CurrentReply.IsValidAction(RAction.Rename))
			{
				SetUIState(UIState.Rename);
			}
		}
		private void HandleInvalidRename(string error)
		{
			this.currentItem.ForceSubtext(error, false);
		}
		/// <summary>
		/// The reply's owner checks the new name. With no error, the returned reply replaces the
		/// item's reply and the UI returns to Normal; otherwise the error is shown as the item's
		/// subtext and rename mode stays open.
		/// </summary>
		private void HandleRenameConfirm()
		{
			RReply currentReply = this.currentItem.CurrentReply;
			if (currentReply.IsValidAction(RAction.Rename))
			{
				var confirmation = currentReply.Owner.ConfirmRename(currentReply, this.model.RenameText);
				if (confirmation.error == null)
				{
					ExitRenameMode(confirmation.reply);
				}
				else
				{
					HandleInvalidRename(confirmation.error);
				}
			}

		}
		private void ExitRenameMode(RReply newReaction)
		{
			this.currentItem.SetReply(newReaction);
			this.SetUIState(UIState.Normal);
		}

		public void ShowMagnifiedText(string text)
		{
			this.MagnificationUI.ShowMagnifiedText(text);
		}

		private void ItemRequestedAction(ReactionListItem item, RAction action)
		{
			this.ReactionActionRequested?.Invoke(item.CurrentReply, action);
		}

		/// <summary>
		/// Takes focus away from every other item, so only one item is focused at a time, and
		/// scrolls the new one into view.
		/// </summary>
		private void OnItemFocused(ReactionListItem item)
		{
			if (this.currentItem != item)
			{
				foreach (ReactionListItem otherItem in this.items)
				{
					if (otherItem != item)
					{
						otherItem.SetFocused(false);
					}
				}

				this.currentItem = item;

				this.Dispatcher.Invoke(() => { currentItem.BringIntoView(); });
			}
		}

		private void OnItemRequestedAction(ReactionListItem item, RAction action)
		{
			ItemRequestedAction(item, action);
		}

		/// <summary>
		/// Emptying the input rewinds history and turns history recall back on.
		/// </summary>
		private void InputTB_TextChanged(object sender, EventArgs e)
		{
			if (this.CurrentInputString.Length <= 0)
			{
				Thyme.Queries.ResetQueriesHistoryPosition();
				this.CanGoBackToHistory = true;
			}

			// Picks, from hints longer than the input that start with it (ignoring case), the one
			// with the highest priority, then the shortest. For input "no", "notepad" (priority 0)
			// loses to "notes" (priority 1); with equal priority, "notes" wins over "notepad"
			// because it is shorter. Whitespace-only input gives no hint.
			Hint nextHint = string.IsNullOrWhiteSpace(inputTB.Text) ? null : hints.Where(s => s.text.Length > inputTB.Text.Length && s.text.StartsWith(inputTB.Text, StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(s => s.priority).ThenBy(s => s.text.Length).FirstOrDefault();
			if (nextHint != null)
			{
				this.CurrentHint = nextHint;
			}
			else
			{
				this.CurrentHint = null;
			}
			if (!IgnoreInputChange)
				InputStringChanged?.Invoke(inputTB.Text);
		}

		/// <summary>
		/// Replaces line breaks in pasted Unicode text with spaces, keeping the query on one line,
		/// then puts the caret after the inserted text with nothing selected.
		/// </summary>
		private void InputTB_Paste(object sender, DataObjectPastingEventArgs e)
		{
			if (e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
			{
				string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
				e.CancelCommand();
				inputTB.SelectedText = text.Replace(Environment.NewLine, " ");
				inputTB.CaretIndex += inputTB.SelectedText.Length;
				inputTB.SelectionLength = 0;
			}
		}

		// For text expansion
		private void InputTB_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			bool ignoreMouse = false, handled = false;
			// In rename mode every key is passed on to the rename box and kept away from the
			// search box.
			if (State == UIState.Rename)
			{
				renameTB.RaiseEvent(e);
				handled = true;
				ignoreMouse = true;
			}
			else if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.PageUp || e.Key == Key.PageDown)
			{
				handled = true;
				ignoreMouse = true;
			}
			else if (e.Key != Key.None)
			{
				// The candidate is the current input plus the key's enum name, such as "A" or
				// "D1"; the first expansion whose key matches replaces the whole search and
				// flashes the input text colour from the highlight colour to the normal one.
				string nextString = this.CurrentInputString + e.Key;
				ThymeTextExpansion exp = Thyme.Prefs.TextExpansions.Where((x) => x.KeyMatches(nextString)).FirstOrDefault();
				if (exp != null)
				{
					handled = true;
					Thyme.Instance.SetSearch(new ThymeQuery(exp.Expansion), false);
					ColorAnimation animation = new ColorAnimation();
					animation.From = Thyme.Themes.Current.UI.inputBoxHighlightColor.Brush().Color;
					animation.To = Thyme.Themes.Current.UI.inputBoxForeColor.Brush().Color;
					animation.EasingFunction = new CircleEase() { EasingMode = EasingMode.EaseIn };
					animation.Duration = new Duration(TimeSpan.FromMilliseconds(TEXT_EXPANSION_ANIMATION_TIME));
					inputTB.Foreground.BeginAnimation(SolidColorBrush.ColorProperty, animation);
				}
			}

			// Arrow, page and rename keys are passed to OnKeyDown from here, since the search box
			// would otherwise handle them itself.
			if (ignoreMouse)
			{
				OnKeyDown(new ThymeKeyArgs(e));
			}

			e.Handled = handled;
		}

		/// <summary>
		/// Ignored while the window is hidden. Any key pressed here makes the UI ignore the mouse
		/// until it moves far enough, so a pointer resting over the list does not steal focus from
		/// keyboard navigation.
		/// </summary>
		public void OnKeyDown(ThymeKeyArgs keyArgs)
		{
			if (IsActive)
			{
				bool navigateHistory = false;
				IsIgnoringMouse = true;

				switch (keyArgs.Key)
				{
					case Key.Return:
						if (this.currentItem != null)
						{
							// Waits until the dispatcher has handled everything queued at a higher
							// priority than SystemIdle, so reply updates already posted are
							// applied before the focused item is used.
							this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, (Action)(() =>
							{
							})).Wait();

							if (this.State == UIState.Rename)
							{
								this.HandleRenameConfirm();
							}
							else
							{
								ItemRequestedAction(currentItem, RAction.Select);
							}
							keyArgs.Handled = true;
						}
						break;

					case Key.Right:
						if (this.State == UIState.Normal)
						{
							// Alt+Right moves into the focused reply if it supports that.
							// Otherwise, when the caret or selection reaches the end of the text,
							// the hint is accepted.
							if (this.currentItem != null
								&& this.currentItem.CurrentReply.IsValidAction(RAction.NavigateRight)
								&& Thyme.Input.IsKeyDown(Key.LeftAlt))
							{
								ItemRequestedAction(currentItem, RAction.NavigateRight);
								keyArgs.Handled = true;
								UpdateLayout();
								InvalidateVisual();
							}
							else if (inputTB.SelectionStart + inputTB.SelectedText.Length == inputTB.Text.Length)
							{
								MoveCaretToEnd();
								keyArgs.Handled = true;
							}
						}
						break;

					case Key.Left:
						if ((this.State == UIState.Normal || this.State == UIState.MiniMode)
							&& this.currentItem != null
							&& this.currentItem.CurrentReply.IsValidAction(RAction.NavigateLeft)
							&& Thyme.Input.IsKeyDown(Key.LeftAlt))
						{
							ItemRequestedAction(currentItem, RAction.NavigateLeft);
							keyArgs.Handled = true;
						}
						break;

					// Escape cancels a rename by restoring the current reply, leaves mini mode by
					// going back in navigation history, and otherwise hides the window.
					case Key.Escape:
						if (this.State == UIState.Rename)
						{
							this.ExitRenameMode(currentItem.CurrentReply);
						}
						else if (this.State == UIState.MiniMode)
						{
							Thyme.Queries.BackNavigationHistory();
						}
						else { SetActive(false); }
						break;

					case Key.Tab:
						// Tab accepts the hint unless Tab is also the focus key and the focused
						// reply can be focused; in that case the focus check below handles it.
						if (this.State == UIState.Normal
							&&
							(Thyme.Prefs.ReactionFocusKey != Key.Tab
							|| currentItem == null
							|| !currentItem.CurrentReply.IsValidAction(RAction.Focus)))
						{
							MoveCaretToEnd();
						}
						break;

					case Key.F2:
						RequestEnterInRenameMode();
						break;

					case Key.Up:
					case Key.Down:
						int mov = 0;
						if (keyArgs.Key == Key.Up)
						{
							navigateHistory = true;
							mov = -1;
						}
						else if (keyArgs.Key == Key.Down)
						{
							mov = 1;
						}

						// Up recalls history while that is allowed; otherwise Up and Down move
						// through the list.
						if (mov == -1 && CanGoBackToHistory)
						{
							Thyme.Queries.BackQueriesHistory();
						}
						else if (this.State == UIState.Normal || this.State == UIState.MiniMode)
						{
							NavigateOnReactionList(mov);
						}
						break;

					case Key.PageUp:	//	Go to Top
						if (this.State == UIState.Normal && this.items.Length > 0 && items[0].IsActive)
						{
							items[0].SetFocused(true);
						}
						break;

					case Key.PageDown:	//	Go to bottom
						if (this.State == UIState.Normal && this.items.Length > 0 && items[0].IsActive)
						{
							// Starts at 1 because item 0 is active, steps past the active run,
							// then steps back one to the last active item.
							int lastActive = 0;
							while (lastActive < items.Length && items[lastActive].IsActive) { lastActive++; }
							lastActive--;
							items[lastActive].SetFocused(true);
						}
						break;
				}

				// Checked after the switch, so a key that also has a case above (such as Tab) can
				// do both.
				if (keyArgs.Key == Thyme.Prefs.ReactionFocusKey)
				{
					if (this.State == UIState.Normal || this.State == UIState.MiniMode)
					{
						if (this.currentItem != null)
						{
							ItemRequestedAction(currentItem, RAction.Focus);
						}
					}
				}

				// History recall stays possible only after an Up press or when the input is empty;
				// any other key with text present turns it off.
				navigateHistory |= CurrentInputString.Length <= 0;
				CanGoBackToHistory &= navigateHistory;
			}
		}

		private void ThymeUI_Deactivate(object sender, EventArgs e)
		{
			// Losing activation hides the window, except while magnified text is shown.
			if (!MagnificationUI.IsMagnificationActive) { SetActive(false); }
		}

		private void ThymeUI_Closing(object sender, EventArgs e)
		{
			Thyme.Instance.QuitThyme();
		}

		public void OnThemeChanged(Theme newTheme)
		{
			ApplyTheme(newTheme);
		}
		/// <summary>
		/// Theme colours go to the bound model, while the throbber tint is set directly on the
		/// control through the window's dispatcher.
		/// </summary>
		private void ApplyTheme(Theme theme)
		{
			this.model.BackColor = theme.UI.backColor.Brush();
			this.model.InputBoxBackColor = theme.UI.inputBoxBackColor.Brush();
			this.model.InputBoxForeColor = theme.UI.inputBoxForeColor.Brush();
			this.model.InputBoxSelectionColor = theme.UI.inputBoxSelectionColor.Brush();
			this.model.ReactionsBoxBackColor = theme.UI.reactionsBoxBackColor.Brush();
			this.model.ScrollbarBackColor = theme.UI.scrollbarBackColor.Brush();
			this.model.ScrollbarForeColor = theme.UI.scrollbarForeColor.Brush();
			this.model.BlurStrength = theme.UI.BlurStrength;
			this.model.RenameBoxForeColor = theme.ListItem.titleColorSelected.Brush();
			this.Dispatcher.Invoke(() =>
			{
				loadingIcon.Tint = theme.UI.inputBoxForeColor.Brush().Color;
				loadingIcon.GradientTint = loadingIcon.Tint;
			});
		}

		/// <summary>
		/// The window starts fading out before the drag begins, so it gets out of the way of the
		/// drop target.
		/// </summary>
		public void DoDragDrop(DataObject data, DragDropEffects effect)
		{
			this.FadeOut();
			DragDrop.DoDragDrop(this, data, effect);
		}

		// Called whenever user presses a mouse button on this window. We use it to move the window with the mouse.
		private void OnUIMouseDown(object sender, MouseButtonEventArgs e)
		{
			//If left mouse button is pressed, trigger native window move actions
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// Releasing mouse capture and sending a title-bar press makes Windows start its
				// own window move for the rest of the drag.
				ReleaseCapture();
				SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
			}
		}

		/// <summary>
		/// While the mouse is ignored, the stored position stays fixed, so small moves add up until
		/// the pointer is more than about 6.3 units from where it stopped; only then does mouse
		/// input count again.
		/// </summary>
		private void ThymeUI_MouseMove(object sender, MouseEventArgs e)
		{
			Point newMousePosition = e.GetPosition(this);
			if (this.IsIgnoringMouse)
			{
				if ((newMousePosition - lastMousePosition).LengthSquared > MOUSE_WAKEUP_DISTANCE_SQUARED)
				{
					this.IsIgnoringMouse = false;
					lastMousePosition = newMousePosition;
				}
			}
			else
			{
				lastMousePosition = newMousePosition;
			}
		}
	}
}
