using System;
using System.Globalization;

namespace ThymeApp
{
    /// <summary>
    /// The calculator's decimal mark: a comma when true, a dot when false. Until the user picks
    /// one it follows the current culture.
    /// </summary>
    [Serializable]
    public class ReactionCalculatorPrefs : RPrefsBase
    {
        private bool _useCommaAsDecimalMark = CultureUsesComma;

        public bool UseCommaAsDecimalMark
        {
            get => _useCommaAsDecimalMark;
            set { if (_useCommaAsDecimalMark != value) { _useCommaAsDecimalMark = value; ApplyPref(nameof(UseCommaAsDecimalMark)); } }
        }

        public static bool CultureUsesComma => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",";

        public override string GetFileName() => "ReactionCalculator";

        public override void LoadData(SaveFile sf)
        {
            UseCommaAsDecimalMark = SaveFile.Read(sf, nameof(UseCommaAsDecimalMark), CultureUsesComma);
        }

        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            SaveFile.Write(sf, nameof(UseCommaAsDecimalMark), UseCommaAsDecimalMark);
            return sf;
        }
    }
}
