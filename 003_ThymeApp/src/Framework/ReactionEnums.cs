using System;

namespace ThymeApp
{
    /// <summary>
    /// Larger values sort first. Fallback and Override have passes of their own, outside High..Low,
    /// and Hint marks the hinted reply, which always goes first.
    /// </summary>
    public enum RPriority
    {
        Fallback = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Override = 4,
        Hint = 5
    }

    [Flags]
    public enum RAction
    {
        None = 0,
        Select = 1 << 0,
        Focus = 1 << 1,
        Copy = 1 << 2,
        Drag = 1 << 3,
        NavigateLeft = 1 << 4,
        NavigateRight = 1 << 5,
        Rename = 1 << 6,
        MagnifyText = 1 << 7,
        Function = 1 << 8,
        Custom = 1 << 9
    }

    /// <summary>
    /// Saved inside the hotkey list, so TextBased must stay the zero value.
    /// </summary>
    public enum AutoActionType
    {
        TextBased,
        Magnify
    }
}
