/*
 * Keeps the timer reaction's default duration, five minutes unless changed, and an optional custom
 * sound path, where an empty string means the bundled sound plays. Each setter stores a value and
 * reports it through ApplyPref only when it differs from the current one. The values are saved
 * under the "ReactionTimer" file name, and IsGlobal returns false for them.
 */
using System;

namespace ThymeApp {

	public class ReactionTimerPrefs : RPrefsBase {

    private TimeSpan _defaultTimerDuration = TimeSpan.FromMinutes(5);
    private string _customSoundPath = "";

    public TimeSpan DefaultTimerDuration {
      get { return _defaultTimerDuration; }
      set {
        if (_defaultTimerDuration != value) {
          _defaultTimerDuration = value;
          ApplyPref(nameof(DefaultTimerDuration));
        }
      }
    }

    public string CustomSoundPath {
      get { return _customSoundPath; }
      set {
        if (_customSoundPath != value) {
          _customSoundPath = value;
          ApplyPref(nameof(CustomSoundPath));
        }
      }
    }

    public override string GetFileName() { return "ReactionTimer"; }

    public override bool IsGlobal() { return false; }

    public override void LoadData(SaveFile sf) {
      // Loading through the setters calls ApplyPref only for values that differ from the
      // five-minute and empty-path initial state.
      DefaultTimerDuration = SaveFile.Read(sf, nameof(DefaultTimerDuration), TimeSpan.FromMinutes(5));
      CustomSoundPath = SaveFile.Read(sf, nameof(CustomSoundPath), "");
    }

    public override SaveFile SaveData() {
      var sf = new SaveFile();
      SaveFile.Write(sf, nameof(DefaultTimerDuration), DefaultTimerDuration);
      SaveFile.Write(sf, nameof(CustomSoundPath), CustomSoundPath);
      return sf;
    }
  }
}
