/*
 * Holds the two numbers the lorem ipsum reaction uses, a default word count and a ceiling. Each
 * setter keeps its value at 1 or more. Both values are saved to and restored from the
 * "ReactionLoremIpsum" save file under their property names.
 */
namespace ThymeApp {

	[System.Serializable]
	public class ReactionLoremIpsumPrefs : RPrefsBase {

    private int _defaultWordCount = 50;
    private int _maxWordCount = 1000;

    public int DefaultWordCount {
      get { return _defaultWordCount; }
      // Only a changed value is stored and reported through ApplyPref. A value below 1, such as 0
      // or -3, is stored as 1.
      set {
        if (_defaultWordCount != value) {
          _defaultWordCount = System.Math.Max(1, value);
          ApplyPref(nameof(DefaultWordCount));
        }
      }
    }

    public int MaxWordCount {
      get { return _maxWordCount; }
      set {
        if (_maxWordCount != value) {
          _maxWordCount = System.Math.Max(1, value);
          ApplyPref(nameof(MaxWordCount));
        }
      }
    }

    public override string GetFileName() {
      return "ReactionLoremIpsum";
    }

    public override void LoadData(SaveFile sf) {
      // Going through the setters means loaded values get the same floor of 1 as values set from
      // the panel.
      DefaultWordCount = SaveFile.Read(sf, nameof(DefaultWordCount), 50);
      MaxWordCount = SaveFile.Read(sf, nameof(MaxWordCount), 1000);
    }

    public override SaveFile SaveData() {
      SaveFile sf = new SaveFile();
      SaveFile.Write(sf, nameof(DefaultWordCount), DefaultWordCount);
      SaveFile.Write(sf, nameof(MaxWordCount), MaxWordCount);
      return sf;
    }

  }

}
