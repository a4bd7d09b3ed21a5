/*
 * Holds the single ConfirmPowerCommands preference and reads and writes it to its own save file
 * under one key.
 */
namespace ThymeApp;

using static Globals;
using static Utils;

public class ReactionWinCommandsPrefs : RPrefsBase
{
    private bool _confirmPowerCommands;
    public bool ConfirmPowerCommands
    {
        get => _confirmPowerCommands;
        // Every assignment, including the one LoadData makes, passes through ApplyPref with the
        // same key string.
        set { _confirmPowerCommands = value; ApplyPref("ConfirmPowerCommands"); }
    }

    public override string GetFileName()
    {
        return "ReactionWinCommands";
    }

    public override void LoadData(SaveFile sf)
    {
        ConfirmPowerCommands = SaveFile.Read(sf, "ConfirmPowerCommands", false);
    }

    public override SaveFile SaveData()
    {
        var sf = new SaveFile();
        SaveFile.Write(sf, "ConfirmPowerCommands", ConfirmPowerCommands);
        return sf;
    }
}
