/*
 * Sends WPF keyboard events from every Window to subscribers and registers the app's global
 * hotkeys through WinHotkey objects. State decides where key-downs go: forwarded to KeyDown/KeyUp
 * when Active, used to build one KeysCombination when RecordingHotkey, or dropped when Disabled.
 * HookHotkeys rebuilds the registrations from preferences and passes each WinHotkey the window
 * last given to SetOwnerWindow. When a hotkey fires, the combination is rebuilt with whichever
 * left or right modifier is actually held before HotkeyFired is raised.
 */
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System;
using System.Threading;

namespace ThymeApp
{
	public class InputManager
	{
		public Action<ThymeKeyArgs> KeyDown;
		public Action<ThymeKeyArgs> KeyUp;
		public Action<KeysCombination> HotkeyFired;
		public Action<KeysCombination> CombinationRecorded;
		public enum InputState
		{
			Active,
			RecordingHotkey,
			Disabled
		}
		public InputState State { get; protected set; }
		List<WinHotkey> WinHotkeys;
		Window ownerWindow;

		public InputManager()
		{
			WinHotkeys = new List<WinHotkey>();


			// Class handlers registered with handledEventsToo set to true run for every Window,
			// even after another handler has marked the event handled.
			EventManager.RegisterClassHandler (typeof(Window), Keyboard.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
			EventManager.RegisterClassHandler (typeof(Window), Keyboard.KeyUpEvent, new KeyEventHandler(OnKeyUp), true);
			EventManager.RegisterClassHandler (typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDownPreview), true);

			State = InputState.Active;
		}

		public void SetOwnerWindow (Window window)
		{
			ownerWindow = window;
		}

		public void SetActive (bool isActive)
		{
			State = isActive ? InputState.Active : InputState.Disabled;
		}

		/// <summary>
		/// Unhooks first, so calling this again after preferences change does not leave stale
		/// registrations in WinHotkeys. List order matters: the main activation and magnify
		/// combinations are tried before user hotkeys, so they are registered first.
		/// </summary>
		public void HookHotkeys ()
		{
			UnhookHotkeys();

			List<ThymeHotkey> hotkeys = new List<ThymeHotkey>();
			hotkeys.Add(new ThymeHotkey(Thyme.Prefs.MainActivationCombination, new ThymeAutoAction("", AutoActionType.TextBased)));
			hotkeys.Add(new ThymeHotkey(Thyme.Prefs.MagnifyCombination, new ThymeAutoAction("", AutoActionType.Magnify)));
			hotkeys.AddRange(Thyme.Prefs.UserHotkeys);

			bool allCombinationsHooked = true;
			foreach (ThymeHotkey hotkey in hotkeys)
			{
				WinHotkey winHotkey = TryHookHotkey(hotkey.combination);
				if (winHotkey != null)
				{
					hotkey.isHooked = true;
					WinHotkeys.Add(winHotkey);
				}
				else
				{
					// It may be a combination already hooked but used by another action
					bool isDuplicatedCombination = false;

					// A failed registration still counts as hooked if an equivalent combination,
					// ignoring left and right, is already registered and no earlier hotkey in the
					// list has an exactly equal combination.
					if (IsCombinationHooked(hotkey.combination))
					{
						isDuplicatedCombination = true;
						foreach (ThymeHotkey hook in hotkeys)
						{
							if (hook == hotkey) break;

							if (hook.combination == hotkey.combination)
							{
								isDuplicatedCombination = false;
								break;
							}
						}
					}

					if (isDuplicatedCombination)
					{
						hotkey.isHooked = true;
					}
					else
					{
						hotkey.isHooked = false;
						allCombinationsHooked = false;
					}
				}
			}

			// Only one dialog is shown per call, in priority order: main activation, then magnify,
			// then custom. Each case opens the control panel.
			if (!allCombinationsHooked)
			{
				if (!IsCombinationHooked(Thyme.Prefs.MainActivationCombination)) {
					UI.MessageDialog.Show("Failed to register main activation Hotkey!\nIt could be currently used by another software.\n", "Thyme",
						UI.MessageDialogButtons.OK, UI.MessageDialogImage.Error);
					Thyme.Instance.OpenControlPanel();
				}
				else if(!IsCombinationHooked(Thyme.Prefs.MagnifyCombination))
				{
					UI.MessageDialog.Show("Failed to register magnify Hotkey!\nIt could be currently used by another software.\n", "Thyme",
						UI.MessageDialogButtons.OK, UI.MessageDialogImage.Error);
					Thyme.Instance.OpenControlPanel();
				}
				else
				{
					UI.MessageDialog.Show("Failed to register some custom Hotkey!\nIt could be currently used by another software.\n", "Thyme",
						UI.MessageDialogButtons.OK, UI.MessageDialogImage.Error);
					Thyme.Instance.OpenControlPanel();
				}
			}
		}

