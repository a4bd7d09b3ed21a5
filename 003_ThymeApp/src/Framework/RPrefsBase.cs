namespace ThymeApp
{
    /// <summary>
    /// Preferences of one reaction, loaded by ReactionBase right after Init and saved through
    /// Thyme.Saves like every other PrefsBase.
    /// </summary>
    public abstract class RPrefsBase : PrefsBase
    {
    }
}
