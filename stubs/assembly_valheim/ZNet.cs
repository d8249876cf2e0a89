// Stand-in for the game's network session (ZNet).
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_publicReferencePosition;
    public bool m_hardSaveBlock;

    public bool HardSaveBlock() => m_hardSaveBlock;

    public bool IsReferencePositionPublic() => m_publicReferencePosition;
}