		public void UnhookHotkeys ()
		{
			// Afterwards WinHotkeys is empty, so IsCombinationHooked returns false for every
			// combination until HookHotkeys runs again.
			foreach (WinHotkey winHotkey in WinHotkeys)
			{
				winHotkey.HotkeyFired -= OnHotkeyFired;
				winHotkey.UnregisterHotkey();
			}
			WinHotkeys.Clear();
		}

		/// <summary>
		/// Matches ignoring side, so a registered LeftCtrl+A reports RightCtrl+A as hooked.
		/// </summary>
		public bool IsCombinationHooked (KeysCombination combination)
		{
			foreach (WinHotkey winHotkey in WinHotkeys)
			{
				if (winHotkey.Combination.IsEqualIgnoreLeftRight(combination)) return true;
			}

			return false;
		}

		public void StartRecordingCombination ()
		{
			State = InputState.RecordingHotkey;
		}
		public void StopRecordingCombination (KeysCombination combination)
		{
			State = InputState.Active;
			CombinationRecorded?.Invoke(combination);
		}

		/// <summary>
		/// Only ApplicationException is logged and turned into null. Any other exception thrown by
		/// WinHotkey passes up to HookHotkeys.
		/// </summary>
		private WinHotkey TryHookHotkey(KeysCombination combination)
		{
			try
			{
				WinHotkey winHotkey = new WinHotkey(combination, ownerWindow);
				winHotkey.HotkeyFired += OnHotkeyFired;

				return winHotkey;
			}
			catch (ApplicationException e)
			{
				Log.Exception(e);
				return null;
			}
		}

		/// <summary>
		/// The preview handler marks Alt as handled, but this handler still receives the bubbling
		/// event because it was registered with handledEventsToo.
		/// </summary>
		private void OnKeyDown (object sender, RoutedEventArgs e)
		{
			var args = e as KeyEventArgs;

			Key key = GetActualKey(args);

			// Alt presses are already forwarded from the preview stage.
			if (sender != this && (key == Key.LeftAlt || key == Key.RightAlt)) return;

			if (State == InputState.Active)
			{
				KeyDown?.Invoke(new ThymeKeyArgs(args));
			}
			else if (State == InputState.RecordingHotkey)
			{
				RecordCombinationKey(key);
			}
		}

		private void OnKeyDownPreview (object sender, RoutedEventArgs e)
		{
			var args = e as KeyEventArgs;

			// Only Alt is intercepted here. Any other key reaches OnKeyDown through the normal
			// KeyDown event.
			if (State != InputState.Disabled)
			{
				Key key = GetActualKey(args);

				if (key == Key.LeftAlt || key == Key.RightAlt)
				{
					// When a window is active, ALT key will count towards menu interaction
					// We don't want that
					args.Handled = true;

					OnKeyDown(this, args);
				}
			}
		}

		private void OnKeyUp (object sender, RoutedEventArgs e)
		{
			var args = e as KeyEventArgs;

			Key key = GetActualKey(args);

			if (State == InputState.Active)
			{
				KeyUp?.Invoke(new ThymeKeyArgs(args));
			}
			else if (State == InputState.RecordingHotkey)
			{
				// Any key-up ends recording with a null combination. For example, pressing and
				// releasing Ctrl alone gives null, because RecordCombinationKey ignores modifier
				// key-downs.
				StopRecordingCombination(null);
			}
		}
		private void OnHotkeyFired(KeysCombination combination)
		{
			HotkeyFired?.Invoke(GetCombinationThatIsActuallyDown(combination));
		}

