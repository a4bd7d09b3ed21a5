/*
 * Stores the password generator's settings: default length, which character classes to include,
 * and whether selecting a reply pastes instead of copying. Each setter stores its value and calls
 * ApplyPref every time, even when the value is unchanged, and it applies no range limits. LoadData
 * restores the values from the "ReactionPasswordGenerator" save file with defaults of 64, true,
 * true, true and false. SaveData writes the same five keys.
 */
namespace ThymeApp {

	public class ReactionPasswordGeneratorPrefs : RPrefsBase {

    /// <summary>
    /// These fields start at 0 and false, so the usable defaults only arrive once LoadData runs.
    /// </summary>
    private int _defaultPasswordLenght;
    private bool _useUppercase;
    private bool _useNumbers;
    private bool _useSymbols;
    private bool _pasteAutomatically;

    public int DefaultPasswordLength {
      get { return _defaultPasswordLenght; }
      set {
        _defaultPasswordLenght = value;
        ApplyPref(nameof(DefaultPasswordLength));
      }
    }

    public bool UseUpperCase {
      get { return _useUppercase; }
      set {
        _useUppercase = value;
        ApplyPref(nameof(UseUpperCase));
      }
    }

    public bool UseNumbers {
      get { return _useNumbers; }
      set {
        _useNumbers = value;
        ApplyPref(nameof(UseNumbers));
      }
    }

    public bool UseSymbols {
      get { return _useSymbols; }
      set {
        _useSymbols = value;
        ApplyPref(nameof(UseSymbols));
      }
    }

    public bool PasteAutomatically {
      get { return _pasteAutomatically; }
      set {
        _pasteAutomatically = value;
        ApplyPref(nameof(PasteAutomatically));
      }
    }

    public override string GetFileName() {
      return "ReactionPasswordGenerator";
    }

    public override void LoadData(SaveFile sf) {
      // The default length is not clamped here; Reply clamps only lengths typed after "pwgen".
      DefaultPasswordLength = SaveFile.Read(sf, nameof(DefaultPasswordLength), 64);
      UseUpperCase = SaveFile.Read(sf, nameof(UseUpperCase), true);
      UseNumbers = SaveFile.Read(sf, nameof(UseNumbers), true);
      UseSymbols = SaveFile.Read(sf, nameof(UseSymbols), true);
      PasteAutomatically = SaveFile.Read(sf, nameof(PasteAutomatically), false);
    }

    public override SaveFile SaveData() {
      SaveFile sf = new SaveFile();
      SaveFile.Write(sf, nameof(DefaultPasswordLength), DefaultPasswordLength);
      SaveFile.Write(sf, nameof(UseUpperCase), UseUpperCase);
      SaveFile.Write(sf, nameof(UseNumbers), UseNumbers);
      SaveFile.Write(sf, nameof(UseSymbols), UseSymbols);
      SaveFile.Write(sf, nameof(PasteAutomatically), PasteAutomatically);

      return sf;
    }
  }
}
