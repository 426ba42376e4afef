/*
 * Unlock flags, one per ResearchId, all false at start; getUnlocked ignores Base's flag.
 */
using System;

public class ResearchData
{
    readonly bool[] unlocked = new bool[Enum.GetValues(typeof(ResearchId)).Length];

    // Base is always unlocked
    public bool getUnlocked(ResearchId id) => id == ResearchId.Base || unlocked[(int)id];

    public void setUnlocked(ResearchId id, bool value) => unlocked[(int)id] = value;
}
