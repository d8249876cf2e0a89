// Stand-in for the game's network data object id (ZDOID).
public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}
