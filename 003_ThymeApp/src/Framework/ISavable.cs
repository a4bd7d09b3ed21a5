namespace ThymeApp
{
    /// <summary>
    /// Anything SaveManager writes and reads. LoadData receives null when the file is missing or
    /// unreadable, and must then apply defaults.
    /// </summary>
    public interface ISavable
    {
        string GetFileName();
        bool IsGlobal();
        bool IsSavedInClearText();
        SaveFile SaveData();
        void LoadData(SaveFile sf);
    }
}
