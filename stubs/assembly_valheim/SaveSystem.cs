// Stand-in for the game's save system (SaveSystem) and its session flags.
using System;

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    MemoryOnly = 1,
}

public static class SaveSystem
{
    public static SaveSystemSessionFlags m_sessionFlags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (m_sessionFlags & flag) != 0;
}
