// Stand-in for the game's character skills (Skills): skill levels, saved with the character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Skills
{
    public Dictionary<string, float> m_levels = new Dictionary<string, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_levels.Count);
        foreach (KeyValuePair<string, float> skill in m_levels)
        {
            pkg.Write(skill.Key);
            pkg.Write((int)(skill.Value * 100f));
        }
    }
}
