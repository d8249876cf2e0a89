// Stand-in for the game's network peer (ZNetPeer).
public class ZNetPeer
{
}
