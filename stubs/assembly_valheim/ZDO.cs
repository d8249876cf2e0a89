// Stand-in for the game's network data object (ZDO).
public class ZDO
{
    // Changes with every update of the data by its owner.
    public uint DataRevision;
    // Stand-in: whether this game instance owns the object (the game compares owner ids).
    public bool m_ownedHere = true;

    public bool IsOwner() => m_ownedHere;
}
