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

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object other) => other is ZDOID id && this == id;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}