		/// <summary>
		/// For each modifier family in the registered combination, the left key is used if it is
		/// down, otherwise the right key. For example, a registered LeftCtrl+K triggered with
		/// RightCtrl held comes back as RightCtrl+K. The output order is always Shift, Ctrl, Alt,
		/// Win.
		/// </summary>
		private KeysCombination GetCombinationThatIsActuallyDown (KeysCombination combination)
		{
			List <Key> combinationKeys = combination.modifierKeys;
			List<Key> correctedCombinationKeys = null;

			if (combinationKeys != null)
			{
				correctedCombinationKeys = new List<Key>();

				if (combinationKeys.Contains(Key.LeftShift) || combinationKeys.Contains(Key.RightShift))
				{
					correctedCombinationKeys.Add(IsKeyDown(Key.LeftShift) ? Key.LeftShift : Key.RightShift);
				}

				if (combinationKeys.Contains(Key.LeftCtrl) || combinationKeys.Contains(Key.RightCtrl))
				{
					correctedCombinationKeys.Add(IsKeyDown(Key.LeftCtrl) ? Key.LeftCtrl : Key.RightCtrl);
				}

				if (combinationKeys.Contains(Key.LeftAlt) || combinationKeys.Contains(Key.RightAlt))
				{
					correctedCombinationKeys.Add(IsKeyDown(Key.LeftAlt) ? Key.LeftAlt : Key.RightAlt);
				}
				
				if (combinationKeys.Contains(Key.LWin) || combinationKeys.Contains(Key.RWin))
				{
					correctedCombinationKeys.Add(IsKeyDown(Key.LWin) ? Key.LWin : Key.RWin);
				}
			}

			// If modifierKeys was null the list passed is null, and the constructor turns it into
			// an empty list.
			return new KeysCombination(correctedCombinationKeys, combination.key);
		}

		public bool IsKeyDown (Key key)
		{
			return Keyboard.IsKeyDown(key);
		}

		private void RecordCombinationKey (Key key)
		{
			// Recording finishes on the first key-down that is not a modifier. Both sides of each
			// modifier are sampled, so holding LeftCtrl and RightCtrl records both.
			if (!IsModifierKey(key) && key != Key.System)
			{
				KeysCombination combination = new KeysCombination();

				if (IsKeyDown(Key.LeftShift)) combination.modifierKeys.Add(Key.LeftShift);
				if (IsKeyDown(Key.RightShift)) combination.modifierKeys.Add(Key.RightShift);
				if (IsKeyDown(Key.LeftCtrl)) combination.modifierKeys.Add(Key.LeftCtrl);
				if (IsKeyDown(Key.RightCtrl)) combination.modifierKeys.Add(Key.RightCtrl);
				if (IsKeyDown(Key.LeftAlt)) combination.modifierKeys.Add(Key.LeftAlt);
				if (IsKeyDown(Key.RightAlt)) combination.modifierKeys.Add(Key.RightAlt);
				if (IsKeyDown(Key.LWin)) combination.modifierKeys.Add(Key.LWin);
				if (IsKeyDown(Key.RWin)) combination.modifierKeys.Add(Key.RWin);

				combination.key = key;

				StopRecordingCombination(combination);
			}
		}

		public bool IsModifierKey(Key key)
		{
			return key == Key.LeftAlt || key == Key.RightAlt ||
				key == Key.LeftCtrl || key == Key.RightCtrl ||
				key == Key.LeftShift || key == Key.RightShift ||
				key == Key.LWin || key == Key.RWin;
		}

		/// <summary>
		/// When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
		/// </summary>
		public static Key GetActualKey (KeyEventArgs keyArgs)
		{
			if (keyArgs.Key == Key.System) return keyArgs.SystemKey;

			return keyArgs.Key;
		}

		/// <summary>
		/// Polls every 40 ms until no key in the combination is down or the time limit is reached.
		/// A sleep always happens first, so with a limit of 100 ms it can sleep three times (40,
		/// 80, 120) and return after about 120 ms. A limit of 0 still waits 40 ms.
		/// </summary>
		public void WaitForHotkeyLifted (KeysCombination combination, int maxTimeMilliseconds)
		{
			bool isDown;
			int elapsedTime = 0;
			int waitTime = 40;
			do
			{
				isDown = false;
				if (combination.modifierKeys != null)
				{
					foreach (Key key in combination.modifierKeys)
					{
						isDown |= IsKeyDown(key);
					}
				}

				Thread.Sleep(waitTime);
				elapsedTime += waitTime;

				// The main key is checked after the sleep, while the modifiers are checked before
				// it.
				isDown |= IsKeyDown(combination.key);

			} while (isDown && elapsedTime < maxTimeMilliseconds);
		}
	}

	/// <summary>
	/// Wraps KeyEventArgs for subscribers. Setting Handled writes through to the original event, so
	/// it affects WPF routing. Key gives the real key when Alt is held.
	/// </summary>
	public class ThymeKeyArgs
	{
		private KeyEventArgs args;
		public Key Key { get {
					return InputManager.GetActualKey(args);
				}
			}

		public bool Handled
		{
			get
			{
				return args.Handled;
			}

			set
			{
				args.Handled = value;
			}
		}

		public ThymeKeyArgs (KeyEventArgs args)
		{
			this.args = args;
		}
	}

	/// <summary>
	/// Each constructor copies the modifier list, so changing the caller's list later does not
	/// change the combination. A null list becomes an empty one.
	/// </summary>
	[Serializable]
	public class KeysCombination
	{
		public List<Key> modifierKeys;
		public Key key;

		public KeysCombination() : this(null, Key.None)
		{}

		public KeysCombination(List<Key> modifierKeys, Key key)
		{
			this.key = key;
			this.modifierKeys = modifierKeys != null ? new List<Key>(modifierKeys) : new List<Key>();
		}

		public KeysCombination(KeysCombination other)
		{
			key = other.key;
			modifierKeys = other.modifierKeys != null ? new List<Key>(other.modifierKeys) : new List<Key>();
		}

		/// <summary>
		/// Each key name is followed by a space, including the last, so LeftCtrl+A gives "LeftCtrl
		/// A ".
		/// </summary>
		public override string ToString ()
		{
			string str = "";
			foreach (Key k in modifierKeys)
			{
				str += k.ToString() + " ";
			}
			str += key.ToString();
			str += " ";
			return str;
		}

		/// <summary>
		/// Two nulls are equal and a null never equals a non-null. Otherwise the main key and the
		/// modifier lists, compared with Utils.ListsAreEqual, must both match.
		/// </summary>
		static public bool operator == (KeysCombination a, KeysCombination b)
		{
			if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
			if (ReferenceEquals(b, null)) return ReferenceEquals(a, null);

			return a.key == b.key && Utils.ListsAreEqual(a.modifierKeys, b.modifierKeys);
		}

		static public bool operator != (KeysCombination a, KeysCombination b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is KeysCombination && (KeysCombination)obj == this;
		}

		public override int GetHashCode()
		{
			return modifierKeys.GetHashCode() ^ key.GetHashCode();
		}

		//Difference from == is that left and right modifier keys are considered as one
		public bool IsEqualIgnoreLeftRight (KeysCombination other)
		{
			// Keys are compared by virtual-key code, and modifiers are reduced to ModifierKeys
			// flags. ModifierKeys has no left or right, so LeftShift and RightShift both become
			// Shift.
			System.Windows.Forms.Keys thisKey = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(key);
			System.Windows.Forms.Keys otherKey = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(other.key);

			ModifierKeys thisMod = Utils.ConvertKeyListToModifierKeys(modifierKeys);
			ModifierKeys otherMode = Utils.ConvertKeyListToModifierKeys(other.modifierKeys);

			return thisMod == otherMode && thisKey == otherKey;
		}
	}
}
